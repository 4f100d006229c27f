using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caldevel.Settings;

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON in the per-user data folder.</summary>
public static partial class SettingsStore
{
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Caldevel");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Never throws: a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            settings = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new()
                : new();
        }
        catch (Exception)
        {
            settings = new();
        }
        // The tray's delay controls and the settings sliders throw on values outside their range.
        settings.CaptureDelaySeconds = Math.Clamp(settings.CaptureDelaySeconds, 0, 60);
        settings.UpdateCheckHours = Math.Clamp(settings.UpdateCheckHours, 1, 24);
        settings.CaptureBarFloatX = Math.Clamp(settings.CaptureBarFloatX, 0, 1);
        settings.CaptureBarFloatY = Math.Clamp(settings.CaptureBarFloatY, 0, 1);
        return settings;
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Folder);
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
        File.Move(temp, FilePath, overwrite: true);
    }
}
