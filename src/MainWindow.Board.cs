using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using PcbTrace.Dialogs;
using PcbTrace.Infrastructure;
using PcbTrace.Model;
using PcbTrace.Processing;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Views;
using Serilog;
using MessageBox = System.Windows.MessageBox;

namespace PcbTrace;

public partial class MainWindow
{
    /// <summary>A left click on the board, passed on as a press at its place on the
    /// picture; not while Space is held or on a scroll bar.</summary>
    void OnBoardClick(object sender, MouseButtonEventArgs e)
    {
        // Space held pans the board, and a click on a scroll bar scrolls it.
        if (Keyboard.IsKeyDown(Key.Space) || Board.OnScrollBar(e)
            || _drawn is not { Picture: { } shown }) return;
        // An edit in the parts' list ends before the board changes.
        PartsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Point picture = Board.PictureAt(e);
        // Clicks outside the picture are not taken.
        if (picture.X < 0 || picture.Y < 0 || picture.X >= shown.PixelWidth
            || picture.Y >= shown.PixelHeight) return;
        if (PressBoard(picture, Keyboard.Modifiers.HasFlag(ModifierKeys.Control),
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
            e.Handled = true;
    }

    /// <summary>
    /// A press at a place on the picture, used by the tool in hand.
    /// </summary>
    /// <param name="ctrl">Ctrl held: the Hole and Part tools mark a via, and a pen's
    /// line keeps to steps of 15°.</param>
    /// <param name="shift">Shift held: a pen draws a line on from where its last
    /// stroke ended.</param>
    internal bool PressBoard(Point at, bool ctrl, bool shift = false)
    {
        if (_drawn is null) return false;
        Point onScan = _drawn.Straighten.Inverse().Apply(at);
        if (Aligning) return false;
        // Ctrl with the Hole or Part tool marks a via, as the Via tool does.
        if (_tool is BoardTool.Via || (ctrl && _tool is BoardTool.Hole or BoardTool.Part))
            UseViaTool(onScan);
        else if (_tool is BoardTool.Hole) UseHoleTool(onScan);
        else if (_tool is BoardTool.Sample) UseSample(onScan);
        // The pointer chooses the part under it and lights the net there.
        else if (_tool is BoardTool.Pointer)
        {
            // The net is lit even where a part is chosen.
            if (PartAt(onScan) is { } under) ChoosePart(under.Name);
            UsePointer(onScan);
        }
        // The Part tool's drag starts its band.
        else if (_tool is BoardTool.Part)
        {
            // In picture pixels, so the band follows the screen.
            _partStart = at;
            Board.CaptureMouse();
            DrawBand(at);
        }
        else if (_tool is BoardTool.Brush or BoardTool.Eraser)
        { // Shift jumps from where the last stroke ended.
            (Side Side, Point End)? previous = shift && _penLast is { } last
                && last.Side == _side ? last : null;
            _stroke = previous is null ? [onScan]
                : [previous.Value.End, ctrl ? Snapped(previous.Value.End, onScan) : onScan];
            ShowPenLine();
            Board.CaptureMouse();
            DrawStrokeLine();
        }
        else return false;
        return true;
    }

    /// <summary>A right click on a part opens its menu.</summary>
    void OnBoardRightClick(object sender, MouseButtonEventArgs e)
    {
        if (Board.OnScrollBar(e)
            || RightClickBoard(Board.PictureAt(e)) is null) return;
        e.Handled = true;
    }

    /// The part's own menu, opened at a place on the picture; null at no part's
    /// place, while lining up, or while another gesture is on.
    internal ContextMenu? RightClickBoard(Point at)
    {
        // No menu while lining up or with a gesture on.
        if (Aligning || _partStart is not null || _stroke is not null
            || _drawn is not { } drawn) return null;
        Point onScan = drawn.Straighten.Inverse().Apply(at);
        if (PartAt(onScan) is not { } under) return null;
        ChoosePart(under.Name);
        ContextMenu menu = PartMenu();
        menu.IsOpen = true;
        return menu;
    }

    /// <param name="onScan">A point on the scan, in its pixels.</param>
    /// The place on the picture, made straight like the picture itself.
    internal Point OnPicture(Point onScan) =>
        _drawn?.Straighten.Apply(onScan) ?? onScan;

    /// <summary>The menu for the chosen part.</summary>
    internal ContextMenu PartMenu()
    {
        MenuItem delete = new()
            { Header = "Delete", InputGestureText = "Del" };
        delete.Click += delegate { TakePartAway(); };
        ContextMenu menu = new() { PlacementTarget = Board };
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>The part whose outline covers a point on the scan; none where no
    /// outline does.</summary>
    internal Part? PartAt(Point onScan)
    {
        if (BoardFrame.Of(_bench.Project)?.ToBoard(_side) is not { } toBoard) return null;
        var onBoard = toBoard.Apply(onScan);
        return Parts.Under(_bench.Project, onBoard);
    }

    /// <summary>The pen's ring and line follow the mouse; a drag grows the band or
    /// the stroke in hand.</summary>
    void OnBoardMove(object sender, MouseEventArgs e)
    {
        if (_drawn is not { } drawn) return;
        // Where the mouse is on the scan, for the stroke.
        Point onScan = drawn.Straighten.Inverse().Apply(Board.PictureAt(e));
        ShowPen(_tool is BoardTool.Brush or BoardTool.Eraser && !Aligning ? Board.PictureAt(e) : null);
        _penAt = Board.PictureAt(e);
        ShowPenLine();
        if (_partStart is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            DrawBand(Board.PictureAt(e));
            return;
        }
        if (_stroke is null || e.LeftButton != MouseButtonState.Pressed) return;
        // A new point only a pixel on from the last.
        if ((onScan - _stroke[^1]).Length < 1) return;
        _stroke.Add(onScan);
        DrawStrokeLine();
    }

    void OnBoardUp(object sender, MouseButtonEventArgs e)
    {
        if (ReleaseBoard(Board.PictureAt(e))) e.Handled = true;
    }

    /// <summary>
    /// The end of a gesture at a place on the picture: a band barely dragged chooses
    /// the part under it, a longer one places a part, and a stroke is finished.
    /// </summary>
    internal bool ReleaseBoard(Point end)
    {
        if (_partStart is { } start && _drawn is { } drawn)
        {
            Affine back = drawn.Straighten.Inverse();
            GiveUpDrag();
            // Shorter than ClickPx on screen, on a part, it chooses that part instead of placing
            // one.
            if ((end - start).Length * Board.Zoom < ClickPx && PartAt(back.Apply(start)) is { } under)
                ChoosePart(under.Name);
            else PlacePart(back.Apply(start), back.Apply(end));
            return true;
        }
        if (_stroke is null) return false;
        Board.ReleaseMouseCapture();
        FinishStroke();
        return true;
    }

    void OnBoardLeave(object sender, MouseEventArgs e)
    {
        ShowPen(null);
        _penAt = null;
        ShowPenLine();
    }

    /// <summary>The end of a line from a point, turned to the nearest step of 15° as
    /// seen on the picture.</summary>
    Point Snapped(Point from, Point to)
    {
        if (_drawn is not { } drawn) return to;
        Point start = drawn.Straighten.Apply(from);
        Vector run = drawn.Straighten.Apply(to) - start;
        // 15° in radians.
        double step = Math.PI / 12;
        // Snapped on the picture, so the steps look right on screen, then taken back to the scan.
        double angle = Math.Round(Math.Atan2(run.Y, run.X) / step) * step;
        Point end = start + new Vector(Math.Cos(angle), Math.Sin(angle)) * run.Length;
        return drawn.Straighten.Inverse().Apply(end);
    }

    /// <summary>With Shift held, the line a pen would draw from where its last stroke
    /// ended to the mouse.</summary>
    void ShowPenLine()
    {
        ModifierKeys keys = Keyboard.Modifiers;
        Point? from = null, to = null;
        // Only the pen, without a stroke in hand, with Shift held and the last stroke on the side
        // in view.
        if (_tool is BoardTool.Brush or BoardTool.Eraser && !Aligning && _stroke is null
            && _penAt is { } at && keys.HasFlag(ModifierKeys.Shift)
            && _penLast is { } last && last.Side == _side && _drawn is { } drawn)
        {
            Point onScan = drawn.Straighten.Inverse().Apply(at);
            from = drawn.Straighten.Apply(last.End);
            to = drawn.Straighten.Apply(keys.HasFlag(ModifierKeys.Control) ? Snapped(last.End, onScan) : onScan);
        }
        if (from is not { } start || to is not { } end)
        {
            if (_penLine is not null) Board.Marks.Children.Remove(_penLine);
            _penLine = null;
            return;
        }
        if (_penLine is null)
        {
            _penLine = new Line
            {
                Stroke = (Brush)FindResource("TextPrimaryBrush"),
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            Board.Marks.Children.Add(_penLine);
        }
        _penLine.StrokeThickness = MarkStroke / Math.Max(Board.Zoom, 1e-6);
        _penLine.X1 = start.X;
        _penLine.Y1 = start.Y;
        _penLine.X2 = end.X;
        _penLine.Y2 = end.Y;
    }

    /// <summary>The pen's ring, its size, at a place on the picture; none without a place.</summary>
    void ShowPen(Point? at)
    {
        if (at is not { } centre || _bench[_side] is not { } scan)
        {
            if (_penRing is null) return;
            Board.Marks.Children.Remove(_penRing);
            _penRing = null;
            return;
        }
        double across = PenSize * scan.Dpi / 25.4;
        if (_penRing is null)
        {
            _penRing = new Ellipse
            {
                Stroke = (Brush)FindResource("TextPrimaryBrush"),
                StrokeThickness = MarkStroke / Math.Max(Board.Zoom, 1e-6),
                IsHitTestVisible = false,
            };
            Board.Marks.Children.Add(_penRing);
        }
        _penRing.Width = _penRing.Height = across;
        Canvas.SetLeft(_penRing, centre.X - across / 2);
        Canvas.SetTop(_penRing, centre.Y - across / 2);
    }

    /// <summary>The stroke in hand, drawn as it will paint or erase.</summary>
    void DrawStrokeLine()
    {
        if (_stroke is null || _drawn is not { } drawn || _bench[_side] is not { } scan) return;
        if (_strokeLine is null)
        {
            _strokeLine = new Polyline
            {
                Stroke = (Brush)FindResource(_tool is BoardTool.Brush ? "AccentBrush" : "BackgroundBrush"),
                Opacity = 0.75,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
            };
            Board.Marks.Children.Add(_strokeLine);
        }
        // As wide as the pen in scan pixels.
        _strokeLine.StrokeThickness = PenSize * scan.Dpi / 25.4;
        IEnumerable<Point> points;
        if (_stroke.Count != 1) points = _stroke.Select(drawn.Straighten.Apply);
        // A single point is drawn as a dot.
        else points = [drawn.Straighten.Apply(_stroke[0]), drawn.Straighten.Apply(_stroke[0]) + new Vector(0.01, 0)];
        _strokeLine.Points = new PointCollection(points);
    }

    /// <summary>The stroke in hand added to the project, painting or erasing copper
    /// on the side in view.</summary>
    void FinishStroke()
    {
        List<Point>? points = _stroke;
        _stroke = null;
        if (_strokeLine is not null) Board.Marks.Children.Remove(_strokeLine);
        _strokeLine = null;
        if (points is null
            || BoardFrame.Of(_bench.Project)?.ToBoard(_side) is not { } toBoard) return;
        // The last stroke's end is kept even where the board frame is missing below.
        _penLast = (_side, points[^1]);
        bool paint = _tool is BoardTool.Brush;
        var next = _bench.Copy();
        // The size kept to 0.001 mm, the points on the board in millimetres.
        Stroke stroke = new() { Side = _side, Paint = paint, Size = Math.Round(PenSize, 3),
            Points = [.. points.Select(p => Spot.Of(toBoard.Apply(p)))] };
        next.Strokes.Add(stroke);
        _bench.Change(next);
        Refresh();
        SetStatus(paint ? "Copper painted" : "Copper taken away");
    }

    /// <summary>A whole stroke of points on the scan, with the brush or eraser in hand.</summary>
    internal void DrawStroke(IReadOnlyList<Point> onScan)
    {
        // Only with the pen in hand and points.
        if (_tool is not (BoardTool.Brush or BoardTool.Eraser) || onScan.Count == 0) return;
        _stroke = onScan.ToList();
        FinishStroke();
    }

    /// <summary>The colour at a point on the scan, taken for the copper, the tin or
    /// the board as the list says.</summary>
    internal void UseSample(Point onScan)
    {
        // Only a side with colours takes a sample.
        if (_bench.Sample(_side, onScan) is not { } colour || _bench[_side]?.Colours is null) return;
        PcbProject next = _bench.Copy();
        SideColours colours = (_side is Side.Top ? next.Top : next.Bottom)!.Colours!;
        string hex = SideColours.Hex(colour);
        // The list's order follows CopperColour; nothing chosen counts as copper.
        CopperColour kind = (CopperColour)Math.Max(0, SampleKind.SelectedIndex);
        switch (kind)
        {
            case CopperColour.Copper:
                colours.Copper = hex;
                break;
            case CopperColour.Tin:
                colours.Tin = hex;
                break;
            default:
                colours.Board = hex;
                break;
        }
        _bench.Change(next);
        Refresh();
        SetStatus($"{kind} colour {hex}.");
    }

    void OnSampleKind(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) ShowSwatch();
    }

    /// <summary>The colour chosen in the list, as the side has it.</summary>
    void ShowSwatch()
    {
        if (_bench[_side]?.Colours is not { } colours)
        {
            SampleSwatch.Background = null;
            return;
        }
        string hex = (CopperColour)Math.Max(0, SampleKind.SelectedIndex) switch
        {
            CopperColour.Copper => colours.Copper,
            CopperColour.Tin => colours.Tin,
            _ => colours.Board,
        };
        var colour = SideColours.Of(hex);
        SampleSwatch.Background = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
        SampleSwatch.ToolTip = hex;
    }
}
