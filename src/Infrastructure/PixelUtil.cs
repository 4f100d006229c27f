using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Infrastructure;

/// <summary>Loading images and moving between bitmaps and BGRA pixel buffers (4 bytes a pixel, straight alpha).</summary>
internal static class PixelUtil
{
    /// <summary>The image file types the program opens (Windows' own decoders).</summary>
    public static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".jpe", ".bmp", ".dib", ".gif", ".tif", ".tiff", ".ico", ".jxr", ".wdp", ".webp", ".heic"];

    public static bool IsImageFile(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Decodes the first frame of an image file; throws when the file can't be read or decoded.</summary>
    public static BitmapSource LoadFile(string path)
    {
        // OnLoad decodes everything now, so the file is closed when this returns and stays free
        // to be moved or overwritten.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Decode(stream);
    }

    /// <summary>Decodes the first frame of an image held in a stream.</summary>
    public static BitmapSource Decode(Stream stream)
    {
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    public static byte[] ToBgra(BitmapSource source)
    {
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        bgra.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return pixels;
    }

    /// <summary>The pixels with every alpha set to opaque, for images whose alpha channel holds nothing.</summary>
    public static byte[] ToOpaqueBgra(BitmapSource source)
    {
        byte[] pixels = ToBgra(source);
        for (int i = 3; i < pixels.Length; i += 4)
            pixels[i] = 255;
        return pixels;
    }

    /// <summary>A frozen 96-dpi BGRA bitmap over the buffer.</summary>
    public static BitmapSource CreateBitmap(byte[] bgra, int width, int height)
    {
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    public static bool HasTransparency(byte[] bgra)
    {
        for (int i = 3; i < bgra.Length; i += 4)
            if (bgra[i] != 255) return true;
        return false;
    }

    /// <summary>
    /// Whether every pixel has alpha 0. Some programs put 32-bit images with an unused (zero)
    /// alpha channel on the clipboard; those must not open as an empty picture.
    /// </summary>
    public static bool IsFullyTransparent(BitmapSource source)
    {
        if (!HasAlpha(source)) return false;
        byte[] pixels = ToBgra(source);
        for (int i = 3; i < pixels.Length; i += 4)
            if (pixels[i] != 0) return false;
        return true;
    }

    /// <summary>The image flattened onto white, for targets without transparency.</summary>
    public static BitmapSource OnWhite(BitmapSource image)
    {
        byte[] pixels = ToBgra(image);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int alpha = pixels[i + 3];
            if (alpha == 255) continue;
            for (int c = 0; c < 3; c++)
                pixels[i + c] = (byte)((pixels[i + c] * alpha + 255 * (255 - alpha) + 127) / 255);
            pixels[i + 3] = 255;
        }
        return CreateBitmap(pixels, image.PixelWidth, image.PixelHeight);
    }

    private static bool HasAlpha(BitmapSource source)
    {
        var format = source.Format;
        if (format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32 || format == PixelFormats.Rgba64
            || format == PixelFormats.Prgba64 || format == PixelFormats.Rgba128Float || format == PixelFormats.Prgba128Float)
            return true;
        // Indexed images carry their transparency in the palette.
        return source.Palette?.Colors.Any(c => c.A < 255) == true;
    }
}
