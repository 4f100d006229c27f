using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;
using Caldevel.Interop;

namespace Caldevel.Capture;

/// <summary>Copies an area of the desktop as it is on screen.</summary>
public static class ScreenGrabber
{
    /// <summary>The pixels of the area, given in physical screen pixels, as a frozen bitmap.</summary>
    public static BitmapSource Capture(Rectangle bounds)
    {
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // CAPTUREBLT takes layered windows too, such as menus and tooltips; CopyFromScreen refuses it.
            var target = graphics.GetHdc();
            var screen = NativeMethods.GetDC(0);
            NativeMethods.BitBlt(target, 0, 0, bounds.Width, bounds.Height, screen, bounds.X, bounds.Y,
                NativeMethods.SRCCOPY | NativeMethods.CAPTUREBLT);
            NativeMethods.ReleaseDC(0, screen);
            graphics.ReleaseHdc(target);
        }

        // Reading the RGB bitmap as ARGB makes every pixel opaque; 32-bit rows need no padding.
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bounds.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var bgra = new byte[bounds.Width * bounds.Height * 4];
            Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
            return PixelUtil.CreateBitmap(bgra, bounds.Width, bounds.Height);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
