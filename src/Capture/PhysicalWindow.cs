using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Caldevel.Interop;

namespace Caldevel.Capture;

/// <summary>A top-level window as it was on screen when the snapshot was taken.</summary>
/// <param name="Bounds">Where it shows, in physical screen pixels, without the invisible resize frame.</param>
/// <param name="ProgramName">The name of its program, or null when the process could not be asked.</param>
public sealed record SnappedWindow(Rectangle Bounds, string? ProgramName);

/// <summary>Lists top-level windows in physical pixels, whatever the DPI of their screen.</summary>
public static class PhysicalWindow
{
    /// <summary>The visible top-level windows, topmost first.</summary>
    /// <param name="excludeOwn">Leaves out the windows of this program.</param>
    public static List<SnappedWindow> Snapshot(bool excludeOwn)
    {
        var ownId = (uint)Environment.ProcessId;
        // The desktop itself is not a window the user means to pick.
        var shell = NativeMethods.GetShellWindow();
        var names = new Dictionary<uint, string?>();
        var windows = new List<SnappedWindow>();
        // EnumWindows goes through the top-level windows in z-order, topmost first.
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (hwnd == shell || !NativeMethods.IsWindowVisible(hwnd) || NativeMethods.IsIconic(hwnd))
                return true;
            // Click-through windows are overlays the user cannot see or mean.
            if ((NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TRANSPARENT) != 0)
                return true;
            // Cloaked windows (another virtual desktop, suspended apps) count as visible but are not shown.
            if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                && cloaked != 0)
                return true;
            if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                    out NativeMethods.RECT frame, Marshal.SizeOf<NativeMethods.RECT>()) != 0)
                return true;
            var bounds = Rectangle.FromLTRB(frame.Left, frame.Top, frame.Right, frame.Bottom);
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return true;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            if (excludeOwn && processId == ownId)
                return true;
            windows.Add(new SnappedWindow(bounds, ProgramName(hwnd, processId, names)));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>The program of the topmost window under the centre of the area, or null.</summary>
    public static string? ProgramNameAt(List<SnappedWindow> snapshot, Rectangle area)
    {
        var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        return snapshot.FirstOrDefault(w => w.Bounds.Contains(centre))?.ProgramName;
    }

    static string? ProgramName(IntPtr hwnd, uint processId, Dictionary<uint, string?> names)
    {
        var name = ProcessName(processId, names);
        // A store app's frame belongs to ApplicationFrameHost; the app itself owns a child window of it.
        if (string.Equals(name, "ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
        {
            NativeMethods.EnumChildWindows(hwnd, (child, _) =>
            {
                NativeMethods.GetWindowThreadProcessId(child, out var childId);
                if (childId == processId)
                    return true;
                name = ProcessName(childId, names);
                return false;
            }, IntPtr.Zero);
        }
        return name;
    }

    static string? ProcessName(uint processId, Dictionary<uint, string?> names)
    {
        if (!names.TryGetValue(processId, out var name))
        {
            try
            {
                using var process = Process.GetProcessById((int)processId);
                name = process.ProcessName;
            }
            catch (Exception)
            {
                // The process has ended or may not be queried.
                name = null;
            }
            names[processId] = name;
        }
        return name;
    }
}
