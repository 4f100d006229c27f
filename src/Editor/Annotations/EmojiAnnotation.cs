/*
 * Draws an emoji bitmap as a square annotation of side Style.Size centred on Center, which can be
 * rotated and mirrored. Frame is derived from Center and Size. Bounds widens it for rotation, and
 * HitTest maps the point back into the unrotated frame. Render first draws an optional two-layer
 * drop shadow that uses the image as an opacity mask, then draws the image flipped and rotated
 * about Center.
 */
using System.Windows;
using System.Windows.Media;
using Caldevel.Editor.Emoji;

namespace Caldevel.Editor.Annotations;

public sealed class EmojiAnnotation : Annotation
{
    public Point Center { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }

    public override ToolKind Kind => ToolKind.Emoji;
    public override bool CanRotate => true;

    /// <summary>
    /// Example: Center (100, 50) and Size 48 give the rectangle (76, 26, 48, 48).
    /// </summary>
    public override Rect Frame => new(
        Center.X - Style.Size / 2,
        Center.Y - Style.Size / 2,
        Style.Size,
        Style.Size);

    public override Rect Bounds => RotatedBounds(Frame);

    public override bool HitTest(Point point, double tolerance)
    {
        // Instead of rotating the frame, the point is rotated back by the inverse of
        // RotationMatrix and tested against the upright frame, inflated by tolerance on each side.
        var inverse = RotationMatrix;
        inverse.Invert();
        var frame = Frame;
        frame.Inflate(tolerance, tolerance);
        return frame.Contains(inverse.Transform(point));
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var source = EmojiCatalog.Get(Style.Emoji, Style.SkinTone);
        var frame = Frame;
        bool flipped = FlipX || FlipY;
        double scaleX = FlipX ? -1 : 1;
        double scaleY = FlipY ? -1 : 1;

        if (Style.Shadow)
        {
            // The offset never drops below 2 and grows with size: Size 96 gives 4, and the far
            // layer then sits 6.4 away.
            double offset = Math.Max(2, Style.Size / 24.0);
            var mask = new ImageBrush(source);
            // The mask is flipped about its own centre (0.5, 0.5 in relative units) so the shadow
            // silhouette matches the flipped image; rotation is added in DrawShadowLayer.
            if (flipped)
                mask.RelativeTransform = new ScaleTransform(scaleX, scaleY, 0.5, 0.5);
            mask.Freeze();
            // The far, lighter layer is drawn first so the nearer one paints over it.
            DrawShadowLayer(dc, mask, frame, ShadowFar, offset * 1.6);
            DrawShadowLayer(dc, mask, frame, ShadowNear, offset);
        }

        var drawing = new DrawingGroup();
        // Fant scaling is set on the group so the bitmap is resampled smoothly when it is fitted
        // to the frame.
        RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.Fant);
        using (var ctx = drawing.Open())
        {
            // A transform pushed later is applied to the content first, so the image is flipped
            // about Center and then rotated.
            if (Angle != 0)
                ctx.PushTransform(new RotateTransform(Angle, Center.X, Center.Y));
            if (flipped)
                ctx.PushTransform(new ScaleTransform(scaleX, scaleY, Center.X, Center.Y));
            ctx.DrawImage(source, frame);
        }
        dc.DrawDrawing(drawing);
    }

    private static readonly Brush ShadowFar = RenderHelpers.Freeze(
        new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)));
    private static readonly Brush ShadowNear = RenderHelpers.Freeze(
        new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)));

    public override bool CanFlip => true;

    public override void Flip(bool horizontal)
    {
        if (horizontal) FlipX = !FlipX;
        else FlipY = !FlipY;
        // A mirrored image's rotation runs the other way, so the angle is negated: 30° becomes
        // -30° before NormalizeAngle.
        Angle = NormalizeAngle(-Angle);
    }

    private void DrawShadowLayer(
        DrawingContext dc, Brush mask, Rect bounds, Brush brush, double offset)
    {
        // The translation is pushed first, so it is applied last; the shadow therefore always
        // falls down and right on screen, whatever the angle.
        dc.PushTransform(new TranslateTransform(offset, offset));
        dc.PushTransform(new RotateTransform(Angle, Center.X, Center.Y));
        dc.PushOpacityMask(mask);
        dc.DrawRectangle(brush, null, bounds);
        // There are three pops to match the three pushes above.
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    public override void Move(Vector delta) => Center += delta;
}
