using Caldevel.Interop;
using Caldevel.Resources;
using Microsoft.Win32;

namespace Caldevel.Infrastructure;

/// <summary>
/// Starting with Windows and the "Open with" entry for images, both kept per user under
/// HKEY_CURRENT_USER so no administrator rights are needed.
/// </summary>
internal static class ShellIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Caldevel";
    private const string ProgId = "Caldevel.Image";
    private const string ClassesKey = @"Software\Classes\";
    private const string CommandKey = ClassesKey + ProgId + @"\shell\open\command";

    public static bool IsAutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue) is string;
    }

    public static void SetAutostart(bool enabled)
    {
        if (enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // --tray starts quietly in the tray, without opening the editor.
            key.SetValue(RunValue, $"\"{AppPath()}\" --tray");
        }
        else
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    public static bool IsOpenWithRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(CommandKey);
        return key is not null;
    }

    public static void RegisterOpenWith()
    {
        string exe = AppPath();
        using (var progId = Registry.CurrentUser.CreateSubKey(ClassesKey + ProgId))
        {
            progId.SetValue(null, Strings.Shell_ImageType);
            using var icon = progId.CreateSubKey("DefaultIcon");
            icon.SetValue(null, $"\"{exe}\",0");
        }
        using (var command = Registry.CurrentUser.CreateSubKey(CommandKey))
            command.SetValue(null, OpenCommand(exe));
        // Listing the ProgID under each extension's OpenWithProgids offers it in "Open with"
        // without taking the extension's default program.
        foreach (string extension in PixelUtil.ImageExtensions)
        {
            using var progIds = Registry.CurrentUser.CreateSubKey(ClassesKey + extension + @"\OpenWithProgids");
            progIds.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
        NotifyShell();
    }

    public static void UnregisterOpenWith()
    {
        foreach (string extension in PixelUtil.ImageExtensions)
        {
            using var progIds = Registry.CurrentUser.OpenSubKey(ClassesKey + extension + @"\OpenWithProgids", writable: true);
            progIds?.DeleteValue(ProgId, throwOnMissingValue: false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + ProgId, throwOnMissingSubKey: false);
        NotifyShell();
    }

    /// <summary>
    /// After the program moved (an installer that put it elsewhere, a copied folder), points an
    /// existing autostart or "Open with" entry at this copy. Does nothing otherwise.
    /// </summary>
    public static void MigrateLegacyRegistration()
    {
        string? exe = Environment.ProcessPath;
        if (exe is null) return;

        using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
        {
            if (run?.GetValue(RunValue) is string autostart && !PointsAt(autostart, exe))
                SetAutostart(true);
        }
        using (var command = Registry.CurrentUser.OpenSubKey(CommandKey))
        {
            if (command?.GetValue(null) is string open && !PointsAt(open, exe))
                RegisterOpenWith();
        }
    }

    private static string OpenCommand(string exe) => $"\"{exe}\" \"%1\"";

    /// <summary>Whether a command line starts with the quoted path <paramref name="exe"/>.</summary>
    private static bool PointsAt(string commandLine, string exe) =>
        commandLine.StartsWith($"\"{exe}\"", StringComparison.OrdinalIgnoreCase);

    private static string AppPath() =>
        Environment.ProcessPath ?? throw new InvalidOperationException(Strings.Shell_NoAppPath);

    private static void NotifyShell() =>
        NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, 0, 0);
}
