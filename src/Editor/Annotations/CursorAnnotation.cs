using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// A placed cursor glyph. The geometries are drawn on a 24x24 design grid; the hotspot
/// (Position) lands on the design origin.
/// </summary>
public sealed class CursorAnnotation : Annotation
{
    // The cursor artwork's design grid, in dip.
    private const double DesignSize = 24;

    /// <summary>
    /// The hotspot in image pixels; the glyph is drawn relative to it.
    /// </summary>
    public Point Position { get; set; }

    /// <summary>Mirrors the glyph about its hotspot, horizontally or vertically.</summary>
    public bool FlipX { get; set; }
    /// <summary>
    /// The flips are independent; setting both turns the glyph 180 degrees about the hotspot.
    /// </summary>
    public bool FlipY { get; set; }

    public override ToolKind Kind => ToolKind.Cursor;

    /// <summary>Image pixels per dip.</summary>
    private double Scale => Style.Size / DesignSize;

    public override Rect Bounds
    {
        get
        {
            var glyph = CursorGeometries.For(Style.CursorKind).Bounds;
            // Mirroring about the hotspot turns a glyph span [X, Right] into [-Right, -X], so the
            // left edge is -Right.
            var x = FlipX ? -glyph.Right : glyph.X;
            var y = FlipY ? -glyph.Bottom : glyph.Y;
            var scale = Scale;
            // With Size 48 the scale is 2, so a glyph 12 wide on the grid covers 24 image pixels.
            return new Rect(Position.X + x * scale, Position.Y + y * scale,
                glyph.Width * scale, glyph.Height * scale);
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        // Translate is pushed first, so scaling and mirroring happen about the hotspot rather than
        // the image origin.
        dc.PushTransform(new TranslateTransform(Position.X, Position.Y));
        dc.PushTransform(new ScaleTransform(Scale, Scale));

        // The body is filled white with the outline pen; details and rays are stroked on top.
        var parts = CursorGeometries.PartsFor(Style.CursorKind);

        // Mirroring is applied to geometry, not pushed as a transform, so the outline and shadow
        // follow the flipped shape.
        RenderHelpers.DrawWithShadow(dc, Mirrored(parts.Body), Brushes.White, CursorGeometries.OutlinePen, Style.Shadow);
        if (parts.Details is not null)
            dc.DrawGeometry(null, CursorGeometries.DetailPen, Mirrored(parts.Details));
        if (parts.Rays is not null)
            dc.DrawGeometry(null, CursorGeometries.RayPen, Mirrored(parts.Rays));

        // One Pop for each of the two pushed transforms.
        dc.Pop();
        dc.Pop();
    }

    /// <summary>The form reflected about the glyph's own axes; every part of a form mirrors together.</summary>
    private Geometry Mirrored(Geometry geometry)
    {
        if (!FlipX && !FlipY)
            return geometry;

        var path = PathGeometry.CreateFromGeometry(geometry);
        // Keeps any transform the geometry already carries and adds the reflection to it.
        var matrix = path.Transform?.Value ?? Matrix.Identity;
        matrix.Scale(FlipX ? -1 : 1, FlipY ? -1 : 1);
        path.Transform = new MatrixTransform(matrix);
        // Frozen because a new copy is built on every render and is never changed afterwards.
        path.Freeze();
        return path;
    }

    public override void Move(Vector delta) => Position += delta;

    public override bool CanFlip => true;

    public override void Flip(bool horizontal)
    {
        if (horizontal)
            FlipX = !FlipX;
        else
            FlipY = !FlipY;
    }
}
