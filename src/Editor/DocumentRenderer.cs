/*
 * Draws a document in layers: the canvas background first (only when requested and the pixels
 * contain transparency), then the bitmap, then each annotation in list order, so later items paint
 * over earlier ones. Export runs the same drawing into an off-screen visual and rasterises it to a
 * frozen bitmap at the document's pixel size.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>Renders an <see cref="EditorDocument"/> (background + pixels + annotations), either
/// to a drawing context or to a bitmap.</summary>
internal static class DocumentRenderer
{
    public static void Render(DrawingContext dc, EditorDocument document, bool includeBackground = true)
    {
        if (includeBackground && document.HasTransparency)
            document.Background.Render(dc, document.Width, document.Height);

        dc.DrawImage(document.Image, new Rect(0, 0, document.Width, document.Height));
        foreach (var item in document.Items)
        {
            // Hidden items are skipped, except hidden text annotations, which still draw their
            // outline.
            if (!item.IsHidden) item.Render(dc, document);
            else if (item is TextAnnotation t) t.RenderOutline(dc);
        }
    }

    /// <summary>Composites the whole document, including the canvas background, at native resolution.</summary>
    public static BitmapSource Export(EditorDocument document, bool includeBackground = true)
    {
        var visual = new DrawingVisual();
        // Nearest-neighbour scaling and grayscale text keep exported pixels free of smoothing and
        // colour fringes.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        using (var dc = visual.RenderOpen())
        {
            // Clipped to the document rectangle so that nothing is drawn outside the image area.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, document.Width, document.Height)));
            Render(dc, document, includeBackground);
            dc.Pop();
        }

        // At 96 DPI one unit equals one pixel, so the Width×Height rectangle fills the bitmap
        // exactly; freezing allows use from other threads.
        var bitmap = new RenderTargetBitmap(document.Width, document.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
