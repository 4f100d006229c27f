using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;

namespace Caldevel.Capture;

/// <summary>Reads an image from the clipboard or from something dragged onto the editor.</summary>
internal static class ClipboardImageReader
{
    // Format names programs use for PNG data, which unlike the bitmap formats keeps transparency.
    private static readonly string[] PngFormats = ["PNG", "image/png"];

    /// <summary>The marker <see cref="Editor.ClipboardWriter"/> puts next to the program's own images.</summary>
    private const string ExportMarker = "Caldevel.Export";

    /// <summary>
    /// The clipboard image, or null when there is none. The program's own copies are skipped
    /// unless <paramref name="force"/> is set.
    /// </summary>
    public static BitmapSource? TryRead(bool force)
    {
        IDataObject? data = null;
        // Another program may hold the clipboard open for a moment.
        for (int attempt = 0; attempt < 5 && data is null; attempt++)
        {
            try { data = Clipboard.GetDataObject(); }
            catch (ExternalException) { Thread.Sleep(50); }
        }
        if (data is null) return null;
        try
        {
            if (!force && data.GetDataPresent(ExportMarker)) return null;
            return Read(data);
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            // The owner changed the clipboard or failed to render its data while it was read, or
            // a listed file could not be opened.
            return null;
        }
    }

    public static bool CanDrop(IDataObject data) =>
        PngFormats.Any(data.GetDataPresent) || data.GetDataPresent(DataFormats.Bitmap) || ImageFile(data) is not null;

    /// <summary>The dropped image, or null when it can't be read.</summary>
    public static BitmapSource? FromDrop(IDataObject data)
    {
        try
        {
            return Read(data);
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            return null;
        }
    }

    private static BitmapSource? Read(IDataObject data)
    {
        foreach (string format in PngFormats)
        {
            if (data.GetDataPresent(format) && data.GetData(format) is Stream png)
            {
                try { return PixelUtil.Decode(png); }
                catch (Exception ex) when (IsReadFailure(ex))
                {
                    // Broken PNG data; the bitmap formats may still hold the picture.
                }
            }
        }
        if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
        {
            bitmap.Freeze();
            return bitmap;
        }
        return ImageFile(data) is { } path ? PixelUtil.LoadFile(path) : null;
    }

    private static bool IsReadFailure(Exception ex) => ex is ExternalException or IOException or NotSupportedException
        or UnauthorizedAccessException or FormatException or ArgumentException;

    /// <summary>The first image file in a file list, such as files copied or dragged from Explorer.</summary>
    private static string? ImageFile(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files
            ? files.FirstOrDefault(PixelUtil.IsImageFile)
            : null;
}
