/*
 * Paints the backdrop behind a document: a flat colour, a two-colour gradient, or an image scaled
 * to cover the area. Kind None paints nothing. IsVisible treats an Image kind without a bitmap as
 * invisible, matching what Render draws.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor;

/// <summary>
/// Backdrop rendered behind the screenshot, showing through its transparent areas.
/// </summary>
public sealed record CanvasBackground(BackgroundKind Kind, Color Color, Color Color2, GradientDirection Direction, double Angle, BitmapSource? Image)
{
    /// <summary>
    /// Kind None makes Default invisible; its other fields are still filled.
    /// </summary>
    public static readonly CanvasBackground Default = new(BackgroundKind.None, Colors.White, Palette.Accent, GradientDirection.Linear, 180, null);
    public bool IsVisible => Kind switch
    {
        BackgroundKind.None => false,
        BackgroundKind.Image => Image is not null,
        _ => true,
    };

    public void Render(DrawingContext dc, int width, int height)
    {
        var rect = new Rect(0, 0, width, height);
        switch (Kind)
        {
            case BackgroundKind.Color:
                dc.DrawRectangle(new SolidColorBrush(Color), null, rect);
                break;
            case BackgroundKind.Gradient:
                dc.DrawRectangle(CreateGradient(), null, rect);
                break;
            // An Image kind with no bitmap matches no case and draws nothing.
            case BackgroundKind.Image when Image is not null:
                // A cover-scaled image overflows one axis, so the clip trims it to the target
                // rectangle.
                var clip = new DrawingGroup { ClipGeometry = new RectangleGeometry(rect) };
                RenderOptions.SetBitmapScalingMode(clip, BitmapScalingMode.HighQuality);
                clip.Children.Add(new ImageDrawing(Image, Cover(Image.PixelWidth, Image.PixelHeight, rect)));
                dc.DrawDrawing(clip);
                break;
        }
    }

    private Brush CreateGradient()
    {
        if (Direction == GradientDirection.Radial)
        {
            // Radial gradients use the brush's default centre and ignore Angle.
            return new RadialGradientBrush(Color, Color2);
        }

        double radians = Angle * Math.PI / 180;
        // Angle 0 points up and increases clockwise. At 180 the direction is (0, 1), and half is
        // 0.5, giving (0.5, 0) to (0.5, 1), top to bottom. At 45, half is about 0.707, so the
        // endpoints reach (0, 1) and (1, 0), corner to corner.
        var dir = new Vector(Math.Sin(radians), -Math.Cos(radians));
        double half = (Math.Abs(dir.X) + Math.Abs(dir.Y)) / 2;
        var center = new Point(0.5, 0.5);
        return new LinearGradientBrush(Color, Color2, center - dir * half, center + dir * half);
    }

    private static Rect Cover(double imageWidth, double imageHeight, Rect area)
    {
        // The larger ratio fills both dimensions, and the result is centred. A 100×50 image in a
        // 200×200 area scales by 4 to 400×200, placed at x = −100.
        double scale = Math.Max(area.Width / imageWidth, area.Height / imageHeight);
        double w = imageWidth * scale, h = imageHeight * scale;
        return new Rect(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
    }
}
