/*
 * Draws a preset shape from ShapeGeometries, stretched into the inherited Rect, with rotation and
 * per-axis flips. BuildGeometry makes the single transformed geometry that both Render and HitTest
 * use, so what is drawn and what is hit agree. Handles are shown rotated. MoveHandle un-rotates
 * the pointer, lets RectAnnotation resize in upright space, then shifts the result back under the
 * rotation. Open shapes get no fill and can be hit only on their stroke.
 */
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

public sealed class FigureAnnotation : RectAnnotation
{
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public override ToolKind Kind => ToolKind.Shape;
    public override bool CanRotate => true;
    public override Rect Frame => Rect;
    public override Rect Bounds => RotatedBounds(Rect);
    private bool IsOpen => ShapeGeometries.IsOpen(Style.ShapeKind);

    private Geometry BuildGeometry()
    {
        var source = ShapeGeometries.For(Style.ShapeKind);
        var b = source.Bounds;
        var r = Rect;
        double cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        var m = Matrix.Identity;
        // The source is centred on the origin, scaled to Rect (negatively on a flipped axis),
        // moved to Rect's centre and rotated there. Example: source (0,0,10,10) and Rect
        // (100,100,40,20) send (0,0) to (-5,-5), then (-20,-10), then (100,100).
        m.Translate(-(b.Left + b.Width / 2), -(b.Top + b.Height / 2));
        m.Scale(r.Width / b.Width * (FlipX ? -1 : 1), r.Height / b.Height * (FlipY ? -1 : 1));
        m.Translate(cx, cy);
        m.RotateAt(Angle, cx, cy);
        // The transform is set on a clone so the geometry from ShapeGeometries keeps its own.
        var g = source.Clone();
        g.Transform = new MatrixTransform(m);
        g.Freeze();
        return g;
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var rect = Rect;
        // Drawing is skipped only when both sides are under 1, so a rect 0 wide and 50 tall still
        // draws.
        if (rect.Width < 1 && rect.Height < 1) return;
        var fill = IsOpen ? null : RenderHelpers.BrushOrNull(Style.Fill);
        RenderHelpers.DrawWithShadow(dc, BuildGeometry(), fill,
            RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash, PenLineCap.Round), Style.Shadow);
    }

    public override bool HitTest(Point point, double tolerance)
    {
        var g = BuildGeometry();
        if (!IsOpen && g.FillContains(point)) return true;
        // Widening the pen by twice the tolerance extends the hit band by the tolerance on each
        // side of the stroke.
        var pen = new Pen(Brushes.Black, Style.Thickness + 2 * tolerance);
        return g.StrokeContains(pen, point);
    }

    public override IReadOnlyList<Point> GetHandles() =>
        base.GetHandles().Select(p => RotationMatrix.Transform(p)).ToArray();

    public override void MoveHandle(int index, Point p, bool constrain)
    {
        // DragOrigin's centre is the pivot, and the pointer is rotated back around it so the base
        // class can resize an upright rect.
        var origin = DragOrigin;
        var pivot = new Point(origin.Left + origin.Width / 2, origin.Top + origin.Height / 2);
        var unrotate = Matrix.Identity;
        unrotate.RotateAt(-Angle, pivot.X, pivot.Y);
        base.MoveHandle(index, unrotate.Transform(p), constrain);
        // Resizing moves the rect's centre, so the rect is shifted by how far rotating that new
        // centre about the old pivot moves it. This keeps the drawn shape aligned with the handles
        // on screen.
        var rect = Rect;
        var center = new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        var rotate = Matrix.Identity;
        rotate.RotateAt(Angle, pivot.X, pivot.Y);
        Rect = Rect.Offset(rect, rotate.Transform(center) - center);
    }

    public override bool CanFlip => true;

    public override void Flip(bool horizontal)
    {
        if (horizontal) FlipX = !FlipX;
        else FlipY = !FlipY;
        // This works as in EmojiAnnotation: the flag is toggled and the angle negated so the
        // mirrored shape keeps its orientation.
        Angle = NormalizeAngle(-Angle);
    }
}
