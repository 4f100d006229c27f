using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

internal static class RenderHelpers
{
    private static readonly FontFamily UiFont = new("Segoe UI");

    /// <summary>Freezes <paramref name="freezable"/> and returns it.</summary>
    public static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    // Frozen once, rather than re-created (and thus re-frozen) on every paint.
    private static readonly Brush ShadowFar  = Freeze(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)));
    private static readonly Brush ShadowNear = Freeze(new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)));

    /// <summary>A frozen solid brush, or <c>null</c> for a fully transparent colour.</summary>
    public static Brush? BrushOrNull(Color color) =>
        color.A == 0 ? null : Freeze(new SolidColorBrush(color));

    /// <summary>
    /// A frozen pen for a stroke, or <c>null</c> when the stroke would draw nothing
    /// (zero width or a fully transparent colour) so callers can just skip it.
    /// </summary>
    public static Pen? CreatePen(Color color, double thickness, LineDash dash,
        PenLineCap cap = PenLineCap.Round)
    {
        // Returning null here lets callers pass the result straight to drawing, where a null pen
        // draws no outline.
        if (thickness <= 0 || color.A == 0) return null;

        var pen = new Pen(new SolidColorBrush(color), thickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = cap,
            EndLineCap = cap,
        };

        switch (dash)
        {
            case LineDash.Dash:
                // Dash lengths are in multiples of the pen width, so the pattern scales with
                // thickness.
                pen.DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0);
                pen.DashCap = PenLineCap.Flat;
                break;
            case LineDash.Dot:
                // Zero-length dashes with round caps draw as dots one pen width across.
                pen.DashStyle = new DashStyle(new[] { 0.0, 2.0 }, 0);
                pen.DashCap = PenLineCap.Round;
                break;
        }

        return Freeze(pen);
    }

    /// <summary>
    /// Draws a shape, optionally over a plain drop shadow: two semi-transparent black
    /// copies of it, offset down and to the right.
    /// </summary>
    public static void DrawWithShadow(DrawingContext dc, Geometry geometry, Brush? fill, Pen? pen, bool shadow)
    {
        if (shadow)
        {
            // The offset scales with the stroke, at least 2; the far layer sits 1.6 times further
            // out, e.g. thickness 10 gives 6 and 9.6.
            double offset = Math.Max(2, (pen?.Thickness ?? 2) * 0.6);
            // Far layer first, so the denser near layer paints on top of it.
            DrawShadowLayer(dc, geometry, filledShadow: fill != null, pen, ShadowFar,  offset * 1.6);
            DrawShadowLayer(dc, geometry, filledShadow: fill != null, pen, ShadowNear, offset);
        }
        dc.DrawGeometry(fill, pen, geometry);
    }

    private static void DrawShadowLayer(DrawingContext dc, Geometry geometry,
        bool filledShadow, Pen? pen, Brush brush, double offset)
    {
        Pen? shadowPen = null;
        if (pen != null)
        {
            // The shadow copies the pen's width, caps and dashes so its outline matches the
            // shape's.
            shadowPen = new Pen(brush, pen.Thickness)
            {
                LineJoin = pen.LineJoin,
                StartLineCap = pen.StartLineCap,
                EndLineCap = pen.EndLineCap,
                DashStyle = pen.DashStyle,
                DashCap = pen.DashCap,
            };
            shadowPen.Freeze();
        }

        dc.PushTransform(new TranslateTransform(offset, offset));
        // A shape with no fill casts only an outline shadow, not a filled blob.
        dc.DrawGeometry(filledShadow ? brush : null, shadowPen, geometry);
        dc.Pop();
    }

    public static FormattedText FormatText(string text, double fontSize, Color color, bool bold) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(UiFont, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            fontSize, Freeze(new SolidColorBrush(color)), 1.0);

    // --- shared geometry helpers ------------------------------------------

    public static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        double lenSq = ab.LengthSquared;
        // A zero-length segment is treated as a point, avoiding a division by zero.
        if (lenSq < 1e-9) return (p - a).Length;
        // Projection of p onto the segment, clamped so the nearest point never lies beyond a or b.
        double t = Math.Clamp(Vector.Multiply(p - a, ab) / lenSq, 0, 1);
        return (p - (a + t * ab)).Length;
    }

    /// <summary>
    /// Snap <paramref name="target"/> to the nearest <paramref name="stepDegrees"/>
    /// direction from <paramref name="origin"/>, keeping the original distance —
    /// turns a freehand drag into a perfectly horizontal/vertical/diagonal line.
    /// </summary>
    public static Point SnapAngle(Point origin, Point target, double stepDegrees = 45)
    {
        var delta = target - origin;
        double dist = delta.Length;
        // With no direction to snap, the target is returned unchanged.
        if (dist < 1e-6) return target;

        double angle = Math.Atan2(delta.Y, delta.X);
        double step = stepDegrees * Math.PI / 180;
        angle = Math.Round(angle / step) * step;
        return origin + new Vector(Math.Cos(angle) * dist, Math.Sin(angle) * dist);
    }
}
