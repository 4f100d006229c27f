using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// A rectangle or an ellipse. One type for both, rather than two near-identical
/// ones — they only ever differ in the geometry they hand to the renderer.
/// </summary>
public sealed class ShapeAnnotation : RectAnnotation
{
    public ShapeAnnotation(bool isEllipse) => IsEllipse = isEllipse;

    public bool IsEllipse { get; }

    public override ToolKind Kind => IsEllipse ? ToolKind.Ellipse : ToolKind.Rectangle;

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var rect = Rect;
        // Skipped only when both sides are under a pixel; a very thin but long shape still draws.
        if (rect.Width < 1 && rect.Height < 1) return;

        Geometry geometry = IsEllipse
            ? new EllipseGeometry(rect)
            : new RectangleGeometry(rect, Style.CornerRadius, Style.CornerRadius);

        RenderHelpers.DrawWithShadow(dc, geometry,
            RenderHelpers.BrushOrNull(Style.Fill),
            RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash),
            Style.Shadow);
    }

    public override bool HitTest(Point point, double tolerance)
    {
        // Rectangles use the base hit test; only the ellipse needs its own shape test.
        if (!IsEllipse) return base.HitTest(point, tolerance);

        var rect = Rect;
        // The ellipse is widened by tolerance and half the stroke, so clicks inside or just
        // outside its outline both count.
        rect.Inflate(tolerance + Style.Thickness / 2, tolerance + Style.Thickness / 2);
        return new EllipseGeometry(rect).FillContains(point);
    }
}
