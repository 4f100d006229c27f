/*
 * Supplies shared WPF geometries and pens for drawing mouse-cursor annotations. PartsFor maps a
 * CursorKind to a cached Parts record, and any kind other than Hand or Click falls back to the
 * plain arrow. For merges a kind's body and rays into one geometry for callers that want a single
 * shape. All shapes are built once in static initializers, so every caller receives the same
 * instances.
 */
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

internal static class CursorGeometries
{
    /// <summary>
    /// Details and Rays are null when a kind lacks them: the arrow has neither, the hand has only
    /// crease lines, and the click has only rays.
    /// </summary>
    public sealed record Parts(Geometry Body, Geometry? Details, Geometry? Rays);
    public static readonly Pen OutlinePen = RenderHelpers.Freeze(
        new Pen(Brushes.Black, 1.2) { LineJoin = PenLineJoin.Round });
    public static readonly Pen DetailPen = RenderHelpers.Freeze(
        new Pen(Brushes.Black, 0.9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    public static readonly Pen RayPen = RenderHelpers.Freeze(
        new Pen(new SolidColorBrush(Palette.Red), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

    /// <summary>
    /// The arrow's tip is at (0,0) and the shape extends right and down from it.
    /// </summary>
    private static readonly Geometry ArrowBody = RenderHelpers.Freeze(Geometry.Parse(
        "M0,0 L0,19.5 L4.7,15.2 L7.8,22.2 L11,20.8 L7.9,14 L14,14 Z"));
    private static readonly Parts ArrowParts = new(ArrowBody, null, null);
    private static readonly Parts HandParts = CreateHand();
    /// <summary>
    /// Click reuses the arrow body and adds four short strokes pointing away from the tip: up-left,
    /// up, up-right and left.
    /// </summary>
    private static readonly Parts ClickParts = new(ArrowBody, null, RenderHelpers.Freeze(Geometry.Parse(
        "M-3,-3 L-6.5,-6.5 M0,-4.5 L0,-9 M3,-3 L6.5,-6.5 M-4.5,0 L-9,0")));

    public static Parts PartsFor(CursorKind kind) => kind switch
    {
        CursorKind.Hand => HandParts,
        CursorKind.Click => ClickParts,
        _ => ArrowParts,
    };

    public static Geometry For(CursorKind kind)
    {
        var parts = PartsFor(kind);
        // Kinds without rays return the cached body itself; otherwise a new group is built and
        // frozen on every call.
        if (parts.Rays is null) return parts.Body;
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(parts.Body);
        group.Children.Add(parts.Rays);
        group.Freeze();
        return group;
    }

    private static Parts CreateHand()
    {
        const double thumbRadius = 1.9;
        // Four rounded finger rectangles of staggered heights are unioned pairwise and then joined
        // to a wider palm rectangle.
        Geometry fingers = Union(
            Union(
                Union(
                    Union(
                        new RectangleGeometry(new Rect(5, 0, 4, 13), 2, 2),
                        new RectangleGeometry(new Rect(9, 6.5, 3.6, 8.0), 1.8, 1.8)),
                    new RectangleGeometry(new Rect(12.6, 7.5, 3.4, 8.0), 1.7, 1.7)),
                new RectangleGeometry(new Rect(16, 9, 3.2, 7), 1.6, 1.6)),
            new RectangleGeometry(new Rect(5, 11.0, 14.2, 11.5), 4, 4));
        // The thumb's rectangle is centred on (4.5, 13.4), so the 45° rotation turns it in place.
        var thumb = new RectangleGeometry(new Rect(0.5, 11.5, 8.0, 3.8), thumbRadius, thumbRadius)
        {
            Transform = new RotateTransform(45, 4.5, 13.4)
        };
        // The -7 shift moves the index finger (x 5 to 9) to span x -2 to 2, centring its tip on x
        // = 0 at y = 0, like the arrow's tip.
        var body = Geometry.Combine(fingers, thumb, GeometryCombineMode.Union, new TranslateTransform(-7, 0));
        body.Freeze();
        // The creases are already in shifted space: x = 2, 5.6 and 9 are the seams between the
        // four fingers after the -7 shift.
        Geometry creases = Geometry.Parse("M2,7.5 L2,12 M5.6,8.5 L5.6,12 M9,10 L9,12");
        creases.Freeze();
        return new Parts(body, creases, null);
    }

    private static Geometry Union(Geometry a, Geometry b) =>
        Geometry.Combine(a, b, GeometryCombineMode.Union, null);
}
