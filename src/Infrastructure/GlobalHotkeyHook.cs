using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using Caldevel.Interop;

namespace Caldevel.Infrastructure;

/// <summary>
/// System-wide hotkeys through a low-level keyboard hook, which, unlike RegisterHotKey, can also
/// take Print Screen.
/// </summary>
internal sealed class GlobalHotkeyHook : IDisposable
{
    private readonly Dispatcher _dispatcher;
    // Held in a field so the collector never frees the callback Windows calls.
    private readonly NativeMethods.LowLevelKeyboardProc _callback;
    private nint _hook;
    // The key of the last hotkey run, until it is released: a held key repeats its key-down.
    private uint _heldKey;

    public GlobalHotkeyHook(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _callback = OnKey;
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL,
            Marshal.GetFunctionPointerForDelegate(_callback), NativeMethods.GetModuleHandle(null), 0);
    }

    /// <summary>Whether the hook could be installed; without it no hotkey works.</summary>
    public bool IsActive => _hook != 0;

    public IReadOnlyDictionary<HotkeyGesture, Action> Bindings { get; set; } = new Dictionary<HotkeyGesture, Action>();

    /// <summary>While set, every key press goes here instead, and no binding runs.</summary>
    public Action<HotkeyGesture>? Capture { get; set; }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (wParam == NativeMethods.WM_KEYDOWN || wParam == NativeMethods.WM_SYSKEYDOWN))
        {
            var info = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            var key = KeyInterop.KeyFromVirtualKey((int)info.vkCode);
            // Modifiers pressed on their own are part of a chord still being typed.
            if (key != Key.None && !HotkeyGesture.IsModifierKey(key))
            {
                var modifiers = CurrentModifiers();
                var gesture = new HotkeyGesture(modifiers, key);
                // The hook must return quickly or Windows drops it, so the work runs afterwards
                // on the dispatcher.
                Action? action = Capture is { } capture ? () => capture(gesture)
                    : Bindings.TryGetValue(gesture, out var bound) ? bound : null;
                if (action is not null)
                {
                    if (info.vkCode == _heldKey) return 1;
                    _heldKey = info.vkCode;
                    _dispatcher.BeginInvoke(action);
                    if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
                        MaskModifierRelease();
                    return 1;
                }
                // Another key in between also ends the hold, should its release have been missed.
                _heldKey = 0;
            }
        }
        else if (code >= 0 && (wParam == NativeMethods.WM_KEYUP || wParam == NativeMethods.WM_SYSKEYUP)
                 && Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam).vkCode == _heldKey)
            _heldKey = 0;
        return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static ModifierKeys CurrentModifiers()
    {
        static bool Down(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        var modifiers = ModifierKeys.None;
        if (Down(NativeMethods.VK_CONTROL)) modifiers |= ModifierKeys.Control;
        if (Down(NativeMethods.VK_MENU)) modifiers |= ModifierKeys.Alt;
        if (Down(NativeMethods.VK_SHIFT)) modifiers |= ModifierKeys.Shift;
        if (Down(NativeMethods.VK_LWIN) || Down(NativeMethods.VK_RWIN)) modifiers |= ModifierKeys.Windows;
        return modifiers;
    }

    /// <summary>
    /// Once the key of an Alt or Win chord is swallowed, releasing Alt would open the active
    /// window's menu and releasing Win the Start menu; a key press in between stops both.
    /// </summary>
    private static void MaskModifierRelease()
    {
        NativeMethods.keybd_event(NativeMethods.VK_UNASSIGNED, 0, 0, 0);
        NativeMethods.keybd_event(NativeMethods.VK_UNASSIGNED, 0, NativeMethods.KEYEVENTF_KEYUP, 0);
    }

    public void Dispose()
    {
        if (_hook != 0)
            NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
