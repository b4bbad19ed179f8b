// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// a picture that zooms and scrolls, with a second picture over it and marks drawn on it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// A picture in a scrolled, zoomed view. <see cref="Marks"/> lies on the picture in its own
/// pixels, so what is drawn there moves and zooms with it. Space and a drag pan it.
/// </summary>
public class PictureView : ContentControl
{
    private const double Step = 1.25;
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    private readonly Grid _layers = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Image _picture = new() { Stretch = Stretch.Fill };
    private readonly Image _over = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    private readonly ScaleTransform _scale = new(1, 1);
    private bool _fitPending;
    private Point? _panFrom;

    /// <summary>Drawn over the picture, in picture pixels.</summary>
    public Canvas Marks { get; } = new() { IsHitTestVisible = true, ClipToBounds = false };

    /// <summary>The zoom or the scrolled place changed.</summary>
    public event EventHandler? ViewChanged;

    public PictureView()
    {
        _layers.Children.Add(_picture);
        _layers.Children.Add(_over);
        _layers.Children.Add(Marks);
        _layers.LayoutTransform = _scale;
        _layers.Background = Brushes.Transparent;
        _scroll.Content = _layers;
        _scroll.ScrollChanged += delegate { ViewChanged?.Invoke(this, EventArgs.Empty); };
        Content = _scroll;
        SizeChanged += delegate { if (_fitPending) ZoomToFit(); };
    }

    /// <summary>The picture shown, if any.</summary>
    public BitmapSource? Source { get; private set; }

    /// <summary>A picture of the same size over the shown one, or none.</summary>
    public BitmapSource? Over
    {
        get => _over.Source as BitmapSource;
        set => _over.Source = value;
    }

    public double OverOpacity
    {
        get => _over.Opacity;
        set => _over.Opacity = value;
    }

    /// <summary>Screen units per picture pixel.</summary>
    public double Zoom
    {
        get => _scale.ScaleX;
        set
        {
            double zoom = Math.Clamp(value, 0.01, 64);
            if (zoom == _scale.ScaleX) return;
            // The middle of the view stays where it was.
            Point middle = new((_scroll.HorizontalOffset + _scroll.ViewportWidth / 2) / _scale.ScaleX,
                (_scroll.VerticalOffset + _scroll.ViewportHeight / 2) / _scale.ScaleX);
            _scale.ScaleX = _scale.ScaleY = zoom;
            _scroll.UpdateLayout();
            _scroll.ScrollToHorizontalOffset(middle.X * zoom - _scroll.ViewportWidth / 2);
            _scroll.ScrollToVerticalOffset(middle.Y * zoom - _scroll.ViewportHeight / 2);
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Shows a picture; one of another size than the last is fitted to the view.</summary>
    public void Show(BitmapSource? picture)
    {
        bool resized = picture is null || Source is null
            || picture.PixelWidth != Source.PixelWidth || picture.PixelHeight != Source.PixelHeight;
        Source = picture;
        _picture.Source = picture;
        _layers.Width = Marks.Width = picture?.PixelWidth ?? 0;
        _layers.Height = Marks.Height = picture?.PixelHeight ?? 0;
        if (resized && picture is not null) ZoomToFit();
    }

    public void ZoomToFit()
    {
        _fitPending = Source is null || _scroll.ActualWidth <= 0 || _scroll.ActualHeight <= 0;
        if (_fitPending) return;
        Zoom = Math.Min(_scroll.ActualWidth / Source!.PixelWidth, _scroll.ActualHeight / Source.PixelHeight);
    }

    public void ZoomToActual() => Zoom = 1;

    public void ZoomIn() => Zoom *= Step;

    public void ZoomOut() => Zoom /= Step;

    /// <summary>Where the mouse is on the picture, in its pixels.</summary>
    public Point PictureAt(MouseEventArgs e) => e.GetPosition(_layers);

    /// <summary>Whether the mouse is on one of the scroll bars rather than the picture.</summary>
    public bool OnScrollBar(MouseEventArgs e)
    {
        for (DependencyObject? at = e.OriginalSource as DependencyObject; at is not null && at != this;
             at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at is ScrollBar) return true;
        return false;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        if (!Keyboard.IsKeyDown(Key.Space) || OnScrollBar(e)) return;
        _panFrom = e.GetPosition(this);
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (_panFrom is not { } from) return;
        Point now = e.GetPosition(this);
        _scroll.ScrollToHorizontalOffset(_scroll.HorizontalOffset - (now.X - from.X));
        _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - (now.Y - from.Y));
        _panFrom = now;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (_panFrom is null) return;
        _panFrom = null;
        ReleaseMouseCapture();
        e.Handled = true;
    }
}
