/*
 * Converts a hotkey between its key values, a stored text and a display text, and decides which
 * chords may be bound. ToString writes modifiers in the fixed order Ctrl, Alt, Shift, Win, then
 * the key name, and TryParse reads that form back, case-insensitively and with spaces around each
 * plus ignored. DisplayText shares the modifier order but uses friendlier key names that TryParse
 * does not accept, so only ToString output should be saved.
 */
using System.Windows.Input;

namespace Caldevel.Infrastructure;

/// <summary>
/// A global hotkey: modifiers plus one key. <see cref="ToString"/> is the stored form
/// ("Ctrl+Shift+S", "PrintScreen", "" for none) and <see cref="TryParse"/> reads it back.
/// </summary>
public readonly record struct HotkeyGesture(ModifierKeys Modifiers, Key Key)
{
    /// <summary>
    /// This order fixes where each modifier appears in text, whatever order the flags were set in;
    /// the names are also the only modifier words TryParse accepts.
    /// </summary>
    private static readonly (ModifierKeys Modifier, string Name)[] ModifierNames =
        [(ModifierKeys.Control, "Ctrl"), (ModifierKeys.Alt, "Alt"), (ModifierKeys.Shift, "Shift"), (ModifierKeys.Windows, "Win")];

    // Keys with two enum names get one fixed stored name.
    private static readonly Dictionary<Key, string> KeyNames = new()
    {
        [Key.PrintScreen] = "PrintScreen", [Key.Enter] = "Enter", [Key.PageUp] = "PageUp",
        [Key.PageDown] = "PageDown", [Key.CapsLock] = "CapsLock",
    };

    /// <summary>
    /// Display only: several names contain spaces or arrows, which TryParse rejects, so these must
    /// never be stored.
    /// </summary>
    private static readonly Dictionary<Key, string> DisplayNames = new()
    {
        [Key.PrintScreen] = "Print Screen", [Key.PageUp] = "Page Up", [Key.PageDown] = "Page Down",
        [Key.Escape] = "Esc", [Key.Delete] = "Del", [Key.Back] = "Backspace", [Key.Insert] = "Ins",
        [Key.CapsLock] = "Caps Lock", [Key.Scroll] = "Scroll Lock", [Key.Left] = "←", [Key.Right] = "→",
        [Key.Up] = "↑", [Key.Down] = "↓",
    };

    /// <summary>
    /// NumPad keys show their digit, e.g. NumPad7 becomes "Num 7"; other keys fall back to the
    /// stored name.
    /// </summary>
    public string DisplayText => Join(Key switch
    {
        >= Key.NumPad0 and <= Key.NumPad9 => "Num " + (Key - Key.NumPad0),
        _ when DisplayNames.TryGetValue(Key, out var name) => name,
        _ => KeyName(Key),
    });

    /// <summary>
    /// False for a gesture that would take a key away from typing: a letter, digit, space,
    /// punctuation or editing key pressed without Ctrl, Alt or Win.
    /// </summary>
    public bool IsAllowed =>
        Key != Key.None && !IsModifierKey(Key)
        && ((Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0 || !IsTypingKey(Key));

    /// <summary>
    /// Key.None gives the empty string, whatever the modifiers.
    /// </summary>
    public override string ToString() => Key == Key.None ? string.Empty : Join(KeyName(Key));

    /// <summary>
    /// Every part but the last must be a modifier name and the last must be the key, e.g. "ctrl +
    /// shift + s" gives Control|Shift with Key.S. A repeated modifier just sets its flag again, and
    /// a trailing plus leaves an empty key part, which fails.
    /// </summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string[] parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = ModifierKeys.None;
        foreach (string part in parts[..^1])
        {
            // With no match FirstOrDefault returns a default tuple whose Name is null, which is
            // how a bad modifier is detected.
            var match = ModifierNames.FirstOrDefault(m => string.Equals(m.Name, part, StringComparison.OrdinalIgnoreCase));
            if (match.Name is null) return false;
            modifiers |= match.Modifier;
        }
        string keyText = parts[^1];
        Key key;
        // A single digit maps to the top-row D0 to D9 keys, matching how KeyName writes them.
        if (keyText.Length == 1 && char.IsAsciiDigit(keyText[0]))
            key = Key.D0 + (keyText[0] - '0');
        // One name only: Enum.TryParse would also take numbers and comma lists.
        else if (keyText.Length == 0 || !char.IsLetter(keyText[0]) || !keyText.All(char.IsLetterOrDigit)
            || !Enum.TryParse(keyText, true, out key))
            return false;
        // A bare modifier such as "Shift" parses as an enum value but is no complete hotkey, so it
        // is refused.
        if (key == Key.None || IsModifierKey(key)) return false;
        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    public static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift
        or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.System;

    private static bool IsTypingKey(Key key) =>
        key is >= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.Divide
            or >= Key.Oem1 and <= Key.Oem102 or Key.Space or Key.Back or Key.Delete or Key.Enter or Key.Tab
            or Key.Escape or Key.Insert or Key.Home or Key.End or Key.PageUp or Key.PageDown
            or Key.Left or Key.Right or Key.Up or Key.Down;

    private static string KeyName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)(key - Key.D0)).ToString(),
        _ when KeyNames.TryGetValue(key, out var name) => name,
        _ => key.ToString(),
    };

    /// <summary>
    /// The modifiers are copied to a local because a lambda in a struct cannot capture this.
    /// </summary>
    private string Join(string keyName)
    {
        var modifiers = Modifiers;
        return string.Concat(ModifierNames.Where(m => modifiers.HasFlag(m.Modifier)).Select(m => m.Name + "+")) + keyName;
    }
}
