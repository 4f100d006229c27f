using System.Runtime.InteropServices;

namespace Caldevel.Interop;

/// <summary>The Win32 calls and constants the program uses. Other areas add their own parts.</summary>
internal static partial class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetCursorPos(out POINT point);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyIcon(nint handle);

    // --- clipboard ---

    /// <summary>The parent that makes a window message-only.</summary>
    public const nint HWND_MESSAGE = -3;
    /// <summary>
    /// Clipboard text of this format is UTF-16 with a terminating null character.
    /// </summary>
    public const uint CF_UNICODETEXT = 13;
    /// <summary>
    /// SetClipboardData requires movable global memory.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x0002;

    [LibraryImport("user32.dll")]
    public static partial uint GetClipboardSequenceNumber();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenClipboard(nint owner);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EmptyClipboard();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseClipboard();

    /// <summary>
    /// Once this succeeds the system owns the memory, which must then not be freed. It is freed
    /// only if the call fails.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    public static partial nint SetClipboardData(uint format, nint handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial nint GlobalAlloc(uint flags, nuint bytes);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial nint GlobalLock(nint handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GlobalUnlock(nint handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial nint GlobalFree(nint handle);

    // --- low-level keyboard hook ---

    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYUP = 0x0105;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// VK_MENU is the Alt key.
    /// </summary>
    public const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    /// <summary>A virtual key no keyboard sends; pressing it keeps a lone Alt or Win release inert.</summary>
    public const byte VK_UNASSIGNED = 0xE8;

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    /// <summary>
    /// SetWindowsHookEx takes the callback as a pointer, so the delegate must stay referenced while
    /// the hook is installed. Otherwise it can be collected under the hook.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    public static partial nint SetWindowsHookEx(int idHook, nint callback, nint module, uint threadId);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnhookWindowsHookEx(nint hook);

    /// <summary>
    /// When code is negative, the hook must pass the message on here without handling it.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    /// <summary>
    /// The sign bit of the result is set while the key is down at the moment of the call.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial short GetAsyncKeyState(int virtualKey);

    [LibraryImport("user32.dll")]
    public static partial void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);

    /// <summary>
    /// Null gives the module of the process's own executable.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint GetModuleHandle(string? moduleName);

    // --- window frame ---

    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>The same attribute on Windows 10 before version 2004 (20H1).</summary>
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;

    /// <summary>
    /// Returns an HRESULT, 0 on success; an int attribute is passed with size 4.
    /// </summary>
    [LibraryImport("dwmapi.dll")]
    public static partial int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    // --- shell ---

    public const int SHCNE_ASSOCCHANGED = 0x08000000;
    /// <summary>
    /// With SHCNE_ASSOCCHANGED both items are zero; the notice makes the shell refresh file
    /// associations and their icons.
    /// </summary>
    public const uint SHCNF_IDLIST = 0x0000;

    [LibraryImport("shell32.dll")]
    public static partial void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
