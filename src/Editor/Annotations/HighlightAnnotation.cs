/*
 * A translucent marker stroke along a polyline of points, drawn either freehand or as one straight
 * two-point segment. Bounds are the point extents padded by half the thickness, and IsDegenerate
 * uses them to reject strokes that barely move. Render draws the polyline in the stroke colour at
 * a fixed alpha. HitTest measures the distance to each segment. A straight highlight exposes its
 * two endpoints as handles.
 */
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

public sealed class HighlightAnnotation : Annotation
{
    public List<Point> Points { get; set; } = new();
    public bool Straight { get; set; }
    public override ToolKind Kind => ToolKind.Highlight;
    /// <summary>
    /// The stroke colour's own alpha is replaced by this value, about 43% opacity.
    /// </summary>
    private const byte HighlightAlpha = 110;

    public override Rect Bounds
    {
        get
        {
            if (Points.Count == 0) return Rect.Empty;
            var left = Points.Min(p => p.X);
            var right = Points.Max(p => p.X);
            var top = Points.Min(p => p.Y);
            var bottom = Points.Max(p => p.Y);
            var result = new Rect(new Point(left, top), new Point(right, bottom));
            // Example: points (10,10) and (50,10) with thickness 20 give (0, 0, 60, 20).
            result.Inflate(Style.Thickness / 2, Style.Thickness / 2);
            return result;
        }
    }

    public override bool IsDegenerate
    {
        get
        {
            if (Points.Count < 2) return true;
            var b = Bounds;
            // Subtracting the thickness undoes the padding from Bounds. The example above leaves
            // 40 by 0, which is not degenerate because the width is at least 3.
            return b.Width - Style.Thickness < 3 && b.Height - Style.Thickness < 3;
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        if (Points.Count < 2) return;
        var color = Style.Stroke;
        var pen = RenderHelpers.CreatePen(
            Color.FromArgb(HighlightAlpha, color.R, color.G, color.B),
            Style.Thickness,
            LineDash.Solid,
            Straight ? PenLineCap.Square : PenLineCap.Round);
        if (pen == null) return;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is neither filled nor closed, and every segment is stroked with smooth
            // joins.
            ctx.BeginFigure(Points[0], false, false);
            ctx.PolyLineTo(Points.Skip(1).ToList(), true, true);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    public override bool HitTest(Point point, double tolerance)
    {
        // With fewer than two points the loop does not run, so a lone point is never hit.
        double distance = tolerance + Style.Thickness / 2;
        for (int i = 1; i < Points.Count; i++)
            if (RenderHelpers.DistanceToSegment(point, Points[i - 1], Points[i]) <= distance)
                return true;
        return false;
    }

    public override void Move(Vector delta)
    {
        for (int i = 0; i < Points.Count; i++) Points[i] += delta;
    }

    public override IReadOnlyList<Point> GetHandles() =>
        Straight && Points.Count == 2 ? new[] { Points[0], Points[1] } : Array.Empty<Point>();

    public override void MoveHandle(int index, Point point, bool constrain)
    {
        if (!Straight || Points.Count != 2) return;
        // The moved endpoint takes the other endpoint's Y, so the segment stays horizontal;
        // constrain is ignored.
        Points[index] = new Point(point.X, Points[1 - index].Y);
    }

    /// <summary>
    /// Only freehand highlights can be flipped.
    /// </summary>
    public override bool CanFlip => !Straight;

    public override void Flip(bool horizontal)
    {
        for (int i = 0; i < Points.Count; i++) Points[i] = Mirror(Points[i], horizontal);
    }

    public override Annotation Clone()
    {
        var clone = (HighlightAnnotation)base.Clone();
        // The clone gets a new list, so changing its points leaves this annotation's list
        // untouched.
        clone.Points = new List<Point>(Points);
        return clone;
    }
}
