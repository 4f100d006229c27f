/*
 * Redacts a rectangle by drawing a pixelated or blurred copy of the pixels under it. Render snaps
 * the rect outward to whole pixels inside the image, then reuses the cached bitmap while the area,
 * mode, strength and effect image match the last key.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// Pixelates or blurs a region of the screenshot to redact it. The result is cached until
/// the area, mode, strength or source image changes.
/// </summary>
public sealed class BlurAnnotation : RectAnnotation
{
    private BitmapSource? _cache;
    private (Int32Rect Area, BlurMode Mode, int Strength, BitmapSource Image)? _cacheKey;

    public override ToolKind Kind => ToolKind.Blur;

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var area = ToPixelArea(Rect, document.Width, document.Height);
        // A rect wholly outside the image clamps to zero width or height and draws nothing.
        if (area.Width < 1 || area.Height < 1)
            return;

        var key = (area, Style.BlurMode, Style.BlurStrength, document.EffectImage);
        if (_cache is null || !_cacheKey.Equals(key))
        {
            // Strength 0 still gives pixelate 2 and blur 1; strength 5 gives pixelate 10 and blur
            // 5.
            _cache = Style.BlurMode == BlurMode.Pixelate
                ? ImageEffects.Pixelate(document, area, Math.Max(2, Style.BlurStrength * 2))
                : ImageEffects.Blur(document, area, Math.Max(1, Style.BlurStrength));
            _cacheKey = key;
        }

        dc.DrawImage(_cache, new Rect(area.X, area.Y, area.Width, area.Height));
    }

    /// <summary>
    /// Floor and ceiling cover partly touched pixels: 10.4 to 20.2 becomes 10 to 21, width 11.
    /// </summary>
    private static Int32Rect ToPixelArea(Rect r, int width, int height)
    {
        var left = Math.Clamp((int)Math.Floor(r.Left), 0, width);
        var top = Math.Clamp((int)Math.Floor(r.Top), 0, height);
        var right = Math.Clamp((int)Math.Ceiling(r.Right), 0, width);
        var bottom = Math.Clamp((int)Math.Ceiling(r.Bottom), 0, height);
        return new Int32Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
