/*
 * Builds new bitmaps the size of a given area from the document's EffectPixels, a buffer of
 * doc.Width by doc.Height pixels at 4 bytes each with alpha in the fourth byte. Pixelate fills
 * each block with the alpha-weighted mean colour and the plain mean alpha of its pixels. Blur
 * copies the area with a clamped margin, premultiplies, runs three horizontal-then-vertical box
 * blur passes between two buffers, crops back to the area and un-premultiplies. Both methods
 * return their bytes through PixelUtil.CreateBitmap, and Pixelate reads the area as given, so it
 * must lie within the document.
 */
using System;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;

namespace Caldevel.Editor;

/// <summary>
/// Pixelation and blur of an area of the document, read from its effect pixels.
/// </summary>
internal static class ImageEffects
{
    /// <summary>Averages blocks, weighted by coverage, which keeps translucent edges honest.</summary>
    public static BitmapSource Pixelate(EditorDocument doc, System.Windows.Int32Rect area, int blockSize)
    {
        var source = doc.EffectPixels;
        var stride = doc.Width * 4;
        var result = new byte[area.Width * area.Height * 4];
        var outStride = area.Width * 4;

        // Blocks tile from the area's top-left, and the last row or column can be smaller: a width
        // of 10 with blocks of 4 gives widths 4, 4 and 2.
        for (var by = 0; by < area.Height; by += blockSize)
        {
            var bh = Math.Min(blockSize, area.Height - by);
            for (var bx = 0; bx < area.Width; bx += blockSize)
            {
                var bw = Math.Min(blockSize, area.Width - bx);

                // Longs hold sums of terms up to 255 * 255 over the whole block.
                long r = 0, g = 0, b = 0, alpha = 0;
                for (var y = 0; y < bh; y++)
                {
                    var row = (area.Y + by + y) * stride + (area.X + bx) * 4;
                    for (var x = 0; x < bw; x++)
                    {
                        var i = row + x * 4;
                        var a = source[i + 3];
                        // Each colour is weighted by its alpha, so a fully transparent pixel adds
                        // no colour.
                        r += source[i] * a; g += source[i + 1] * a; b += source[i + 2] * a;
                        alpha += a;
                    }
                }

                var count = bw * bh;
                byte pr = 0, pg = 0, pb = 0;
                // Example: an opaque red pixel beside a transparent one gives red 255 * 255 / 255
                // = 255 and alpha 255 / 2 = 127; a fully transparent block keeps colour 0 and
                // avoids dividing by zero.
                if (alpha > 0) { pr = (byte)(r / alpha); pg = (byte)(g / alpha); pb = (byte)(b / alpha); }
                var pa = (byte)(alpha / count);

                for (var y = 0; y < bh; y++)
                {
                    // Output offsets are relative to the area, while source offsets add area.X and
                    // area.Y.
                    var row = (by + y) * outStride + bx * 4;
                    for (var x = 0; x < bw; x++)
                    {
                        var i = row + x * 4;
                        result[i] = pr; result[i + 1] = pg; result[i + 2] = pb; result[i + 3] = pa;
                    }
                }
            }
        }

        return PixelUtil.CreateBitmap(result, area.Width, area.Height);
    }

    public static BitmapSource Blur(EditorDocument doc, System.Windows.Int32Rect area, int radius)
    {
        // The source is padded out so the edges of the layer are not pulled towards
        // black, which is what not having pixels there would mean.
        // Three passes of a box blur approximate a gaussian.
        var pad = radius * 3;
        // The margin is clamped to the document, so near its edges there is less padding on that
        // side.
        var x0 = Math.Max(0, area.X - pad);
        var y0 = Math.Max(0, area.Y - pad);
        var x1 = Math.Min(doc.Width, area.X + area.Width + pad);
        var y1 = Math.Min(doc.Height, area.Y + area.Height + pad);

        var w = x1 - x0;
        var h = y1 - y0;

        var sourceStride = doc.Width * 4;
        var pixels = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            Buffer.BlockCopy(doc.EffectPixels, (y0 + y) * sourceStride + x0 * 4, pixels, y * w * 4, w * 4);
        }

        // Blur the premultiplied channels, otherwise fully transparent pixels
        // would drag the colour towards black at the boundary of an ellipse.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var a = pixels[i + 3];
            // Premultiplying truncates: 200 at alpha 128 becomes 100.
            pixels[i] = (byte)(pixels[i] * a / 255);
            pixels[i + 1] = (byte)(pixels[i + 1] * a / 255);
            pixels[i + 2] = (byte)(pixels[i + 2] * a / 255);
        }

        // Horizontal reads pixels and writes tmp, and vertical writes back, so after every pass
        // the result is in pixels.
        var tmp = new byte[pixels.Length];
        for (var pass = 0; pass < 3; pass++)
        {
            BoxBlurHorizontal(pixels, tmp, w, h, radius);
            BoxBlurVertical(tmp, pixels, w, h, radius);
        }

        var result = new byte[area.Width * area.Height * 4];
        // The area's position inside the padded buffer, which is less than pad where the margin
        // was clamped.
        var offsetX = area.X - x0;
        var offsetY = area.Y - y0;
        for (var y = 0; y < area.Height; y++)
        {
            Buffer.BlockCopy(pixels, ((offsetY + y) * w + offsetX) * 4, result, y * area.Width * 4, area.Width * 4);
        }

        for (var i = 0; i < result.Length; i += 4)
        {
            var a = result[i + 3];
            // Alpha 0 keeps the zeros and alpha 255 needs no change; otherwise 100 at alpha 128
            // becomes 199, one less than before premultiplying.
            if (a > 0 && a < 255)
            {
                result[i] = (byte)Math.Min(255, result[i] * 255 / a);
                result[i + 1] = (byte)Math.Min(255, result[i + 1] * 255 / a);
                result[i + 2] = (byte)Math.Min(255, result[i + 2] * 255 / a);
            }
        }

        return PixelUtil.CreateBitmap(result, area.Width, area.Height);
    }

    static void BoxBlurHorizontal(byte[] src, byte[] dst, int w, int h, int r)
    {
        // Keeps a running sum over a window of 2r + 1 pixels per channel, alpha included. Indices
        // past either end are clamped, which repeats the edge pixel. After each output the window
        // slides by adding index x + r + 1 and removing x - r, and the division by diameter
        // truncates.
        var diameter = 2 * r + 1;
        for (var y = 0; y < h; y++)
        {
            var row = y * w * 4;
            for (var ch = 0; ch < 4; ch++)
            {
                var sum = 0;
                for (var k = -r; k <= r; k++)
                {
                    sum += src[row + Math.Clamp(k, 0, w - 1) * 4 + ch];
                }

                for (var x = 0; x < w; x++)
                {
                    dst[row + x * 4 + ch] = (byte)(sum / diameter);
                    var add = Math.Min(x + r + 1, w - 1);
                    var sub = Math.Max(x - r, 0);
                    sum += src[row + add * 4 + ch] - src[row + sub * 4 + ch];
                }
            }
        }
    }

    static void BoxBlurVertical(byte[] src, byte[] dst, int w, int h, int r)
    {
        // Same sliding window as the horizontal pass, but stepping down a column by stride.
        var diameter = 2 * r + 1;
        var stride = w * 4;
        for (var x = 0; x < w; x++)
        {
            var column = x * 4;
            for (var ch = 0; ch < 4; ch++)
            {
                var sum = 0;
                for (var k = -r; k <= r; k++)
                {
                    sum += src[Math.Clamp(k, 0, h - 1) * stride + column + ch];
                }

                for (var y = 0; y < h; y++)
                {
                    dst[y * stride + column + ch] = (byte)(sum / diameter);
                    var add = Math.Min(y + r + 1, h - 1);
                    var sub = Math.Max(y - r, 0);
                    sum += src[add * stride + column + ch] - src[sub * stride + column + ch];
                }
            }
        }
    }
}
