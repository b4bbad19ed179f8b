using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Dialogs;
using Microsoft.Win32;
using PcbTrace.Infrastructure;
using PcbTrace.Model;
using PcbTrace.Processing;
using ArchiveTools.Shared.Dialogs;
using ArchiveTools.Shared.Infrastructure;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Views;
using Serilog;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace PcbTrace;

public partial class MainWindow : Window
{
    /// <summary>
    /// One workbench for the window's whole life; a new or opened project is put into it, never a
    /// new one made.
    /// </summary>
    readonly Workbench _bench = new();
    /// <summary>
    /// False keeps the copper from being found on its own after a change, so each finding can be
    /// started by hand.
    /// </summary>
    internal bool FindsInBackground { get; set; } = true;
    BoardTool _tool;
    /// <summary>
    /// Set just after InitializeComponent, so the Checked and ValueChanged events raised while the
    /// XAML loads are ignored.
    /// </summary>
    readonly bool _ready;
    Side _side;

    internal Workbench Bench => _bench;
    internal Func<Answer>? AskSave { get; set; }
    internal Func<Answer>? AskReplace { get; set; }
    internal Func<string?>? ChooseFolder { get; set; }
    internal Func<string?>? SymbolsFolder { get; set; }
    bool _handAsked;
    (SidesLinedUp Fit, double[] Errors)? _handFit;
    /// <summary>
    /// The project's scans as written, so a pair clicked is known to belong to the scans still
    /// loaded.
    /// </summary>
    string? _handScans; // The two scans the working pairs below came from.
    Drawn? _drawn;
    List<Point>? _stroke;
    Polyline? _strokeLine;
    Ellipse? _penRing;
    (Side Side, Point End)? _penLast;
    Point? _penAt;
    Line? _penLine;
    Point? _partStart;
    Rectangle? _partBand;
    string? _chosenPart;
    /// The copper is being found, on the worker.
    internal bool Waiting => _finding is not null;

    bool _fillingNets;
    bool _showingPen;
    bool _fillingParts;
    const string ScanFilter =
        "Scans (*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp)|*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp";
    const string ProjectFilter = "PCB Trace project (*.pcbtrace)|*.pcbtrace";
    const double CoarseDpi = 300.0;
    static readonly string[] ScanExtensions = [".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp"];
    /// <summary>
    /// Keyed by the pair's number, so a pair is a number found in both; sorted, so the pairs come
    /// in number order.
    /// </summary>
    readonly SortedDictionary<int, Point> _handTop = [];
    readonly SortedDictionary<int, Point> _handBottom = [];
    Affine _handTopStraighten = Affine.Identity;
    Affine _handBottomStraighten = Affine.Identity;
    Task? _finding;
    /// <summary>
    /// The status to put back once the finding is done, or the last one said while it ran.
    /// </summary>
    string? _saidBefore;
    const string FindingText = "Finding the copper…";
    /// <summary>
    /// Screen pixels: a Part drag shorter than this is read as a click.
    /// </summary>
    const double ClickPx = 4.0;
    (Point End, Side? Side)? _lit;
    IReadOnlyList<string> _kicadNames = [];
    List<NetRow> _netRows = [];
    /// <summary>
    /// The column and direction each grid is sorted by, put back whenever its rows are filled
    /// again.
    /// </summary>
    readonly Dictionary<DataGrid, (string Member, ListSortDirection Direction)> _sorted = new();
    const double HandRingMm = 2.4;
    /// <summary>
    /// A stroke width in picture pixels, divided by the zoom, for the marks drawn over the board.
    /// </summary>
    const double MarkStroke = 1.5;
    // What may be chosen for a part, the C64's edge port first.
    IReadOnlyList<string> _edgeTypes = [Parts.C64Port];
    List<PartRow> _partRows = [];
    /// <summary>
    /// Set by Escape in a part's editor, so the type search closing then does not commit the edit.
    /// </summary>
    bool _partEditGivenUp;
    public MainWindow()
    {
        InitializeComponent();
        // Only after InitializeComponent; the handlers check it to skip events raised while
        // loading.
        _ready = true;
        HamburgerButton.Said += SetStatus;
        Board.ViewChanged += delegate { DrawMarks(); };
        HandTop.ViewChanged += delegate { DrawHand(); };
        HandBottom.ViewChanged += delegate { DrawHand(); };
        // Read once the window is shown, so the listing is not read before App.Settings is there.
        Loaded += delegate { ReadKiCadNames(); };
        // Puts the window in order for an empty project before it is shown.
        Refresh();
    }

    /// <summary>Find the copper on the worker, the status saying so meanwhile.</summary>
    void FindInBackground()
    {
        // One finding at a time; a Refresh while it runs does not start another.
        if (_finding is not null) return;
        // Kept so the status can be put back; SetStatus keeps anything said meanwhile here
        // instead.
        _saidBefore = StatusText.Text;
        SetStatus(FindingText);
        ShellProgress.Visibility = Visibility.Visible;
        _finding = _bench.Find();
        // The continuation runs on a pool thread and hands back to the window's thread to touch
        // the controls. BeginInvoke, not InvokeAsync, so that what is thrown there is not kept in
        // a task nobody reads.
        _finding.ContinueWith(task => Dispatcher.BeginInvoke(() =>
        {
            _finding = null;
            ShellProgress.Visibility = Visibility.Collapsed;
            // Put back only when the status still says the copper is being found, so nothing said
            // since is lost.
            if (StatusText.Text == FindingText) StatusText.Text = _saidBefore ?? "";
            // Rethrown on the window's thread, where the application's own exception handling sees
            // it.
            if (task.Exception is { } broke)
                throw new InvalidOperationException("The copper was not found.",
                    broke.InnerException ?? broke);
            // Draws the copper found and may start another finding where the project changed
            // meanwhile.
            Refresh();
        }), TaskScheduler.Default);
    }

    /// <summary>Say something in the status bar; while the copper is being found, it
    /// is kept to be said once that is done.</summary>
    public void SetStatus(string message)
    {
        // The finding's own message is shown; anything else waits until the finding is done.
        if (Waiting && message != FindingText) _saidBefore = message;
        else StatusText.Text = message;
        Log.Information("Status: {Message}", message);
    }

    /// <summary>Put the buttons, the status and the board right: whether a scan is
    /// loaded and whether a gesture is on.</summary>
    internal void Refresh()
    {
        ScanSide? top = _bench.Project.Top, bottom = _bench.Project.Bottom;
        Title = (_bench.Name.Length > 0 ? $"PCB Trace — {_bench.Name}" : "PCB Trace")
            + (_bench.NotSaved ? " *" : "");
        // The side in view falls back to the one that has a scan: top when both or neither, else
        // the bottom.
        if (_side is Side.Top && top is null && bottom is not null) _side = Side.Bottom;
        if (_side is Side.Bottom && bottom is null) _side = Side.Top;
        SwapButton.IsEnabled = top is not null || bottom is not null;
        ExportButton.IsEnabled = top is not null || bottom is not null;
        HandButton.IsEnabled = top is not null && bottom is not null && !Aligning;
        TopView.IsEnabled = top is not null && !Aligning;
        BottomView.IsEnabled = bottom is not null && !Aligning;
        TopView.IsChecked = _side is Side.Top;
        BottomView.IsChecked = _side is Side.Bottom;
        OtherSidePanel.IsEnabled = LinedUp && !Aligning;
        // Finding is started from here, so any change that leaves the copper unfound finds it
        // again on the worker.
        if (FindsInBackground && !Aligning && !_bench.Found && !_bench.OnlyStrokesLeft)
            FindInBackground();
        // Drawn before the tools are enabled, since whether the tools may be used rests on
        // Board.Source.
        DrawBoard();
        ShowHand();
        bool loaded = Board.Source is not null;
        FitButton.IsEnabled = ActualButton.IsEnabled = loaded;
        bool onSide = loaded && !Aligning;
        bool hasCopper = onSide && _bench[_side]?.Colours is not null;
        ToolBar.IsEnabled = onSide;
        PointerTool.IsEnabled = HoleTool.IsEnabled = ViaTool.IsEnabled = PartTool.IsEnabled = onSide;
        PartsCard.IsEnabled = onSide;
        BrushTool.IsEnabled = EraserTool.IsEnabled = SampleTool.IsEnabled = hasCopper;
        CopperView.IsEnabled = NetsView.IsEnabled = hasCopper;
        // A tool that has just been disabled falls back to the pointer; not during construction,
        // before _ready.
        if (!Button(_tool).IsEnabled && _ready) ChooseTool(BoardTool.Pointer);
        ShowSwatch();
        ShowParts();
        ShowNets();
    }
    /// <summary>
    /// Good only where both scans are there and their lining up was judged good.
    /// </summary>
    bool LinedUp => _bench.Project is { Top: not null, Bottom: not null } p
        && p.LinedUp is { } lined && lined.Good;
    /// Both scans are there but not lined up, so the sides are lined up by hand.
    bool ByHand => _bench.Project is { Top: not null, Bottom: not null } && !LinedUp;
    /// Showing both faces and waiting for the pads clicked on both.
    internal bool Aligning => ByHand || (_handAsked && _bench.Project is { Top: not null, Bottom: not null });

    /// <summary>
    /// Draw the side's copper, its nets and the net lit over the picture.
    /// </summary>
    void DrawCopper()
    {
        // Nothing to draw until a scan has been drawn with its pixels kept.
        if (_drawn is not { Plain: { } plain, Picture: { } picture } drawn) return;
        int width = picture.PixelWidth, height = picture.PixelHeight;
        // The plain pixels are never written to; each overlay goes on a clone, so turning a view
        // off shows the scan again.
        byte[] shown = plain;
        bool copperOn = CopperView.IsChecked == true;
        bool netsOn = NetsView.IsChecked == true;
        // The nets are not waited for while the copper is being found.
        NetsFound? found;
        // The nets are found only when something of them is to be shown, and not while the copper
        // is being found.
        if (Waiting || !(copperOn || netsOn || _lit.HasValue)) found = null;
        else found = _bench.Nets();
        int? lit = LitNet(found);
        if (found is not null
            && found.Sides.TryGetValue(_side, out SideNets? pieces))
        {
            if (copperOn || netsOn || lit.HasValue)
            {
                // The nets are drawn on a copy of the plain pixels.
                shown = (byte[])plain.Clone();
                Color accent = ((SolidColorBrush)FindResource("AccentBrush")).Color;
                Color[] colours = [.. Enumerable.Range(0, found.List.Count).Select(NetColour)];
                // Each picture pixel is mapped back to the scan to ask what copper is there, since
                // the picture is the scan turned.
                Affine back = drawn.Straighten.Inverse();
                // With a net lit, the other copper is dimmed to half its strength, so the lit one
                // stands out.
                double dim = lit.HasValue ? 0.5 : 1.0;
                // The rows are painted in parallel; each writes only its own row of the copy.
                Parallel.For(0, height, delegate(int y)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // The pixel's centre, hence the half; a point left of or above the scan is
                        // skipped before the cast, which would round it to zero.
                        Point onScan = back.Apply(new Point(x + 0.5, y + 0.5));
                        if (onScan.X < 0 || onScan.Y < 0) continue;
                        if (!pieces.Copper((int)onScan.X, (int)onScan.Y)) continue;
                        int net = pieces.At((int)onScan.X, (int)onScan.Y);
                        bool litHere = lit is { } l && net == l;
                        // With neither view on, only the lit net is drawn.
                        if (!(litHere || copperOn || netsOn)) continue;
                        (Color colour, double dip) = litHere ? (LitColour, 0.85)
                            : net < 0 ? (NoNetColour, 0.55 * dim)
                            : netsOn ? (colours[net], 0.6 * dim)
                            : (accent, 0.55 * dim);
                        // Four bytes a pixel, in blue, green, red, alpha order; alpha is left as
                        // it is.
                        int i = (y * width + x) * 4;
                        // A blend by dip: at 0.55, a pixel of 200 under a colour channel of 100
                        // comes to 200 × 0.45 + 100 × 0.55 = 145.
                        shown[i] = (byte)(shown[i] * (1 - dip) + colour.B * dip);
                        shown[i + 1] = (byte)(shown[i + 1] * (1 - dip) + colour.G * dip);
                        shown[i + 2] = (byte)(shown[i + 2] * (1 - dip) + colour.R * dip);
                    }
                });
            }
        }
        else if (copperOn && _bench[_side] is { } scan
            && (Waiting ? _bench.CopperKept(_side) : _bench.Copper(_side)) is { } kept
            && kept.Length == scan.Width * scan.Height)
        {
            shown = (byte[])plain.Clone();
            Color tint = ((SolidColorBrush)FindResource("AccentBrush")).Color;
            Affine back = drawn.Straighten.Inverse();
            int sw = scan.Width, sh = scan.Height;
            Parallel.For(0, height, delegate(int y)
            {
                for (int x = 0; x < width; x++)
                {
                    Point onScan = back.Apply(new Point(x + 0.5, y + 0.5));
                    int sx = (int)onScan.X, sy = (int)onScan.Y;
                    // The mask is the scan's size, so the far edges are checked here as well as
                    // the near ones.
                    if (onScan.X < 0 || onScan.Y < 0 || sx >= sw || sy >= sh) continue;
                    if (kept[sy * sw + sx] == 0) continue;
                    int i = (y * width + x) * 4;
                    shown[i] = (byte)(shown[i] * (1 - .55) + tint.B * .55);
                    shown[i + 1] = (byte)(shown[i + 1] * (1 - .55) + tint.G * .55);
                    shown[i + 2] = (byte)(shown[i + 2] * (1 - .55) + tint.R * .55);
                }
            });
        }
        // Always written, so a view turned off goes back to the plain pixels.
        picture.WritePixels(new Int32Rect(0, 0, width, height), shown, width * 4, 0);
    }
    /// <summary>
    /// What was drawn on the board, taken again only when the side or its scans change.
    /// </summary>
    /// <param name="Plain">The straightened scan's pixels, before the copper is drawn; null when there is none.</param>
    /// <param name="Over">The other side, lined up under this one.</param>
    /// <param name="Straighten">The transform from the scan to the picture.</param>
    sealed record Drawn(Side Side, string Scans, byte[]? Plain, WriteableBitmap? Picture,
        BitmapSource? Over, Affine Straighten);

    /// <summary>
    /// The board as it is, on the scan beneath the copper, and the copper over it.
    /// </summary>
    void DrawBoard()
    {
        // The scans and their lining up as text, used as a key: the picture is made again only
        // when it changes.
        string scans = ProjectStore.Write(new PcbProject
        { Top = _bench.Project.Top, Bottom = _bench.Project.Bottom, LinedUp = _bench.Project.LinedUp });
        // The same side and scans: the turned picture and the other side under it are kept.
        if (_drawn is { Side: var done, Scans: var already }
            && done == _side && already == scans)
        {
            // The same scans: only the overlay, the copper and the marks again.
            Board.OverOpacity = OtherSideSlider.Value / 100.0;
            DrawCopper();
            DrawMarks();
            return;
        }
        WriteableBitmap? picture = null;
        BitmapSource? over = null;
        byte[]? plain = null;
        var straighten = Affine.Identity;
        if (_bench[_side] is { } scan && _bench.Pixels(_side) is { } pixels)
        {
            // The scan is turned upright; width and height are those of the picture turned.
            var (toPicture, width, height) = Warp.Straightening(scan.Width, scan.Height, scan.Turn);
            straighten = toPicture;
            BitmapSource straightened = Warp.Draw(pixels, toPicture, width, height);
            // The plain pixels are kept, four bytes each, for DrawCopper to draw on copies of.
            plain = new byte[width * height * 4];
            straightened.CopyPixels(plain, width * 4, 0);
            picture = new WriteableBitmap(straightened);
            Side other = _side is Side.Top ? Side.Bottom : Side.Top;
            if (LinedUp && _bench.Pixels(other) is { } otherPixels)
            {
                // Each face where the other lies on it.
                Affine move = _bench.Project.LinedUp!.Move;
                // The lining up moves the bottom onto the top, so its inverse is used when the
                // bottom is in view.
                Affine onThis = _side is Side.Top ? move : move.Inverse();
                // The other side is moved onto this one, then turned like this one's picture, so
                // the two lie over each other.
                over = Warp.Draw(otherPixels, onThis.Then(toPicture), width, height);
            }
        }
        _drawn = new(_side, scans, plain, picture, over, straighten);
        // The overlay is cleared before the new picture is shown, so the old one is never shown
        // over a picture of another size.
        Board.Over = null;
        Board.Show(picture);
        Board.Over = over;
        Board.OverOpacity = OtherSideSlider.Value / 100.0;
        DrawCopper();
        DrawMarks();
    }
    /// <summary>
    /// The holes, the parts and the gestures in hand, drawn over the board.
    /// </summary>
    void DrawMarks()
    {
        Board.Marks.Children.Clear();
        if (_drawn is not { } drawn || _bench[_side] is not { } scan) return;
        // Zoom kept above zero, since the strokes are divided by it; perMm turns millimetres into
        // scan pixels.
        double zoom = Math.Max(Board.Zoom, 1e-6), perMm = scan.Dpi / 25.4;
        // A ring in lines, so it stays one to look at whatever the zoom.
        void Ring(Point at, double acrossMm, string brush)
        {
            double radius = acrossMm / 2 * perMm;
            Ellipse ring = new() { Width = radius * 2, Height = radius * 2,
                Stroke = (System.Windows.Media.Brush)FindResource(brush),
                StrokeThickness = 2.5 / zoom };
            Canvas.SetLeft(ring, at.X - radius);
            Canvas.SetTop(ring, at.Y - radius);
            Board.Marks.Children.Add(ring);
        }
        // Without a board frame the holes and parts have no place on the scan, so nothing more is
        // drawn.
        if (BoardFrame.Of(_bench.Project)?.ToScan(_side) is not { } toScan) return;
        // A green ring where a hole is a via, an amber one where a pad is on one
        // side only; the other holes ringed while the Hole tool is in hand.
        bool[] viaHoles = Parts.ViaHoles(_bench.Project);
        for (int i = 0; i < _bench.Project.Holes.Count; i++)
        {
            Hole hole = _bench.Project.Holes[i];
            Point at = drawn.Straighten.Apply(toScan.Apply(hole.At));
            // A via's ring wins over the one-sided pad's, and both over the plain hole's.
            if (viaHoles[i]) Ring(at, 2.2, "SuccessBrush");
            else if (hole.Only is not null) Ring(at, 2.2, "WarningBrush");
            else if (_tool is BoardTool.Hole) Ring(at, hole.Size + 0.8, "AccentBrush");
        }
        // The parts go over the holes, and the gestures in hand over the parts.
        DrawParts(drawn, toScan, perMm, zoom);
        // The gestures in hand, over the parts.
        if (_partBand is not null)
        {
            _partBand.StrokeThickness = MarkStroke / zoom;
            // Clearing the marks took the band away as well, so it is added again.
            Board.Marks.Children.Add(_partBand);
        }
        if (_strokeLine is not null) Board.Marks.Children.Add(_strokeLine);
        if (_penRing is not null)
        {
            _penRing.StrokeThickness = MarkStroke / zoom;
            Board.Marks.Children.Add(_penRing);
        }
        if (_penLine is not null)
        {
            _penLine.StrokeThickness = MarkStroke / zoom;
            Board.Marks.Children.Add(_penLine);
        }
    }
    void OnNew(object sender, RoutedEventArgs e) => NewProject();
    void OnOpen(object sender, RoutedEventArgs e) => OpenProject();
    void OnSave(object sender, RoutedEventArgs e) => SaveProject();
    void OnExport(object sender, RoutedEventArgs e) => Export(false);
    /// <param name="choose">To ask where, whatever the project's own folder is.</param>
    /// <summary>Write the project as a KiCad schematic, board and project, in a folder
    /// beside the project file, or one asked for where there is none; files already
    /// there are replaced only when the user says so.</summary>
    internal void Export(bool choose)
    {
        // Nothing is exported without a scan.
        if (_bench.Project.Top is null && _bench.Project.Bottom is null) return;
        string folder;
        string name;
        // With a project file and no asking, the export goes beside it, in a folder named after
        // the project.
        if (!choose && _bench.FilePath is { } projectPath)
        {
            name = _bench.Name;
            folder = Path.Combine(Path.GetDirectoryName(projectPath)!, name + " KiCad");
        }
        else
        {
            string? chosen = ChooseFolder is not null ? ChooseFolder() : PickFolder();
            if (chosen is null) return;
            folder = chosen;
            // A project without a name takes the folder's name.
            name = _bench.Name.Length > 0 ? _bench.Name
                : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        }
        string pcb = Path.Combine(folder, name + ".kicad_pcb");
        string schematic = Path.Combine(folder, name + ".kicad_sch");
        string project = Path.Combine(folder, name + ".kicad_pro");
        // The project's own libraries are among what is asked about before being replaced.
        string? taken = new[] { project, schematic, pcb }.Concat(KiCadSchematic.LibraryFiles(folder))
            .FirstOrDefault(p => File.Exists(p) || Directory.Exists(p));
        // Anything but Yes, Cancel or closing the question alike, leaves the files there as they
        // are.
        if (taken is not null
            && (AskReplace?.Invoke() ?? MessageDialog.Ask(this, "Export", "Replace the KiCad files?",
                $"{Path.GetFileName(taken)} is in {Path.GetFileName(folder)} already.",
                "Replace", null, "Cancel")) != Answer.Yes)
        {
            return;
        }
        // The nets are found here, on the window's thread, before the work goes to the worker.
        var nets = _bench.Nets();
        string version = AppVersion.Current;
        // The settings are read here as well, before the work goes to the worker.
        var holds = new KiCadPcb.Holds(App.Settings.PcbTraces, App.Settings.PcbCopper);
        // KiCad's own symbols to draw the parts' schematic symbols from, where
        // KiCad is installed; its own generic ones are the fallback.
        List<SymbolLibrary> symbolLibraries = SymbolsFolder is not null
            ? KiCadLibrary.InFolder(SymbolsFolder()) : KiCadLibraries();
        // No libraries found means no KiCad symbols; the export draws its own then.
        KiCadSymbols? symbols = symbolLibraries.Count > 0 ? new KiCadSymbols(symbolLibraries, _kicadNames) : null;
        if (!Read("Exporting to KiCad", delegate(IProgress<ProgressReport> progress, CancellationToken cancel)
        {
            progress.Report(new ProgressReport("Writing the schematic…", null));
            // Chosen once and passed to the schematic, the PCB and the libraries, so all three use
            // the same symbols.
            var chosenSymbols = KiCadSchematic.Choose(_bench.Project, symbols, cancel);
            var schematicWritten = KiCadSchematic.Save(schematic, _bench.Project, nets, name,
                chosenSymbols, version, cancel);
            Log.Information("Exported {Path}: {Written}", schematic, schematicWritten);
            progress.Report(new ProgressReport("Writing the PCB…", null));
            var written = KiCadPcb.Save(pcb, _bench.Project, nets, _bench.Pixels, name,
                chosenSymbols, version, cancel, holds);
            Log.Information("Exported {Path}: {Written}", pcb, written);
            var libraries = KiCadSchematic.SaveLibraries(folder, _bench.Project, nets,
                chosenSymbols, version, cancel);
            Log.Information("Exported the project's own libraries: {Libraries}", libraries);
            KiCadSchematic.SaveProject(project, name, cancel);
        }, "The KiCad files could not be written.")) return;
        // Where there are parts, the status says when KiCad's symbols could not be had.
        SetStatus(symbols is null && _bench.Project.Parts.Count > 0
            ? "Exported to " + Path.GetFileName(folder)
              + ". KiCad's symbols not found: PCB Trace drew its own."
            : "Exported to " + Path.GetFileName(folder) + ".");
    }
    /// <summary>The folder the export goes in.</summary>
    string? PickFolder()
    {
        OpenFolderDialog dialog = new() { Title = "Export to KiCad" };
        // The dialog opens by the project file, else by a scan, top before bottom.
        if ((_bench.FilePath ?? (_bench.Project.Top ?? _bench.Project.Bottom)?.Path)
            is { } near) dialog.InitialDirectory = Path.GetDirectoryName(near)!;
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    void NewProject()
    {
        // A project not saved is asked about first; a Cancel keeps it.
        if (!SavedOrLeft()) return;
        _bench.New();
        Forget();
        // The lit net and the last stroke's end belong to the project left behind.
        _lit = null;
        _penLast = null;
        Refresh();
        SetStatus("New project");
    }

    void OpenProject()
    {
        if (!SavedOrLeft()) return;
        OpenFileDialog dialog = new() { Filter = ProjectFilter, Title = "Open a project" };
        if (_bench.FilePath is { } path) dialog.InitialDirectory = Path.GetDirectoryName(path)!;
        if (dialog.ShowDialog(this) != true) return;
        OpenProject(dialog.FileName);
    }

    /// <summary>Open a project file, read its scans, and say where a scan is not as
    /// it was when the project was saved.</summary>
    internal void OpenProject(string path)
    {
        PcbProject project;
        try
        {
            project = ProjectStore.Read(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(e, "Project {Path} not opened", path);
            MessageDialog.Show(this, "PCB Trace", "The project could not be opened.", e.Message);
            return;
        }
        // Its scans are read on a workbench of their own, so Pixels reads the scans this project
        // names. The window's workbench takes the project and its pixels only when the read ends
        // well, as TakeScans does, so a Cancel or a failure leaves the open project as it was.
        Workbench opening = new();
        opening.Open(path, project);
        List<(string Path, Raster Pixels)> taken = [];
        // Checked before the scans are read, each against what was kept of it in the project.
        List<string> changed = new (ScanSide? Scan, string Name)[] { (project.Top, "top"), (project.Bottom, "bottom") }
            .Where(s => s.Scan is not null)
            .Select(s => Workbench.Check(s.Scan!, s.Name))
            .OfType<string>()
            .ToList();
        if (!Read("Opening the project", delegate(IProgress<ProgressReport> progress, CancellationToken cancel)
        {
            foreach (Side side in new[] { Side.Top, Side.Bottom })
            {
                cancel.ThrowIfCancellationRequested();
                // Only for the reading: the pixels read are handed to the workbench after, so
                // later calls do not read the scan again.
                if (opening.Pixels(side) is { } pixels) taken.Add((opening[side]!.Path, pixels));
            }
        }, "The scan could not be read.")) return;
        _bench.Open(path, project);
        foreach (var (scan, pixels) in taken) _bench.Keep(scan, pixels);
        Forget();
        _lit = null;
        _penLast = null;
        // Needs the pixels read above; a null for a side without a scan.
        string? foundAgain = Workbench.FindAgain(project, _bench.Pixels(Side.Top), _bench.Pixels(Side.Bottom));
        // The top is shown when there is one.
        _side = project.Top is not null ? Side.Top : Side.Bottom;
        Refresh();
        if (changed.Count > 0)
            MessageDialog.Show(this, "PCB Trace", "A scan is not as it was.", string.Join("\n", changed));
        // Where the sides still need lining up by hand, the status says how, first.
        SetStatus(ByHand ? HandStatus()
            : foundAgain is not null ? "Opened " + _bench.Name + "; " + foundAgain
            : "Opened " + _bench.Name);
    }

    /// <summary>Save the project, asking where when it has no file yet.</summary>
    bool SaveProject()
    {
        string? path = _bench.FilePath;
        // A project without a file asks where it goes; a Cancel leaves it unsaved and returns
        // false.
        if (path is null)
        {
            SaveFileDialog dialog = new()
            {
                Filter = ProjectFilter, Title = "Save the project", DefaultExt = ".pcbtrace", AddExtension = true,
            };
            if ((_bench.Project.Top ?? _bench.Project.Bottom) is { } scan)
                dialog.InitialDirectory = Path.GetDirectoryName(scan.Path)!;
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            _bench.Save(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warning(e, "Project {Path} not saved", path);
            MessageDialog.Show(this, "PCB Trace", "The project could not be saved.", e.Message);
            return false;
        }
        // Refresh puts the title right, now without the star.
        Refresh();
        SetStatus("Saved");
        return true;
    }

    /// <summary>True where the project is saved, or the user saved it or chose to
    /// leave it unsaved.</summary>
    bool SavedOrLeft()
    {
        if (!_bench.NotSaved) return true;
        // AskSave stands for the question where it is set.
        Answer answer = AskSave is not null ? AskSave()
            : MessageDialog.Ask(this, "PCB Trace", "Save the project?",
                _bench.Name.Length > 0 ? _bench.Name : "The project has not been saved yet.",
                "Save", "Don't save", "Cancel");
        return answer switch
        {
            Answer.Yes => SaveProject(),
            Answer.No => true,
            _ => false,
        };
    }

    void Undo()
    {
        // The lit net is carried over the undo; false where there was nothing to undo, and nothing
        // else is done.
        if (!KeepLit(_bench.Undo)) return;
        Forget();
        Refresh();
        SetStatus("Undone");
    }

    void Redo()
    {
        if (!KeepLit(_bench.Redo)) return;
        Forget();
        Refresh();
        SetStatus("Redone");
    }

    /// <summary>Give up a drag and the lining up by hand.</summary>
    void Forget()
    {
        GiveUpDrag();
        _handTop.Clear();
        _handBottom.Clear();
        _handFit = null;
        _handAsked = false;
    }

    void OnTopScan(object sender, RoutedEventArgs e) => ChooseScan(Side.Top);
    void OnBottomScan(object sender, RoutedEventArgs e) => ChooseScan(Side.Bottom);

    void ChooseScan(Side side)
    {
        OpenFileDialog dialog = new()
        {
            Filter = ScanFilter,
            Title = side is Side.Top ? "Open the top scan" : "Open the bottom scan",
        };
        if ((_bench.Project.Top ?? _bench.Project.Bottom) is { } scan)
            dialog.InitialDirectory = Path.GetDirectoryName(scan.Path)!;
        if (dialog.ShowDialog(this) != true) return;
        TakeScans(side is Side.Top ? dialog.FileName : null, side is Side.Bottom ? dialog.FileName : null);
    }

    /// <summary>Take a new scan for either side or both: the board found on each,
    /// the sides lined up, and the holes and copper found again.</summary>
    internal void TakeScans(string? topPath, string? bottomPath)
    {
        // The project before is kept for its strokes, which are carried over to the new scans.
        PcbProject before = _bench.Project;
        // The changes go on a copy, taken into the workbench only when the work ends well, so a
        // Cancel leaves the project as it was.
        PcbProject next = _bench.Copy();
        // The scans read, kept once the work has ended well, so they are not read again.
        List<(string Path, Raster Pixels)> taken = [];
        if (!Read("Reading the scans", delegate(IProgress<ProgressReport> progress, CancellationToken cancel)
        {
            Raster? top = null, bottom = null;
            if (topPath is not null)
            {
                progress.Report(new ProgressReport("Finding the board on the top…", null));
                (next.Top, top) = Workbench.Take(topPath, cancel);
                taken.Add((next.Top.Path, top));
            }
            if (bottomPath is not null)
            {
                progress.Report(new ProgressReport("Finding the board on the bottom…", null));
                (next.Bottom, bottom) = Workbench.Take(bottomPath, cancel);
                taken.Add((next.Bottom.Path, bottom));
            }
            // The lining up and the holes go with the old scans, so they are found again even
            // where only one side changed.
            next.LinedUp = null;
            next.Holes = [];
            // A side not taken again keeps its scan, read again from the workbench.
            if (next.Top is not null && top is null) top = _bench.Pixels(Side.Top);
            if (next.Bottom is not null && bottom is null) bottom = _bench.Pixels(Side.Bottom);
            if (next.Top is not null && next.Bottom is not null)
            {
                // A side's scan that could not be read leaves the sides not lined up, with no
                // holes or copper found.
                if (top is null || bottom is null) return;
                progress.Report(new ProgressReport("Lining up the sides…", null));
                next.LinedUp = Workbench.LineUpSides(next.Top, top, next.Bottom, bottom, cancel);
            }
            cancel.ThrowIfCancellationRequested();
            progress.Report(new ProgressReport("Finding the holes…", null));
            next.Holes = Workbench.FindHoles(next, top, bottom);
            // Parts are seated on the holes found again.
            if (next.Holes.Count > 0) Parts.Seat(next);
            cancel.ThrowIfCancellationRequested();
            progress.Report(new ProgressReport(FindingText, null));
            Workbench.FindCopper(next, top, bottom);
            // The strokes kept from before are put on the new project.
            Workbench.KeepStrokes(before, next);
        }, "The scan could not be read.")) return;
        _bench.Change(next);
        foreach (var (path, pixels) in taken) _bench.Keep(path, pixels);
        Forget();
        _lit = null;
        _penLast = null;
        // The side shown: the top when it was taken or the sides need lining up by hand, else the
        // bottom.
        _side = topPath is not null || ByHand ? Side.Top : Side.Bottom;
        Refresh();
        SetStatus(Said(next));
    }

    /// <summary>What the scans taken came to.</summary>
    string Said(PcbProject project)
    {
        List<string> said = [];
        // Lined up well says within how much; badly, how to line up by hand.
        if (project.LinedUp is { } lined)
            said.Add(lined.Good ? LinedUpStatus(lined) : HandStatus());
        else if (project.Top is not null && project.Bottom is not null)
            said.Add("Sides not lined up: a scan could not be read.");
        else
            said.Add(project.Top is not null ? "Top scan: " + Path.GetFileName(project.Top.Path)
                : "Bottom scan: " + Path.GetFileName(project.Bottom!.Path));
        if (project.Holes.Count > 0) said.Add(HolesStatus(project));
        foreach (var (scan, name) in new (ScanSide? Scan, string Name)[] { (project.Top, "top"), (project.Bottom, "bottom") })
        {
            // Under 300 dpi the status warns that thin traces may be lost.
            if (scan is not null && scan.Dpi < CoarseDpi)
                said.Add($"The {name} scan is too coarse for thin traces: {scan.Dpi:0} dpi.");
        }
        return string.Join(" ", said);
    }

    static string HolesStatus(PcbProject project)
    {
        // A hole with Only set is a pad on one side only.
        int both = project.Holes.Count(h => h.Only is null);
        int one = project.Holes.Count - both;
        return one != 0
            ? $"{both} holes; {one} {(one == 1 ? "pad" : "pads")} on one side only."
            : $"{both} holes.";
    }

    static string LinedUpStatus(SidesLinedUp lined) =>
        !lined.ByHand || lined.Matched > 2
            ? $"Sides lined up within {lined.ErrorMm:0.00} mm."
            : "Sides lined up by the two holes clicked.";

    /// <summary>How the lining up by hand stands: the pairs clicked, and those off.</summary>
    string HandStatus()
    {
        // Before a fit there is only the asking; "not lined up" is said only where it is not.
        if (_handFit is not { } fit)
            return (LinedUp ? "" : "Sides not lined up. ") + "Click the same hole on both sides: two at least, far apart.";
        List<int> pairs = Pairs().Numbers;
        // Matched counts the holes fitted; more than the pairs means the others were found as
        // well.
        string said = fit.Fit.Matched > pairs.Count ? $"{pairs.Count} pairs, within {fit.Fit.ErrorMm:0.00} mm."
            : pairs.Count == 2 ? "2 pairs; no other holes matched."
            : $"{pairs.Count} pairs, within {fit.Fit.ErrorMm:0.00} mm; no other holes matched.";
        // Errors are in the same order as the pairs; above 0.5 mm a pair is named.
        for (int i = 0; i < pairs.Count; i++)
        {
            if (fit.Errors[i] > 0.5) said += $" Pair {pairs[i]} is {fit.Errors[i]:0.00} mm off.";
        }
        return said;
    }

    void OnSwap(object sender, RoutedEventArgs e) => Swap();

    /// <summary>Take the top scan for the bottom and the bottom for the top.</summary>
    internal void Swap()
    {
        if (_bench.Project.Top is null && _bench.Project.Bottom is null) return;
        // Through KeepLit, so the lit net is found again on the swapped sides, where a hole stays
        // where it is.
        KeepLit(() =>
        {
            _bench.Change(Workbench.Swapped(_bench.Project));
            return true;
        });
        Forget();
        // The last stroke's end was on the side now swapped.
        _penLast = null;
        Refresh();
        SetStatus("Sides swapped");
    }

    /// <summary>Do a piece of work on the worker behind a progress dialog; false where
    /// it was cancelled or failed, the user told so.</summary>
    bool Read(string caption, Action<IProgress<ProgressReport>, CancellationToken> work,
        string failed = "The scan could not be read.")
    {
        ProgressDialog dialog = ProgressDialog.WithStatus(this, caption,
            (progress, cancel) => Task.Run(() => work(progress, cancel), cancel));
        dialog.ShowDialog();
        // A Cancel is said as such; any error is logged and shown in words.
        if (dialog.WasCancelled)
        {
            SetStatus("Cancelled");
            return false;
        }
        if (dialog.Error is { } error)
        {
            Log.Warning(error, "{Caption} failed", caption);
            MessageDialog.Show(this, "PCB Trace", failed, error.Message);
            return false;
        }
        return true;
    }

    /// <summary>The scans among the files dragged.</summary>
    static string[] Scans(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return [];
        // Only the scans' extensions are taken, whatever the case.
        return [.. files.Where(f => ScanExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))];
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = Scans(e).Length != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        // In natural order, so "2" comes before "10"; the first is taken for the top.
        string[] scans = [.. Scans(e).Order(NaturalComparer.Instance)];
        e.Handled = true;
        // Only two scans at once are taken, the top and the bottom together.
        if (scans.Length != 2)
        {
            SetStatus("Drop both scans at once, the top first.");
            return;
        }
        TakeScans(scans[0], scans[1]);
    }

    void OnSideChosen(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        Side side = sender == BottomView ? Side.Bottom : Side.Top;
        if (side == _side) return;
        ShowSide(side);
    }

    internal void ShowSide(Side side)
    {
        // A side without a scan, or any while lining up by hand, is not shown.
        if (_bench[side] is null || Aligning) return;
        _side = side;
        Refresh();
    }

    void OnOtherSide(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        Board.OverOpacity = e.NewValue / 100.0;
    }

    void OnFit(object sender, RoutedEventArgs e) => ZoomToFit();
    void OnActual(object sender, RoutedEventArgs e) => ZoomToActual();

    void ZoomToFit()
    {
        foreach (PictureView view in Views()) view.ZoomToFit();
    }

    void ZoomToActual()
    {
        foreach (PictureView view in Views()) view.ZoomToActual();
    }

    /// <summary>The views shown: the board, or both sides while lining up by hand.</summary>
    IEnumerable<PictureView> Views()
    {
        // While lining up, the two sides are shown side by side instead of the board.
        if (!Aligning) return [Board];
        return [HandTop, HandBottom];
    }

    /// <summary>The views a zoom key works on: the one under the mouse while lining up.</summary>
    IEnumerable<PictureView> ZoomedViews()
    {
        // A zoom key while lining up works only on the side under the mouse, where the mouse is
        // over one.
        if (Aligning && HandTop.IsMouseOver) return [HandTop];
        if (Aligning && HandBottom.IsMouseOver) return [HandBottom];
        return Views();
    }

    /// <summary>A copper's colour for a net number, spread over the hues.</summary>
    static Color NetColour(int net)
    {
        // Spread over the hues; the golden ratio's fractions, kept apart.
        double hue = (net * 0.618034 + 0.55) % 1;
        // Six sectors of hue; into is how far into its sector the hue is.
        double sector = hue * 6, into = sector - Math.Floor(sector);
        (double red, double green, double blue) = (int)sector switch
        {
            0 => (1.0, 1 - .5 * (1 - into), 0.5),
            1 => (1 - .5 * into, 1.0, 0.5),
            2 => (0.5, 1.0, 1 - .5 * (1 - into)),
            3 => (0.5, 1 - .5 * into, 1.0),
            4 => (1 - .5 * (1 - into), 0.5, 1.0),
            _ => (1.0, 0.5, 1 - .5 * into),
        };
        static byte V(double v) => (byte)Math.Round(255 * v);
        return Color.FromRgb(V(red), V(green), V(blue));
    }

    /// <summary>Draw the copper again as the view's toggles say.</summary>
    void OnCopperView(object sender, RoutedEventArgs e) => DrawCopper();
    void OnNetsView(object sender, RoutedEventArgs e) => DrawCopper();

    /// The lit net's colour, and the colour of copper on no net.
    static readonly Color LitColour = Color.FromRgb(255, 210, 31), NoNetColour = Color.FromRgb(150, 150, 150);
    /// <summary>
    /// The net lit: the one of the finger or the hole it was lit from; none where
    /// that has no net.
    /// </summary>
    int? LitNet(NetsFound? nets)
    {
        // A net is lit from a place, not a number, since the numbers change when the nets are
        // found again.
        if (_lit is not { } lit || nets is null) return null;
        // A side means a finger; no side means a hole.
        if (lit.Side is { } side)
        {
            for (int i = 0; i < nets.Fingers.Count; i++)
            {
                // Within 0.01 mm counts as the same place.
                if (nets.Fingers[i].Side == side && (nets.Fingers[i].Mm - lit.End).Length < 0.01
                    && nets.NetOfFinger[i] >= 0) return nets.NetOfFinger[i];
            }
        }
        else
        {
            var holes = _bench.Project.Holes;
            for (int i = 0; i < holes.Count; i++)
            {
                if ((holes[i].At - lit.End).Length < 0.01 && nets.NetOfHole[i] >= 0) return nets.NetOfHole[i];
            }
        }
        return null;
    }
    /// <summary>
    /// Make a project change without losing the net lit: the hole or finger it was
    /// lit from is found again at its place in the new project, where their number
    /// is the same.
    /// </summary>
    bool KeepLit(Func<bool> change)
    {
        // The place of the lit hole or finger is taken before the change, which may renumber them.
        var before = _bench.Nets();
        var lit = _lit;
        int holesBefore = _bench.Project.Holes.Count;
        int fingersBefore = before?.Fingers.Count ?? 0;
        int? hole = null, finger = null;
        if (lit is { } l)
        {
            if (l.Side is Side side && before is not null)
            {
                finger = Enumerable.Range(0, before.Fingers.Count).Select(f => (int?)f)
                    .FirstOrDefault(f => before.Fingers[f!.Value].Side == side
                        && (before.Fingers[f.Value].Mm - l.End).Length < 0.01);
            }
            else if (l.Side is null)
            {
                // A hole is found by its place, within 0.01 mm.
                int i = _bench.Project.Holes.FindIndex(h => (h.At - l.End).Length < 0.01);
                hole = i < 0 ? null : i;
            }
        }
        // The change is made; false leaves the lit net as it was.
        if (!change()) return false;
        // The lit net is moved only where the count is the same, so the same number is taken to be
        // the same hole or finger.
        if (hole is { } holeIndex && _bench.Project.Holes.Count == holesBefore)
            _lit = (_bench.Project.Holes[holeIndex].At, null);
        else if (finger is { } fingerIndex && _bench.Nets() is { } now
            && now.Fingers.Count == fingersBefore)
            _lit = (now.Fingers[fingerIndex].Mm, now.Fingers[fingerIndex].Side);
        return true;
    }
    /// <summary>
    /// Light the net of the copper under a point on the scan, or none.
    /// </summary>
    internal void UsePointer(Point onScan)
    {
        if (_bench.Nets() is not { } found
            || !found.Sides.TryGetValue(_side, out SideNets? pieces)) return;
        // A negative number is copper on no net, which lights none.
        int net = pieces.At((int)onScan.X, (int)onScan.Y);
        LightNet(net < 0 ? (int?)null : net);
    }

    /// <summary>Light a net, or none.</summary>
    internal void LightNet(int? net)
    {
        NetsFound? found = _bench.Nets();
        // A net is kept by its first hole, else by its first finger, so it is found
        // again when the copper is.
        _lit = net is { } n && found is not null && n < found.List.Count
            ? found.List[n].Holes.Count > 0
                ? (_bench.Project.Holes[found.List[n].Holes[0]].At, (Side?)null)
                : (found.Fingers[found.List[n].Fingers[0]].Mm, found.Fingers[found.List[n].Fingers[0]].Side)
            : null;
        ShowNets();
        DrawCopper();
    }

    /// <summary>The nets' list and the lit net's pins; nothing while the copper is
    /// being found or the sides are lined up by hand.</summary>
    void ShowNets()
    {
        // While the copper is found, the lists are disabled and left as they are, not emptied.
        if (Waiting)
        {
            NetsCard.IsEnabled = NetCard.IsEnabled = false;
            return;
        }
        // While lining up, no nets are shown, as though none were found.
        var nets = Aligning ? null : _bench.Nets();
        int? lit = LitNet(nets);
        NetsCard.IsEnabled = NetCard.IsEnabled = nets is not null;
        // Set while the rows and the selection change, so OnNetChosen does not light a net of its
        // own.
        _fillingNets = true;
        try
        {
            if (nets is null)
            {
                _netRows = [];
                NetsGrid.ItemsSource = null;
                NetText.Text = "—";
                return;
            }
            string[] names = Workbench.NetNames(_bench.Project, nets);
            var rows = nets.List.Select((net, i) =>
                new NetRow { Net = i, Name = names[i], Pins = net.Pins }).ToList();
            // Only where something changed, so the list is not built again for nothing.
            if (!rows.Select(r => (r.Name, r.Pins)).SequenceEqual(
                _netRows.Select(r => (r.Name, r.Pins))))
            {
                _netRows = rows;
                NetsGrid.ItemsSource = rows;
                Sort(NetsGrid);
            }
            // The rows are in net order, so a net's number is its row's index even when the grid
            // is sorted.
            NetsGrid.SelectedItem = lit is { } l ? _netRows[l] : null;
            if (lit is { } n)
            {
                NetsGrid.ScrollIntoView(_netRows[n]);
                NetText.Text = $"{names[n]}: {Workbench.NetPins(_bench.Project, nets, n)}";
            }
            else NetText.Text = "—";
        }
        finally
        {
            _fillingNets = false;
        }
    }
    void OnListSorting(object sender, DataGridSortingEventArgs e)
    {
        // The grid's own sorting is stopped, since the rows are sorted here through ReadOrder.
        e.Handled = true; // Sorted here, ascending first, then turning over.
        if (sender is DataGrid grid && e.Column.SortMemberPath is { Length: > 0 } member)
            SortBy(grid, member, e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending);
    }
    /// <summary>
    /// Sort a grid by a column, kept when its rows are filled again, and bring the
    /// selection into view.
    /// </summary>
    internal void SortBy(DataGrid grid, string member, ListSortDirection direction)
    {
        _sorted[grid] = (member, direction);
        Sort(grid);
        if (grid.SelectedItem is { } selected) grid.ScrollIntoView(selected);
    }
    /// <summary>Sort a grid's rows as chosen for it, its headers' arrows to match.</summary>
    void Sort(DataGrid grid)
    {
        if (grid.ItemsSource is null) return;
        bool sorted = _sorted.TryGetValue(grid, out var sort);
        foreach (var column in grid.Columns)
            column.SortDirection = sorted && column.SortMemberPath == sort.Member ? sort.Direction : null;
        // Without a ListCollectionView the arrows are set but nothing is sorted.
        if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is not ListCollectionView view) return;
        if (sorted)
        {
            view.CustomSort = new ReadOrder(sort.Member, sort.Direction);
            return;
        }
        // Not sorted: the rows go back to the order they came in.
        view.CustomSort = null;
        view.SortDescriptions.Clear();
    }
    void OnNetChosen(object sender, SelectionChangedEventArgs e)
    {
        // Only a choice of the user's own lights a net.
        if (_fillingNets || !_ready) return;
        LightNet((NetsGrid.SelectedItem as NetRow)?.Net);
    }

    void OnNetNamed(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction is not DataGridEditAction.Commit || e.Row.Item is not NetRow row
            || e.EditingElement is not System.Windows.Controls.TextBox box) return;
        string name = box.Text;
        // After the edit has ended, so the project is not changed under the grid.
        Dispatcher.BeginInvoke(() => NameNet(row.Net, name));
    }

    /// <summary>Name a net by hand; the project changes only where the name does.</summary>
    internal void NameNet(int net, string name)
    {
        // A net number beyond the nets now found is left alone.
        if (_bench.Nets() is not { } nets || net >= nets.List.Count) return;
        PcbProject next = _bench.Copy();
        Workbench.NameNet(next, nets, net, name);
        // Compared as written text, so an undo step is made only where a name changed.
        if (ProjectStore.Write(next) != ProjectStore.Write(_bench.Project)) _bench.Change(next);
        // Emptied, so the rows are built again even where the name given was refused.
        _netRows = [];
        Refresh();
    }

    /// <summary>The brush's or the eraser's size in millimetres, kept in the settings.</summary>
    double PenSize
    {
        get => _tool is BoardTool.Eraser ? App.EraserSize : App.BrushSize;
        set
        {
            // To 0.05 mm steps, within the slider's 0.1 to 5 mm: 1.234 comes to 1.25.
            double size = Math.Clamp(Math.Round(value * 20) / 20, 0.1, 5);
            if (_tool is BoardTool.Eraser) App.EraserSize = size;
            else App.BrushSize = size;
        }
    }

    void OnPenSize(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // _showingPen is set while the slider is put right from here, so that setting is not taken
        // for the user's.
        if (!_ready || _showingPen) return;
        PenSize = e.NewValue;
        ShowPenSize();
    }

    void ShowPenSize()
    {
        _showingPen = true;
        PenSlider.Value = PenSize;
        _showingPen = false;
        // A mil is 0.0254 mm, so 0.25 mm shows as 10 mil.
        PenText.Text = App.Settings.Units == Units.Mils ? $"{PenSize / 0.0254:0} mil" : $"{PenSize:0.00} mm";
        // The ring is sized again about its own centre.
        if (_penRing is not null && _bench[_side] is { } scan)
        {
            double across = PenSize * scan.Dpi / 25.4;
            Point centre = new(Canvas.GetLeft(_penRing) + _penRing.Width / 2,
                Canvas.GetTop(_penRing) + _penRing.Height / 2);
            _penRing.Width = _penRing.Height = across;
            Canvas.SetLeft(_penRing, centre.X - across / 2);
            Canvas.SetTop(_penRing, centre.Y - across / 2);
        }
    }

    /// <summary>A step larger or smaller for the brush or the eraser.</summary>
    internal void StepPen(bool larger)
    {
        if (_tool is not (BoardTool.Brush or BoardTool.Eraser)) return;
        // A quarter larger or smaller, but at least 0.05 mm: 0.1 goes to 0.15, 2 to 2.5; then
        // clamped to 0.1 to 5.
        PenSize = larger ? Math.Max(PenSize + 0.05, PenSize * 1.25) : Math.Min(PenSize - 0.05, PenSize / 1.25);
        ShowPenSize();
    }

    void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        // Brackets typed in a box are text, not pen sizes.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
        if (e.Text is "[" or "]")
        {
            StepPen(e.Text == "]");
            e.Handled = true;
        }
    }

    void GiveUpStroke()
    {
        _stroke = null;
        Board.ReleaseMouseCapture();
        if (_strokeLine is not null) Board.Marks.Children.Remove(_strokeLine);
        _strokeLine = null;
    }

    void OnLineUpByHand(object sender, RoutedEventArgs e) => LineUpByHand();

    /// <summary>Start lining the sides up by the same holes clicked on both.</summary>
    internal void LineUpByHand()
    {
        // Needs both scans; already lining up, nothing more is done.
        if (_bench.Project is not { Top: not null, Bottom: not null } || Aligning) return;
        GiveUpDrag();
        GiveUpStroke();
        _handTop.Clear();
        _handBottom.Clear();
        _handFit = null;
        _handAsked = true;
        Refresh();
        SetStatus(HandStatus());
    }

    /// <summary>
    /// Both sides side by side, in place of the board, exactly while lining up; each straightened
    /// anew, its pairs and fit given up, when the scans are no longer the ones shown.
    /// </summary>
    void ShowHand()
    {
        HandArea.Visibility = HandBar.Visibility = Aligning ? Visibility.Visible : Visibility.Collapsed;
        BoardArea.Visibility = Aligning ? Visibility.Collapsed : Visibility.Visible;
        if (!Aligning) return;
        string scans = WrittenScans();
        if (scans != _handScans)
        {
            _handTop.Clear();
            _handBottom.Clear();
            _handFit = null;
            _handTopStraighten = ShowStraightened(HandTop, Side.Top);
            _handBottomStraighten = ShowStraightened(HandBottom, Side.Bottom);
            _handScans = scans;
        }
        HandAccept.IsEnabled = _handFit is not null;
        DrawHand();
    }

    /// <summary>The project's two scans as the project file writes them.</summary>
    string WrittenScans() => JsonSerializer.Serialize(new[] { _bench.Project.Top, _bench.Project.Bottom });

    /// <summary>
    /// A click on a side's scan while lining up: on one of its marks, the mark is taken away;
    /// elsewhere a mark goes on the nearest hole found, numbered with the side's lowest free number,
    /// so the same holes clicked in the same order on both sides make pairs.
    /// </summary>
    void HandClicked(Side side, Point onScan)
    {
        if (!Aligning || _bench[side] is not { } scan || WrittenScans() != _handScans) return;
        SortedDictionary<int, Point> marks = side is Side.Top ? _handTop : _handBottom;
        PictureView view = side is Side.Top ? HandTop : HandBottom;
        // As far out as the ring DrawHandMarks draws round a mark.
        double reach = HandRing(scan, view);
        int? near = marks.Where(m => (m.Value - onScan).Length <= reach)
            .OrderBy(m => (m.Value - onScan).Length).Select(m => (int?)m.Key).FirstOrDefault();
        if (near is { } number) marks.Remove(number);
        else
        {
            int free = 1;
            while (marks.ContainsKey(free)) free++;
            marks[free] = Workbench.Snap(scan, onScan);
        }
        FitHand();
        HandAccept.IsEnabled = _handFit is not null;
        DrawHand();
        SetStatus(HandStatus());
    }

    /// <summary>The pairs' numbers clicked on both sides, and their places on each.</summary>
    (List<int> Numbers, List<Point> Top, List<Point> Bottom) Pairs()
    {
        // Only numbers clicked on both sides are pairs, in number order.
        List<int> numbers = _handTop.Keys.Where(_handBottom.ContainsKey).ToList();
        return (numbers, numbers.Select(n => _handTop[n]).ToList(), numbers.Select(n => _handBottom[n]).ToList());
    }

    /// <summary>The holes clicked on both sides, those off from the fit marked so.</summary>
    void DrawHand()
    {
        HashSet<int> off = [];
        if (_handFit is { } fit)
        {
            List<int> pairs = Pairs().Numbers;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (fit.Errors[i] > 0.5) off.Add(pairs[i]);
            }
        }
        DrawHandMarks(HandTop, _handTop, _handTopStraighten, Side.Top, off);
        DrawHandMarks(HandBottom, _handBottom, _handBottomStraighten, Side.Bottom, off);
    }

    void OnHandClick(object sender, MouseButtonEventArgs e)
    {
        // Space held pans the view, so its clicks are no hole clicks.
        if (Keyboard.IsKeyDown(Key.Space) || sender is not PictureView view
            || view.Source is not { } source || view.OnScrollBar(e)) return;
        Point at = view.PictureAt(e);
        // Clicks outside the picture are not taken.
        if (at.X < 0 || at.Y < 0 || at.X >= source.PixelWidth || at.Y >= source.PixelHeight) return;
        Side side = view == HandTop ? Side.Top : Side.Bottom;
        Affine straighten = side is Side.Top ? _handTopStraighten : _handBottomStraighten;
        // Kept on the scan, not the turned picture, since the fit works on the scans.
        HandClicked(side, straighten.Inverse().Apply(at));
        e.Handled = true;
    }

    /// <summary>Fit the sides to the pairs clicked, once there are two far enough
    /// apart on both.</summary>
    void FitHand()
    {
        // The greatest distance between any two of the points.
        static double Spread(List<Point> points) =>
            points.SelectMany(p => points, (p, q) => (p - q).Length).Max();
        var (_, top, bottom) = Pairs();
        // Two pairs at least, and on each side two 2 mm apart at the least, in scan pixels; closer
        // pairs give no fit.
        _handFit = top.Count >= 2 && _bench.Project is { Top: { } topScan, Bottom: { } bottomScan }
            && Spread(top) >= 2 * topScan.Dpi / 25.4 && Spread(bottom) >= 2 * bottomScan.Dpi / 25.4
            ? Workbench.LineUpByHand(topScan, bottomScan, top, bottom)
            : null;
    }

    void OnHandAccept(object sender, RoutedEventArgs e) => AcceptHand();
    void OnHandCancel(object sender, RoutedEventArgs e) => GiveUp();

    /// <summary>Take the fit by hand, and find the holes and the copper again.</summary>
    internal void AcceptHand()
    {
        // Only while lining up, and with a fit.
        if (!Aligning || _handFit is not { } fit) return;
        PcbProject next = _bench.Copy();
        // The lining up goes on a copy, taken only when the holes and copper have been found
        // again.
        next.LinedUp = fit.Fit;
        if (!Read("Lining up the sides", delegate(IProgress<ProgressReport> progress, CancellationToken cancel)
        {
            progress.Report(new ProgressReport("Finding the holes…", null));
            // The holes and the copper are found again, lined up as fitted.
            next.Holes = Workbench.FindHoles(next, _bench.Pixels(Side.Top), _bench.Pixels(Side.Bottom));
            if (next.Holes.Count > 0) Parts.Seat(next);
            cancel.ThrowIfCancellationRequested();
            progress.Report(new ProgressReport(FindingText, null));
            Workbench.FindCopper(next, _bench.Pixels(Side.Top), _bench.Pixels(Side.Bottom));
            Workbench.KeepStrokes(_bench.Project, next);
        }, "The scan could not be read.")) return;
        // Taken only once the work ended well; a Cancel leaves the project as it was.
        _bench.Change(next);
        Forget();
        _side = Side.Top;
        Refresh();
        SetStatus(next.Holes.Count > 0
            ? LinedUpStatus(next.LinedUp!) + " " + HolesStatus(next)
            : LinedUpStatus(next.LinedUp!));
    }

    /// <summary>Stop lining up by hand.</summary>
    void GiveUp()
    {
        if (!Aligning) return;
        // Taken before Forget, which ends the lining up.
        bool linedUp = LinedUp;
        Forget();
        Refresh();
        // Where the sides were never lined up, lining up by hand goes on, so the status says how.
        SetStatus(linedUp ? "Lining up by hand cancelled" : HandStatus());
    }

    void OnToolChosen(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ChooseTool(sender == HoleTool ? BoardTool.Hole
            : sender == ViaTool ? BoardTool.Via
            : sender == PartTool ? BoardTool.Part
            : sender == BrushTool ? BoardTool.Brush
            : sender == EraserTool ? BoardTool.Eraser
            : sender == SampleTool ? BoardTool.Sample
            : BoardTool.Pointer);
    }

    /// <summary>Take a tool in hand, its name and hint shown, and its own settings.</summary>
    internal void ChooseTool(BoardTool tool)
    {
        RadioButton button = Button(tool);
        // A disabled tool is not taken; the tool in hand stays.
        if (!button.IsEnabled) return;
        _tool = tool;
        button.IsChecked = true;
        (ToolName.Text, ToolHint.Text) = tool switch
        {
            BoardTool.Hole => ("Hole", "A click adds a hole there, and a click on a hole takes it away. A pad marked on one side only is made a hole by a click. Ctrl+click marks a via."),
            BoardTool.Via => ("Via", "A click on a hole marks it a via, and a click on a via unmarks it; where no hole was found, a click adds a via. A via is never a part's pin: marked in a part, the part is read again without it."),
            BoardTool.Part => ("Part", "A drag from the part's pin 1 across all its holes places it. Its holes say what it is: two rows a DIP, one row a header, two or three legs. Its pins are the holes there only. A click on a part chooses it; Ctrl+click marks a via."),
            BoardTool.Brush => ("Brush", "Paints copper on the side in view. Shift+click draws a straight line on from where the last stroke ended; Ctrl+Shift+click keeps it to steps of 15°."),
            BoardTool.Eraser => ("Eraser", "Takes copper away on the side in view. Shift+click draws a straight line on from where the last stroke ended; Ctrl+Shift+click keeps it to steps of 15°."),
            BoardTool.Sample => ("Colour sample", "A click takes the colour there for the copper, the tin or the board."),
            _ => ("Pointer", "A click on copper or a pad lights its net on both sides, and a click on a part chooses it."),
        };
        bool pen = tool is BoardTool.Brush or BoardTool.Eraser;
        PenPanel.Visibility = pen ? Visibility.Visible : Visibility.Collapsed;
        SamplePanel.Visibility = tool is BoardTool.Sample ? Visibility.Visible : Visibility.Collapsed;
        // The pen's ring goes with any other tool.
        if (pen) ShowPenSize();
        else ShowPen(null);
        ShowPenLine();
        // The copper tools show the copper they work on.
        if (tool is BoardTool.Brush or BoardTool.Eraser or BoardTool.Sample && CopperView.IsChecked != true)
        {
            CopperView.IsChecked = true;
            DrawCopper();
        }
        DrawMarks();
    }

    RadioButton Button(BoardTool tool) => tool switch
    {
        BoardTool.Hole => HoleTool,
        BoardTool.Via => ViaTool,
        BoardTool.Part => PartTool,
        BoardTool.Brush => BrushTool,
        BoardTool.Eraser => EraserTool,
        BoardTool.Sample => SampleTool,
        _ => PointerTool,
    };

    /// <summary>The Hole tool's click, at a point on the scan.</summary>
    internal void UseHoleTool(Point onScan)
    {
        if (BoardFrame.Of(_bench.Project)?.ToBoard(_side) is not { } toBoard) return;
        Point at = toBoard.Apply(onScan);
        Log.Information("Hole tool at {X:0.00}, {Y:0.00} mm on the {Side}", at.X, at.Y, _side);
        PcbProject next = _bench.Copy();
        // The hole's size is taken from the scan at the place clicked.
        string said = Workbench.HoleClicked(next, at, _bench.HoleSize(_side, onScan));
        _bench.Change(next);
        Refresh();
        SetStatus(said);
    }

    /// <summary>The Via tool's click, at a point on the scan.</summary>
    internal void UseViaTool(Point onScan)
    {
        if (BoardFrame.Of(_bench.Project)?.ToBoard(_side) is not { } toBoard) return;
        Point at = toBoard.Apply(onScan);
        Log.Information("Via tool at {X:0.00}, {Y:0.00} mm on the {Side}", at.X, at.Y, _side);
        PcbProject next = _bench.Copy();
        var (done, before, after, said) = Workbench.ViaClicked(next, at, _bench.HoleSize(_side, onScan));
        // A refusal changes nothing; only its reason is said.
        if (done == Workbench.ViaDone.Refused)
        {
            SetStatus(said);
            return;
        }
        _bench.Change(next);
        // A part read again may take a new name, which is then chosen.
        if (after is not null) _chosenPart = after.Name;
        Refresh();
        SetStatus(done switch
        {
            Workbench.ViaDone.Unmarked => "Via unmarked",
            Workbench.ViaDone.Added => "Via added",
            _ when before is not null && after is not null => before.Name != after.Name
                ? $"Via marked: {before.Name} is now {after.Name}, {Shape(after)}"
                : "Via marked: " + after.Name + " is now " + Shape(after),
            _ => "Via marked",
        });
    }

    /// <summary>Draw where the drag means to go, as the Part tool's own band.</summary>
    void DrawBand(Point to)
    {
        if (_partStart is not { } start) return;
        if (_partBand is null)
        {
            _partBand = new Rectangle
            {
                Stroke = (Brush)FindResource("AccentBrush"),
                StrokeThickness = MarkStroke / Math.Max(Board.Zoom, 1e-6),
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            Board.Marks.Children.Add(_partBand);
        }
        _partBand.Width = Math.Abs(to.X - start.X);
        _partBand.Height = Math.Abs(to.Y - start.Y);
        Canvas.SetLeft(_partBand, Math.Min(start.X, to.X));
        Canvas.SetTop(_partBand, Math.Min(start.Y, to.Y));
    }

    void GiveUpDrag()
    {
        // Nothing to give up.
        if (_partStart is null && _partBand is null) return;
        _partStart = null;
        // The mouse was captured for the drag, so it is let go.
        Board.ReleaseMouseCapture();
        if (_partBand is not null) Board.Marks.Children.Remove(_partBand);
        _partBand = null;
    }

    /// <summary>Place a part on the holes under a band dragged on the scan.</summary>
    internal void PlacePart(Point fromOnScan, Point toOnScan)
    {
        if (_drawn is not { } drawn || BoardFrame.Of(_bench.Project)?.ToBoard(_side) is not { } toBoard) return;
        // On the picture, so the band's corners are those drawn on screen, not on the turned scan.
        Point from = drawn.Straighten.Apply(fromOnScan), to = drawn.Straighten.Apply(toOnScan);
        Affine back = drawn.Straighten.Inverse();
        // The band's corners as drawn on the picture, on the board.
        List<Point> corners = new[] { from, new Point(to.X, from.Y), to, new Point(from.X, to.Y) }
            .Select(p => toBoard.Apply(back.Apply(p))).ToList();
        // Where the drag began marks pin 1.
        Point start = toBoard.Apply(fromOnScan), end = toBoard.Apply(toOnScan);
        Log.Information("Part tool dragged from {X0:0.00}, {Y0:0.00} to {X1:0.00}, {Y1:0.00} mm on the {Side}",
            start.X, start.Y, end.X, end.Y, _side);
        PcbProject next = _bench.Copy();
        Placed placed = Parts.Place(next, corners, start);
        // No part: the reason is said, and the project is not changed.
        if (placed.Part is not { } part)
        {
            SetStatus(placed.Error);
            return;
        }
        _bench.Change(next);
        _chosenPart = part.Name;
        Refresh();
        string missing = placed.NoHole.Count switch
        {
            0 => "",
            1 => "; no hole for pin " + placed.NoHole[0],
            _ => "; no hole for pins " + string.Join(", ", placed.NoHole),
        };
        // The shape counts the pins without a hole as well, so a DIP-16 missing one still reads
        // DIP-16.
        SetStatus($"{part.Name} placed: {Shape(part, part.Pins.Count + placed.NoHole.Count)}{missing}."
            + (placed.Off is { } off ? " " + off : ""));
    }

    /// <summary>The types a part may be given: the edge port for an edge connector,
    /// KiCad's symbols otherwise.</summary>
    IReadOnlyList<string> TypesFor(Part part) =>
        part.Kind != PartKind.EdgeConnector ? _kicadNames : _edgeTypes;

    /// <summary>What a part's pins are, in words.</summary>
    static string Shape(Part part, int? places = null)
    {
        int count = places ?? part.Pins.Count;
        // Fingers are counted by side, not by rows.
        if (part.Pins.Any(p => p.Finger is not null))
        {
            int top = part.Pins.Count(p => p.Finger == Side.Top);
            int bottom = part.Pins.Count(p => p.Finger == Side.Bottom);
            if (top > 0 && bottom > 0) return $"{top} fingers on the top, {bottom} on the bottom";
            return top <= 0 ? $"{bottom} fingers on the bottom" : $"{top} fingers on the top";
        }
        // The shape by rows: two a DIP or a double row, one a single row or two or three legs;
        // else the count only.
        return part.Rows switch
        {
            2 when part.Kind == PartKind.IC => $"DIP-{count}, {Size(part.Span)} wide",
            2 => $"2 × {count / 2}, {Size(part.Pitch)} apart",
            1 when count == 2 => "two legs, " + Size(part.Pitch) + " apart",
            1 when count == 3 => "three legs, " + Size(part.Pitch) + " apart",
            1 => $"1 × {count}, {Size(part.Pitch)} apart",
            _ => $"{count} holes as they are",
        };
    }

    /// <summary>A length in the units chosen.</summary>
    static string Size(double mm) =>
        App.Settings.Units != Units.Mils ? $"{mm:0.00} mm" : $"{mm / 0.0254:0} mil";

    /// <summary>The parts on the board: outline, pins (pin 1 square) and name; the
    /// chosen one stronger.</summary>
    void DrawParts(Drawn drawn, Affine toScan, double perMm, double zoom)
    {
        Point ToPicture(Point mm) => drawn.Straighten.Apply(toScan.Apply(mm));
        var accent = (SolidColorBrush)FindResource("AccentBrush");
        foreach (Part part in _bench.Project.Parts)
        {
            // A part without pins has no outline to draw.
            if (part.Pins.Count == 0) continue;
            bool chosen = part.Name == _chosenPart;
            // Fingers on the other side are not drawn.
            List<Pin> pins = part.Pins.Where(p => p.Finger is null || p.Finger == _side).ToList();
            List<Point> frame = Parts.Frame(part);
            List<Point> outline = frame.Select(ToPicture).ToList();
            Color fill = accent.Color;
            fill.A = chosen ? (byte)48 : (byte)20;
            Board.Marks.Children.Add(new Polygon
            {
                Points = new PointCollection(outline),
                Stroke = accent,
                StrokeThickness = (chosen ? 3.5 : 2) / zoom,
                Fill = new SolidColorBrush(fill),
                IsHitTestVisible = false,
            });
            for (int i = 0; i < pins.Count; i++)
            {
                Point at = ToPicture(pins[i].At);
                // A hole's pad is 0.55 mm wider than its drill; a finger's 0.8 mm.
                double radius = (pins[i].Finger is null ? part.Drill / 2 + 0.55 : 0.8) * perMm;
                // Pin 1 is the first pin, drawn square.
                System.Windows.Shapes.Shape pad = i == 0 ? new Rectangle() : new Ellipse();
                pad.Width = pad.Height = 2 * radius;
                pad.Stroke = accent;
                pad.StrokeThickness = (chosen ? 2.5 : MarkStroke) / zoom;
                pad.IsHitTestVisible = false;
                Canvas.SetLeft(pad, at.X - radius);
                Canvas.SetTop(pad, at.Y - radius);
                Board.Marks.Children.Add(pad);
            }
            TextBlock label = new()
            {
                Text = part.Name,
                FontSize = Math.Min(3.2, Math.Min((frame[1] - frame[0]).Length, (frame[2] - frame[1]).Length) * 0.7) * perMm,
                FontWeight = chosen ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = Brushes.White,
                IsHitTestVisible = false,
            };
            Point centre = ToPicture(new Point(frame.Average(c => c.X), frame.Average(c => c.Y)));
            // Measured first, so it is centred on the outline.
            label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, centre.X - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, centre.Y - label.DesiredSize.Height / 2);
            Board.Marks.Children.Add(label);
        }
    }

    /// <summary>The parts' list, the chosen one selected.</summary>
    void ShowParts()
    {
        List<Part> parts = _bench.Project.Parts;
        // A chosen part no longer there is forgotten.
        if (_chosenPart is not null && parts.All(p => p.Name != _chosenPart)) _chosenPart = null;
        // Set so OnPartChosen does not take the selection made here for the user's.
        _fillingParts = true;
        try
        {
            List<PartRow> rows = parts.Select((p, i) => new PartRow
            {
                Part = i, Name = p.Name, Kind = Parts.KindName(p.Kind), Type = p.Type,
                Pins = p.Pins.Count, Types = TypesFor(p),
            }).ToList();
            // Only where something changed, so an edit in hand is not lost.
            if (!rows.Select(r => (r.Name, r.Kind, r.Type, r.Pins, r.Types)).SequenceEqual(
                _partRows.Select(r => (r.Name, r.Kind, r.Type, r.Pins, r.Types))))
            {
                _partRows = rows;
                PartsGrid.ItemsSource = rows;
                Sort(PartsGrid);
            }
            PartRow? chosen = _partRows.FirstOrDefault(r => r.Name == _chosenPart);
            PartsGrid.SelectedItem = chosen;
            if (chosen is not null) PartsGrid.ScrollIntoView(chosen);
        }
        finally
        {
            _fillingParts = false;
        }
    }

    internal void ChoosePart(string? name)
    {
        _chosenPart = name;
        ShowParts();
        DrawMarks();
    }

    void OnPartChosen(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingParts || !_ready) return;
        _chosenPart = (PartsGrid.SelectedItem as PartRow)?.Name;
        DrawMarks();
    }

    void OnPartsRightClick(object sender, MouseButtonEventArgs e)
    {
        // Only a right click on a row opens the menu.
        if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject)?.DataContext is not PartRow row) return;
        // An edit in hand ends before the part is chosen.
        PartsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ChoosePart(row.Name);
        ContextMenu menu = PartMenu();
        menu.PlacementTarget = PartsGrid;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>One click on an editable cell starts editing it.</summary>
    void OnPartsClick(object sender, MouseButtonEventArgs e)
    {
        // Read-only cells and a cell already editing are left to the grid.
        if (Ancestor<DataGridCell>(e.OriginalSource as DependencyObject) is not { IsEditing: false } cell
            || cell.Column.IsReadOnly || cell.DataContext is not PartRow row) return;
        PartsGrid.SelectedItem = row;
        PartsGrid.CurrentCell = new DataGridCellInfo(row, cell.Column);
        cell.Focus();
        PartsGrid.BeginEdit(e);
        e.Handled = true;
    }

    /// <summary>A kind's list opens at once and a choice in it ends the edit; a type's
    /// search ends it when a match is chosen, unless the edit was given up.</summary>
    void OnPartEditing(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (Find<ComboBox>(e.EditingElement) is not { } box) return;
        box.Focus();
        if (box is SearchComboBox search)
        {
            _partEditGivenUp = false;
            // The type is committed when the search closes with a match, unless the edit was given
            // up with Escape.
            search.DropDownClosed += delegate
            {
                if (!_partEditGivenUp && search.SelectedItem is not null)
                    PartsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            };
            return;
        }
        // The kind's list opens at once and commits on the first choice.
        box.IsDropDownOpen = true;
        box.SelectionChanged += delegate { PartsGrid.CommitEdit(DataGridEditingUnit.Row, true); };
    }

    void OnPartEdited(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction is not DataGridEditAction.Commit
            || e.Row.Item is not PartRow row) return;
        ComboBox? box = Find<ComboBox>(e.EditingElement);
        if (box is SearchComboBox search)
        {
            // After the edit has ended, so the project is not changed under the grid.
            string type = search.Text;
            // Later, on the window's thread, once the grid has finished ending the edit.
            Dispatcher.BeginInvoke(() => SetPartType(row.Part, type));
            return;
        }
        if (box?.SelectedItem is string word
            && Array.IndexOf(Parts.KindNames, word) is var at and >= 0)
        {
            Dispatcher.BeginInvoke(() => SetPartKind(row.Part, (PartKind)at));
        }
    }

    /// <summary>A part's kind by hand, from the list; a kind of another prefix gives
    /// it a new name.</summary>
    internal void SetPartKind(int index, PartKind kind)
    {
        // A part no longer there, or a kind unchanged, does nothing.
        if (index >= _bench.Project.Parts.Count
            || _bench.Project.Parts[index].Kind == kind) return;
        var next = _bench.Copy();
        Part part = next.Parts[index];
        string prefix = Parts.Prefix(part.Kind);
        part.Kind = kind;
        // A new prefix gives a new name with the next free number.
        if (Parts.Prefix(kind) != prefix) part.Name = Parts.NextName(next, kind, part);
        _bench.Change(next);
        _chosenPart = part.Name;
        Refresh();
        SetStatus($"{part.Name}: {Parts.KindName(kind)}");
    }

    /// <summary>A part's type by hand, from the list; the C64's edge port is checked
    /// against the part.</summary>
    internal void SetPartType(int index, string type)
    {
        // Trimmed, so the same type with spaces does not count as changed.
        type = type.Trim();
        if (index >= _bench.Project.Parts.Count
            || _bench.Project.Parts[index].Type == type) return;
        var next = _bench.Copy();
        Part part = next.Parts[index];
        part.Type = type;
        _bench.Change(next);
        _chosenPart = part.Name;
        Refresh();
        // A part given the edge port's type is checked against it, and what does not fit is said.
        string done = type == Parts.C64Port && Parts.NotC64(part) is { } problem
            ? $"{part.Name}: {type}. {problem}"
            : type.Length > 0 ? part.Name + ": " + type : part.Name + ": no type";
        SetStatus(done);
    }

    /// <summary>Take the chosen part away.</summary>
    internal void TakePartAway()
    {
        if (_chosenPart is not { } name) return;
        var next = _bench.Copy();
        // Nothing taken away, nothing changed.
        if (next.Parts.RemoveAll(p => p.Name == name) == 0) return;
        _bench.Change(next);
        _chosenPart = null;
        Refresh();
        SetStatus(name + " taken away");
    }

    /// <summary>Read KiCad's symbol names in the background, through a listing kept
    /// in the cache folder.</summary>
    void ReadKiCadNames()
    {
        // Not before the application has started, without its settings.
        if (!App.Started) return;
        // Read here, on the window's thread, for the worker to use.
        string chosen = App.Settings.KiCadSymbols;
        string cache = Path.Combine(AppPaths.CacheDirectory, "kicad-symbols.txt");
        Task.Run(() =>
        {
            var libraries = KiCadLibraries(chosen);
            // With no libraries, no names.
            return libraries.Count > 0 ? KiCadNames.Load(libraries, cache) : [];
        }).ContinueWith(read =>
        {
            // A failure is only logged; the types stay as they were.
            if (read.Exception is { } broke) Log.Warning(broke, "KiCad's symbol names not read");
            else UseKiCadNames(read.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>KiCad's symbol libraries, in the folder chosen in the settings or
    /// where KiCad is installed.</summary>
    static List<SymbolLibrary> KiCadLibraries(string? chosen = null) =>
        KiCadLibrary.Libraries(KiCadLibrary.Symbols(chosen ?? App.Settings.KiCadSymbols));

    /// <summary>Take KiCad's symbol names as the types a part may be given, the
    /// C64's edge port first for edge connectors.</summary>
    internal void UseKiCadNames(IReadOnlyList<string> names)
    {
        _kicadNames = names;
        // The edge port first, KiCad's names after.
        _edgeTypes = [Parts.C64Port, .. names];
        ShowParts();
    }

    /// <summary>The window's keys, whatever has the focus.</summary>
    void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations come as Key.System, the real key in SystemKey.
        if (Press(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers))
            e.Handled = true;
        // Shift and Ctrl change the line the pen would draw.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift)
            ShowPenLine();
    }
    void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift)
            ShowPenLine();
    }
    internal bool Press(Key key, ModifierKeys keys)
    {
        bool ctrl = keys.HasFlag(ModifierKeys.Control), shift = keys.HasFlag(ModifierKeys.Shift),
            alt = keys.HasFlag(ModifierKeys.Alt);
        // Escape in a part's or a net's editor gives the edit up, before the grid takes the key.
        if (key is Key.Escape && keys is ModifierKeys.None
            && (PartsGrid.IsKeyboardFocusWithin ? PartsGrid : NetsGrid.IsKeyboardFocusWithin ? NetsGrid : null) is { } grid
            && Keyboard.FocusedElement is System.Windows.Controls.TextBox or ComboBox)
        {
            _partEditGivenUp = true;
            grid.CancelEdit(DataGridEditingUnit.Row);
            grid.Focus();
            return true;
        }
        switch (key)
        {
            case Key.N when ctrl && !shift && !alt:
                NewProject();
                return true;
            case Key.O when ctrl && !shift && !alt:
                OpenProject();
                return true;
            case Key.S when ctrl && !shift && !alt:
                SaveProject();
                return true;
            case Key.E when ctrl && !shift && !alt:
                Export(false);
                return true;
            case Key.E when ctrl && shift && !alt:
                Export(true);
                return true;
            // Escape ends the first gesture in hand, then clears the choices, then ends lining up
            // by hand.
            case Key.Escape when keys == ModifierKeys.None && _stroke is not null:
                GiveUpStroke();
                return true;
            case Key.Escape when keys == ModifierKeys.None && _partStart is not null:
                GiveUpDrag();
                return true;
            case Key.Escape when keys == ModifierKeys.None && !Aligning
                && (_lit is not null || _chosenPart is not null):
                ChoosePart(null);
                LightNet(null);
                return true;
            case Key.Escape when keys == ModifierKeys.None:
                GiveUp();
                return true;
            // Only Ctrl, no other modifier.
            case Key.D0 or Key.NumPad0 when keys == ModifierKeys.Control:
                ZoomToFit();
                return true;
            case Key.D1 or Key.NumPad1 when keys == ModifierKeys.Control:
                ZoomToActual();
                return true;
        }
        // No undo, side, zoom or tool keys while typing in a box: those keys are the box's.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return false;
        switch (key)
        {
            case Key.Z when ctrl && !shift && !alt:
                Undo();
                return true;
            case Key.Z when ctrl && shift && !alt:
                Redo();
                return true;
            case Key.Y when ctrl && !shift && !alt:
                Redo();
                return true;
            case Key.PageUp when keys == ModifierKeys.None:
                ShowSide(Side.Top);
                return true;
            case Key.PageDown when keys == ModifierKeys.None:
                ShowSide(Side.Bottom);
                return true;
            // Shift allowed, since + is typed with Shift on many keyboards.
            case Key.Add or Key.OemPlus when !ctrl && !alt:
                foreach (PictureView view in ZoomedViews()) view.ZoomIn();
                return true;
            case Key.Subtract or Key.OemMinus when !ctrl && !alt:
                foreach (PictureView view in ZoomedViews()) view.ZoomOut();
                return true;
            // Space belongs to the pan alone: held, it pans the view, and no focused button takes
            // it. Alt+Space stays the window's menu.
            case Key.Space when !alt:
                return true;
            case Key.V when keys == ModifierKeys.None:
                ChooseTool(BoardTool.Pointer);
                return true;
            case Key.H when keys == ModifierKeys.Shift:
                ChooseTool(BoardTool.Hole);
                return true;
            case Key.V when keys == ModifierKeys.Shift:
                ChooseTool(BoardTool.Via);
                return true;
            case Key.B when keys == ModifierKeys.None:
                ChooseTool(BoardTool.Brush);
                return true;
            case Key.E when keys == ModifierKeys.None:
                ChooseTool(BoardTool.Eraser);
                return true;
            case Key.O when keys == ModifierKeys.None:
                ChooseTool(BoardTool.Sample);
                return true;
            case Key.P when keys == ModifierKeys.None:
                ChooseTool(BoardTool.Part);
                return true;
            case Key.Delete when keys == ModifierKeys.None && _chosenPart is not null:
                TakePartAway();
                return true;
        }
        return false;
    }

    /// <summary>Open the settings.</summary>
    void OnMenuSettings(object? sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow { Owner = this };
        if (window.ShowDialog() != true) return;
        // What was saved shows at once: KiCad's names are read again, and the window is shown
        // again in the settings' units.
        ReadKiCadNames();
        ShowPenSize();
        Refresh();
        SetStatus("Settings saved");
    }

    void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The title bar in the colour scheme's colours before the window is shown.
        ArchiveTools.Shared.Infrastructure.ColorSchemes.TitleBar(this);
        if (!App.Started) return;
        WindowPlacement.Restore(this);
    }
    void OnClosing(object? sender, CancelEventArgs e)
    {
        // A project not saved is asked about; a Cancel keeps the window open.
        if (!SavedOrLeft()) { e.Cancel = true; return; }
        // Without a start, no placement or settings are saved.
        if (!App.Started) return;
        WindowPlacement.Save(this);
        App.SaveSettings();
    }

    /// <summary>A side's scan, made straight, in a view; the straightening returned.</summary>
    Affine ShowStraightened(PictureView view, Side side)
    {
        if (_bench[side] is not { } scan || _bench.Pixels(side) is not { } pixels)
        {
            view.Show(null);
            return Affine.Identity;
        }
        var (toPicture, width, height) = Warp.Straightening(scan.Width, scan.Height, scan.Turn);
        view.Show(Warp.Draw(pixels, toPicture, width, height));
        return toPicture;
    }

    /// <summary>The holes clicked on one side, each ringed and numbered; those off
    /// from the fit in the error colour.</summary>
    void DrawHandMarks(PictureView view, SortedDictionary<int, Point> points,
        Affine straighten, Side side, HashSet<int> off)
    {
        view.Marks.Children.Clear();
        if (_bench[side] is not { } scan || view.Source is null) return;
        double zoom = Math.Max(view.Zoom, 1e-6);
        // 1.2 mm on the scan, and at least 7 screen pixels at the current zoom.
        double radius = HandRing(scan, view);
        foreach (var (number, at) in points)
        {
            Brush hand = (Brush)FindResource(off.Contains(number) ? "ErrorBrush" : "AccentBrush");
            Point onPicture = straighten.Apply(at);
            Ellipse spot = new() { Width = radius * 2, Height = radius * 2,
                Stroke = hand, StrokeThickness = 2.5 / zoom };
            Canvas.SetLeft(spot, onPicture.X - radius);
            Canvas.SetTop(spot, onPicture.Y - radius);
            view.Marks.Children.Add(spot);
            // The number at a steady size on screen, whatever the zoom.
            Border label = new() { Background = (Brush)FindResource("SurfaceBrush"),
                BorderBrush = hand, BorderThickness = new(1), CornerRadius = new(3),
                Padding = new(4, 0, 4, 1),
                RenderTransform = new ScaleTransform(1 / zoom, 1 / zoom),
                Child = new TextBlock { Text = number.ToString(CultureInfo.InvariantCulture),
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("TextPrimaryBrush") } };
            Canvas.SetLeft(label, onPicture.X + radius * .75);
            // 20 screen pixels above the ring, so the number clears it.
            Canvas.SetTop(label, onPicture.Y - radius * .75 - 20.0 / zoom);
            view.Marks.Children.Add(label);
        }
    }

    /// <summary>The radius of the ring round a hand mark, in scan pixels: half of
    /// <see cref="HandRingMm"/> on the scan, 1.2 mm or 28 pixels at 600 dpi, and at least 7
    /// screen pixels whatever the zoom.</summary>
    static double HandRing(ScanSide scan, PictureView view) =>
        Math.Max(HandRingMm / 2 * scan.Dpi / 25.4, 7 / Math.Max(view.Zoom, 1e-6));

    /// <summary>The element or its nearest ancestor of that type, up the visual tree, or the logical one where an element is not visual.</summary>
    static T? Ancestor<T>(DependencyObject? from) where T : DependencyObject
    {
        for (; from is not null; from = from is Visual ? VisualTreeHelper.GetParent(from) : LogicalTreeHelper.GetParent(from))
            if (from is T found) return found;
        return null;
    }

    /// <summary>The root or its first descendant of that type, down the visual tree.</summary>
    static T? Find<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is T found) return found;
        if (root is not Visual) return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (Find<T>(VisualTreeHelper.GetChild(root, i)) is { } inside) return inside;
        return null;
    }

    internal enum BoardTool
    {
        Pointer,
        Hole,
        Via,
        Part,
        Brush,
        Eraser,
        Sample,
    }
}
