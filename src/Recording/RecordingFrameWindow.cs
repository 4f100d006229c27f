using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Caldevel.Interop;
using Drawing = System.Drawing;

namespace Caldevel.Recording;

/// <summary>
/// A red frame just outside the recorded area. Clicks pass through it, and it is kept out of the
/// recording, so it shows the area without being part of it.
/// </summary>
internal sealed class RecordingFrameWindow : Window
{
    // In physical pixels at 100 %; scaled with the screen's DPI.
    private const int Thickness = 2;

    private readonly Drawing.Rectangle _area;
    private readonly Border _border = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23)) };

    public RecordingFrameWindow(Drawing.Rectangle area)
    {
        _area = area;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        // No ThemeManager.Attach: the frame has nothing themed, and a themed background would
        // cover the area.
        Content = _border;

        SourceInitialized += (_, _) =>
        {
            KeepOutOfRecording(this, clickThrough: true);
            Place();
        };
        DpiChanged += (_, _) => Place();
    }

    /// <summary>
    /// Makes a window of the recorder a tool window that never takes the focus and that screen
    /// grabs (the recording's own included) leave out.
    /// </summary>
    internal static void KeepOutOfRecording(Window window, bool clickThrough)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var style = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE)
                    | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
        if (clickThrough) style |= NativeMethods.WS_EX_TRANSPARENT;
        NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE, style);
        // Before Windows 10 2004 this fails, and the window may then appear where it overlaps the area.
        NativeMethods.SetWindowDisplayAffinity(handle, NativeMethods.WDA_EXCLUDEFROMCAPTURE);
    }

    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var thickness = Math.Max(1, (int)Math.Round(Thickness * scale));
        _border.BorderThickness = new Thickness(thickness / scale);
        NativeMethods.SetWindowPos(handle, 0, _area.X - thickness, _area.Y - thickness,
            _area.Width + 2 * thickness, _area.Height + 2 * thickness,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }
}
