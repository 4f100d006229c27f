/*
 * Writes bitmaps to files and puts images, files, text and custom-format values on the clipboard.
 * Save picks JPEG for .jpg or .jpeg and PNG for any other extension, and EncodePng also supplies
 * the PNG copy that SetImage puts beside the flattened image. SetText first writes through the
 * Win32 clipboard calls from a hidden message-only window. If that fails, it and the other setters
 * go through Clipboard.SetDataObject. Both paths retry while the clipboard is busy and return
 * false once their attempts run out.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;
using Caldevel.Interop;

namespace Caldevel.Editor;

internal static class ImageExporter
{
    public static void Save(BitmapSource image, string path)
    {
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowercased, so ".JPG" also picks JPEG; 92 is the quality on the
        // encoder's 1 to 100 scale.
        BitmapEncoder encoder = extension is ".jpg" or ".jpeg"
            ? new JpegBitmapEncoder { QualityLevel = 92 }
            : new PngBitmapEncoder();

        // JPEG has no alpha, so the transparency is flattened onto white.
        var output = encoder is JpegBitmapEncoder
            ? new FormatConvertedBitmap(PixelUtil.OnWhite(image), System.Windows.Media.PixelFormats.Bgr24, null, 0)
            : image;

        encoder.Frames.Add(BitmapFrame.Create(output));
        // FileMode.Create overwrites an existing file.
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
        encoder.Save(stream);
    }

    public static System.IO.MemoryStream EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // The stream is left open and rewound to 0; the caller owns it, and in SetImage it goes
        // into the DataObject.
        var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        return stream;
    }
}

/// <summary>
/// Puts text on the clipboard directly as CF_UNICODETEXT, falling back to
/// DataObject.SetText when the clipboard cannot be opened.
/// </summary>
internal static class ClipboardWriter
{
    static HwndSource? _owner;

    /// <summary>Image flattened onto white, plus a PNG copy that keeps the transparency.</summary>
    public static bool SetImage(BitmapSource image, string? filePath = null)
    {
        var data = new DataObject();
        data.SetImage(PixelUtil.OnWhite(image));
        data.SetData("PNG", ImageExporter.EncodePng(image), false);
        data.SetData("Caldevel.Export", "1");
        if (!string.IsNullOrEmpty(filePath))
        {
            // When a path is given, the same clipboard entry also offers the file as a drop list.
            data.SetFileDropList(new StringCollection { filePath });
        }

        return TrySet(data);
    }

    public static bool SetFile(string path)
    {
        var data = new DataObject();
        data.SetFileDropList(new StringCollection { path });
        return TrySet(data);
    }

    /// <summary>Puts a single value in a custom format on the clipboard.</summary>
    public static bool SetMarker(string format, string value)
    {
        var data = new DataObject();
        data.SetData(format, value);
        return TrySet(data);
    }

    public static bool SetText(string text)
    {
        if (TrySetUnicodeText(text))
        {
            return true;
        }

        var data = new DataObject();
        data.SetText(text);
        return TrySet(data);
    }

    /// <summary>
    /// Created on first use and kept in the static field; HWND_MESSAGE as parent makes it a
    /// message-only window.
    /// </summary>
    static IntPtr OwnerHandle => (_owner ??= new HwndSource(new HwndSourceParameters("CaldevelClipboardWriter")
    {
        ParentWindow = NativeMethods.HWND_MESSAGE,
        WindowStyle = 0
    })).Handle;

    /// <summary>Claims the clipboard from an invisible window rather than from the caller's own one.</summary>
    static bool TrySetUnicodeText(string text)
    {
        var owner = OwnerHandle;
        // Up to 20 attempts 50 ms apart, about a second in all.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (NativeMethods.OpenClipboard(owner))
            {
                try
                {
                    // EmptyClipboard makes the owner window the clipboard owner, and the finally
                    // closes the clipboard on every outcome.
                    return NativeMethods.EmptyClipboard() && PutUnicodeText(text);
                }
                finally
                {
                    NativeMethods.CloseClipboard();
                }
            }

            System.Threading.Thread.Sleep(50);   // another program has it open, which is very brief
        }

        return false;
    }

    static bool PutUnicodeText(string text)
    {
        // Room for UTF-16 text plus a null terminator: "abc" needs (3 + 1) * 2 = 8 bytes.
        var handle = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)((text.Length + 1) * 2));
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        var pointer = NativeMethods.GlobalLock(handle);
        if (pointer == IntPtr.Zero)
        {
            NativeMethods.GlobalFree(handle);
            return false;
        }

        try
        {
            Marshal.Copy(text.ToCharArray(), 0, pointer, text.Length);
            // The terminating null char goes at byte offset Length * 2.
            Marshal.WriteInt16(pointer, text.Length * 2, 0);
        }
        finally
        {
            NativeMethods.GlobalUnlock(handle);
        }

        // After a successful SetClipboardData the system owns the memory, so it is freed only on
        // failure.
        if (NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, handle) == IntPtr.Zero)
        {
            NativeMethods.GlobalFree(handle);
            return false;
        }

        return true;
    }

    static bool TrySet(DataObject data)
    {
        // Up to 5 attempts 60 ms apart; passing true leaves the data on the clipboard after the
        // application exits.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data, true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                System.Threading.Thread.Sleep(60);   // clipboard busy
            }
            catch (ExternalException)
            {
                System.Threading.Thread.Sleep(60);
            }
        }

        return false;
    }
}
