using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Caldevel.Editor;

/// <summary>
/// One edge of the picture, marked with numbers so a shape can be put somewhere by
/// reading coordinates off it rather than by squinting at where the canvas scrolled
/// to.
/// </summary>
/// <remarks>
/// Hand-drawn: the ticks are all the same shape and colour, so they are drawn
/// directly rather than built from layout children.
/// </remarks>
public sealed class RulerControl : FrameworkElement
{
    public Orientation Orientation { get; set; }

    public Brush? Background
    {
        get => (Brush?)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }
    public Brush? BorderBrush
    {
        get => (Brush?)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }
    public Brush? ImageBackground
    {
        get => (Brush?)GetValue(ImageBackgroundProperty);
        set => SetValue(ImageBackgroundProperty, value);
    }

    /// <summary>
    /// Where the picture starts along this axis on screen, how many screen pixels an
    /// image pixel is, and how many image pixels long it is.
    /// </summary>
    /// <remarks>
    /// Three numbers rather than a transform because the labels must change while
    /// scaling is continuous.
    /// </remarks>
    double _origin, _length;
    double _scale = 1;
    double? _marker;
    IReadOnlyList<double> _guides = Array.Empty<double>();

    public void SetView(double origin, double scale, double length)
    {
        // Repeated calls with nearly the same view skip the redraw.
        if (Math.Abs(origin - _origin) < 0.01 && Math.Abs(scale - _scale) < 1e-6 && Math.Abs(length - _length) < 0.01) return;
        (_origin, _scale, _length) = (origin, scale, length);
        InvalidateVisual();
    }

    /// <summary>Shows where the pointer is, <c>null</c> when it has left the canvas.</summary>
    public void SetMarker(double? value)
    {
        if (_marker == value) return;
        _marker = value;
        InvalidateVisual();
    }

    public void SetGuides(IReadOnlyList<double> guides)
    {
        // The list is held, not copied, so later changes to it show on the next render.
        _guides = guides;
        InvalidateVisual();
    }

    public double ToImage(double position) => (position - _origin) / _scale;

    bool Horizontal => Orientation == Orientation.Horizontal;

    /// <summary>
    /// Numbering intervals in image pixels, finest first.  The first that puts labels at
    /// least 50 screen pixels apart is used; the last entry is the interval used when the
    /// picture has outgrown anything here.
    /// </summary>
    static readonly double[] Steps = [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000];

    // Analysed once rather than per label.
    static readonly Typeface LabelFace = new("Segoe UI");

    protected override void OnRender(DrawingContext dc)
    {
        var along = Horizontal ? ActualWidth : ActualHeight;
        var across = Horizontal ? ActualHeight : ActualWidth;
        // A zero or negative scale would make ToImage divide by zero and the tick loop run
        // forever.
        if (along <= 0 || across <= 0 || _scale <= 0) return;

        dc.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        if (ImageBackground is { } strip && _length > 0)
        {
            // The image's own extent, measured on the screen, so the picture's ends can
            // be read off the ruler.
            var lo = Math.Max(0, _origin);
            // The strip is clipped to the control at both ends; an image lying wholly off one side
            // draws nothing.
            var hi = Math.Min(along, _origin + _length * _scale);
            if (hi > lo) dc.DrawRectangle(strip, null, Span(lo, hi - lo, 0, across));
        }

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;   // whole-pixel lines have to be whole pixels
        var pen = new Pen(Foreground, 1 / pixelsPerDip);
        pen.Freeze();

        // Labels at least 50 screen pixels apart.
        var step = Steps[^1];
        foreach (var s in Steps)
            if (s * _scale >= 50) { step = s; break; }
        var minor = step;
        // Only divisions that split the step evenly, and minor ticks at least 5 screen
        // pixels apart.
        foreach (var divisions in new[] { 10, 5, 2 })
            if (step % divisions == 0 && step / divisions * _scale >= 5) { minor = step / divisions; break; }

        // Starts at the last minor tick at or before the left edge, so the first tick is never
        // missed.
        var first = Math.Floor(ToImage(0) / minor) * minor;
        var last = ToImage(along);
        for (var v = first; v <= last; v += minor)
        {
            // Snapped to the centre of a device pixel so a one-pixel line stays one
            // pixel wide.
            var pos = Snap(_origin + v * _scale, pixelsPerDip);
            // Modulo with a tolerance, because repeatedly adding a fractional step builds up
            // rounding error.
            var major = Math.Abs(v % step) < 1e-6;
            var mid = !major && Math.Abs(v % (step / 2)) < 1e-6;
            var tick = major ? across : mid ? across * 0.45 : across * 0.25;
            dc.DrawLine(pen, Point(pos, across - tick), Point(pos, across));
            if (major)
                DrawLabel(dc, v.ToString(CultureInfo.CurrentCulture), pos, pixelsPerDip);
        }

        // Where the guides are, so the value a snap has put a shape on can be read off.
        // Drawn over the tick marks.
        var guidePen = new Pen(new SolidColorBrush(AnnotationSurface.GuideColor), 1 / pixelsPerDip);
        guidePen.Freeze();
        foreach (var guide in _guides)
        {
            var pos = Snap(_origin + guide * _scale, pixelsPerDip);
            dc.DrawLine(guidePen, Point(pos, 0), Point(pos, across));
        }
        if (_marker is { } marker)
        {
            var accent = new Pen((Brush)FindResource("AccentBrush"), 1 / pixelsPerDip);
            accent.Freeze();
            var pos = Snap(_origin + marker * _scale, pixelsPerDip);
            dc.DrawLine(accent, Point(pos, 0), Point(pos, across));
        }

        var side = new Pen(BorderBrush, 1 / pixelsPerDip);
        side.Freeze();
        // Half a device pixel in from the edge, so the border line lies fully inside the control.
        var edge = across - 0.5 / pixelsPerDip;   // centre of the last device pixel
        dc.DrawLine(side, Point(0, edge), Point(along, edge));
    }

    void DrawLabel(DrawingContext dc, string text, double pos, double pixelsPerDip)
    {
        var label = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            LabelFace, 9, Foreground, pixelsPerDip);
        if (Horizontal)
        {
            dc.DrawText(label, new Point(pos + 3, 1));
            return;
        }
        // The side ruler's labels run along it, turned a quarter turn.
        dc.PushTransform(new RotateTransform(-90, 1, pos - 3));
        dc.DrawText(label, new Point(1, pos - 3));
        dc.Pop();
    }

    /// <summary>
    /// Rounding in device pixels and then adding half keeps a one-device-pixel line from blurring
    /// over two pixels at any DPI.
    /// </summary>
    static double Snap(double value, double pixelsPerDip) => (Math.Round(value * pixelsPerDip) + 0.5) / pixelsPerDip;

    Point Point(double along, double across) => Horizontal ? new Point(along, across) : new Point(across, along);
    Rect Span(double along, double alongLength, double across, double acrossLength) =>
        Horizontal ? new Rect(along, across, alongLength, acrossLength) : new Rect(across, along, acrossLength, alongLength);

    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(RulerControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(RulerControl),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BorderBrushProperty =
        DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(RulerControl),
            new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ImageBackgroundProperty =
        DependencyProperty.Register(nameof(ImageBackground), typeof(Brush), typeof(RulerControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
}
