using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;
using Caldevel.Interop;
using Caldevel.Resources;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace Caldevel.Capture;

/// <summary>
/// Covers one screen with its frozen image and lets the user drag an area, or click a window, on it.
/// Areas are kept in the image's pixels, which are the screen's physical pixels, so the window
/// works the same on screens of any DPI.
/// </summary>
public partial class RegionCaptureWindow : Window
{
    const int MagnifiedPixels = 15;
    // A press that moves less than this many pixels is a click, not a drag.
    const double DragThreshold = 3;

    readonly Screen _screen;
    readonly BitmapSource _image;
    readonly List<Rectangle>? _windows;
    readonly bool _showMagnifier;
    readonly ImageBrush _zoomBrush;
    Point? _dragStart;
    bool _dragged;
    Int32Rect? _highlight;
    bool _done;

    /// <summary>The cropped image, or null when the selection was cancelled.</summary>
    public event Action<BitmapSource?>? Finished;

    /// <summary>The chosen area in physical screen pixels, once an area has been chosen.</summary>
    public Rectangle? SelectedArea { get; private set; }

    /// <param name="windows">Window bounds in screen pixels, topmost first; with them a click takes a window.</param>
    public RegionCaptureWindow(Screen screen, BitmapSource image, List<Rectangle>? windows, bool showMagnifier)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        _screen = screen;
        _image = image;
        _windows = windows;
        _showMagnifier = showMagnifier;
        Frozen.Source = image;
        _zoomBrush = new ImageBrush(image) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        Zoom.Fill = _zoomBrush;
        HintText.Text = windows is null ? Strings.Capture_Hint : Strings.Capture_WindowHint;

        // The first move onto a screen of another DPI makes WPF rescale the window for that DPI,
        // so the bounds are set again once the window is on its screen.
        SourceInitialized += (_, _) => { PlaceOnScreen(); PlaceOnScreen(); };
        Loaded += (_, _) => PlaceOnScreen();
        Root.SizeChanged += (_, _) => Highlight(_highlight);
    }

    public bool ContainsCursor(System.Drawing.Point screenPoint) => _screen.Bounds.Contains(screenPoint);

    public void Cancel()
    {
        if (_done) return;
        _done = true;
        Finished?.Invoke(null);
    }

    public void SelectWholeScreen() => Finish(new Int32Rect(0, 0, _image.PixelWidth, _image.PixelHeight));

    void Finish(Int32Rect area)
    {
        if (_done) return;
        _done = true;
        var bounds = _screen.Bounds;
        SelectedArea = new Rectangle(bounds.X + area.X, bounds.Y + area.Y, area.Width, area.Height);
        var image = new CroppedBitmap(_image, area);
        image.Freeze();
        Finished?.Invoke(image);
    }

    /// <summary>Covers the screen's bounds in physical pixels.</summary>
    void PlaceOnScreen()
    {
        var bounds = _screen.Bounds;
        NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero,
            bounds.X, bounds.Y, bounds.Width, bounds.Height, NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Cancel();
        else if (e.Key == Key.Enter)
            SelectWholeScreen();
        else
        {
            base.OnKeyDown(e);
            return;
        }
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _dragStart = PixelAt(e);
        _dragged = false;
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var pixel = PixelAt(e);
        if (_dragStart is { } start)
        {
            if (!_dragged && (Math.Abs(pixel.X - start.X) >= DragThreshold || Math.Abs(pixel.Y - start.Y) >= DragThreshold))
            {
                _dragged = true;
                Hint.Visibility = Visibility.Collapsed;
            }
            if (_dragged)
                Highlight(Between(start, pixel));
        }
        else if (_windows is not null)
            Highlight(WindowAt(pixel));
        MoveMagnifier(e.GetPosition(Root), pixel);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragStart is null) return;
        _dragStart = null;
        ReleaseMouseCapture();
        // A click takes the window under the cursor; in plain region mode it selects nothing.
        var area = _dragged ? _highlight : _windows is not null ? WindowAt(PixelAt(e)) : null;
        if (area is { Width: > 0, Height: > 0 } chosen)
            Finish(chosen);
        else
            Highlight(null);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        Magnifier.Visibility = Visibility.Collapsed;
        // The window outline follows the cursor to the screen it is on now.
        if (_dragStart is null && _windows is not null)
            Highlight(null);
    }

    /// <summary>The image pixel under the mouse, kept inside the image.</summary>
    Point PixelAt(MouseEventArgs e)
    {
        var position = e.GetPosition(Root);
        return new Point(
            Math.Clamp(position.X * _image.PixelWidth / Root.ActualWidth, 0, _image.PixelWidth),
            Math.Clamp(position.Y * _image.PixelHeight / Root.ActualHeight, 0, _image.PixelHeight));
    }

    static Int32Rect Between(Point a, Point b)
    {
        int left = (int)Math.Round(Math.Min(a.X, b.X)), top = (int)Math.Round(Math.Min(a.Y, b.Y));
        int right = (int)Math.Round(Math.Max(a.X, b.X)), bottom = (int)Math.Round(Math.Max(a.Y, b.Y));
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>The part on this screen of the topmost window under the pixel, in image pixels.</summary>
    Int32Rect? WindowAt(Point pixel)
    {
        var bounds = _screen.Bounds;
        var point = new System.Drawing.Point(bounds.X + (int)pixel.X, bounds.Y + (int)pixel.Y);
        foreach (var window in _windows!)
        {
            if (!window.Contains(point)) continue;
            var visible = Rectangle.Intersect(window, bounds);
            return new Int32Rect(visible.X - bounds.X, visible.Y - bounds.Y, visible.Width, visible.Height);
        }
        return null;
    }

    /// <summary>Darkens all but the area and outlines it with its size; null darkens the whole screen.</summary>
    void Highlight(Int32Rect? area)
    {
        _highlight = area;
        var full = new RectangleGeometry(new Rect(0, 0, Root.ActualWidth, Root.ActualHeight));
        if (area is not { } pixels)
        {
            Shade.Data = full;
            Frame.Visibility = SizeLabel.Visibility = Visibility.Collapsed;
            return;
        }

        double scaleX = Root.ActualWidth / _image.PixelWidth, scaleY = Root.ActualHeight / _image.PixelHeight;
        var rect = new Rect(pixels.X * scaleX, pixels.Y * scaleY, pixels.Width * scaleX, pixels.Height * scaleY);
        Shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(rect));

        // The frame lies just outside the area so it hides none of it.
        var stroke = Frame.StrokeThickness;
        Canvas.SetLeft(Frame, rect.X - stroke);
        Canvas.SetTop(Frame, rect.Y - stroke);
        Frame.Width = rect.Width + 2 * stroke;
        Frame.Height = rect.Height + 2 * stroke;
        Frame.Visibility = Visibility.Visible;

        SizeText.Text = $"{pixels.Width} × {pixels.Height}";
        // Above the area when there is room, otherwise inside its top-left corner.
        const double labelRoom = 30;
        Canvas.SetLeft(SizeLabel, rect.Y >= labelRoom ? rect.X : rect.X + 4);
        Canvas.SetTop(SizeLabel, rect.Y >= labelRoom ? rect.Y - labelRoom + 2 : rect.Y + 4);
        SizeLabel.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the pixels around the cursor enlarged, beside the cursor and inside the screen.</summary>
    void MoveMagnifier(Point position, Point pixel)
    {
        if (!_showMagnifier) return;
        // The brush measures the image in its own units, which differ from pixels unless it is 96 DPI.
        var unit = _image.Width / _image.PixelWidth;
        const int half = MagnifiedPixels / 2;
        _zoomBrush.Viewbox = new Rect((Math.Floor(pixel.X) - half) * unit, (Math.Floor(pixel.Y) - half) * unit,
            MagnifiedPixels * unit, MagnifiedPixels * unit);

        const double offset = 24;
        var x = position.X + offset;
        if (x + Magnifier.Width > Root.ActualWidth) x = position.X - offset - Magnifier.Width;
        var y = position.Y + offset;
        if (y + Magnifier.Height > Root.ActualHeight) y = position.Y - offset - Magnifier.Height;
        Canvas.SetLeft(Magnifier, x);
        Canvas.SetTop(Magnifier, y);
        Magnifier.Visibility = Visibility.Visible;
    }
}
