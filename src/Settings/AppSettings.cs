/*
 * Holds every user setting as a mutable object, with its defaults in the property initializers.
 * SettingsStore serializes it to JSON. On load, SettingsStore clamps the capture delay, the update
 * interval and the capture bar's float position into range. StyleFor hands out each tool's style
 * from ToolStyles and creates a default entry on first use, so callers edit the stored object.
 */
using System.Windows.Controls;
using Caldevel.Editor;
using Caldevel.Upload;

namespace Caldevel.Settings;

/// <summary>Everything the user can set, stored as settings.json by <see cref="SettingsStore"/>.</summary>
public sealed class AppSettings
{
    public AppLanguage Language { get; set; } = AppLanguage.System;
    public ColorMode ColorMode { get; set; } = ColorMode.System;

    // Automatic capture: new images on the clipboard or in the Screenshots folder.
    public bool WatchClipboard { get; set; } = true;
    public bool OnlyFromSnippingTool { get; set; }
    public bool WatchScreenshotsFolder { get; set; }
    public CaptureAction Action { get; set; } = CaptureAction.Notify;
    /// <summary>
    /// Load clamps this to 0 through 60, so a hand-edited 90 comes back as 60.
    /// </summary>
    public int CaptureDelaySeconds { get; set; }
    public bool ShowMagnifier { get; set; } = true;

    public string SnipHotkey { get; set; } = "PrintScreen";
    public string WindowHotkey { get; set; } = string.Empty;
    public string RecordHotkey { get; set; } = string.Empty;
    public string GifHotkey { get; set; } = string.Empty;
    public string ClipboardHotkey { get; set; } = string.Empty;
    public string OcrHotkey { get; set; } = string.Empty;

    public bool CheckForUpdates { get; set; } = true;
    /// <summary>
    /// Load clamps this to 1 through 24, so a stored 0 becomes 1 and 48 becomes 24.
    /// </summary>
    public int UpdateCheckHours { get; set; } = 24;

    // Null folders mean "ask every time"; null templates give the default name.
    public string? SnipSaveFolder { get; set; }
    public string? VideoSaveFolder { get; set; }
    public string? LastSaveFolder { get; set; }
    public string? LastVideoFolder { get; set; }
    public string? SnipFileNameTemplate { get; set; }
    public string? VideoFileNameTemplate { get; set; }
    public SaveButtonChoice SaveButton { get; set; } = SaveButtonChoice.SaveOnly;
    public UploaderConfig? Uploader { get; set; }

    public bool RecordSystemAudio { get; set; } = true;
    public bool RecordMicrophone { get; set; }
    public bool RecordShowCursor { get; set; } = true;
    public bool RecordHighlightClicks { get; set; }
    public int RecordFps { get; set; } = 30;
    public int GifFps { get; set; } = 10;
    public int GifMaxWidth { get; set; } = 800;

    // Editor
    public EditorLayout EditorLayout { get; set; } = EditorLayout.Split;
    public EditorCloseBehavior EditorCloseBehavior { get; set; } = EditorCloseBehavior.Ask;
    public ToolKind LastTool { get; set; } = ToolKind.Rectangle;
    public bool StraightHighlight { get; set; }
    public bool ShowRulers { get; set; }
    public List<string> RecentEmoji { get; set; } = [];
    public Dictionary<ToolKind, StyleSet> ToolStyles { get; set; } = [];

    public Dock ToolbarPosition { get; set; } = Dock.Top;
    public bool ToolbarLocked { get; set; } = true;
    public List<string> ToolbarOrder { get; set; } = [];
    public List<string> SplitToolbarOrder { get; set; } = [];
    public List<string> ToolbarHidden { get; set; } = [];
    public Dock CaptureBarPosition { get; set; } = Dock.Left;
    public bool CaptureBarFloating { get; set; } = true;
    /// <summary>
    /// Load clamps both float coordinates to 0 through 1, so a stored -0.2 becomes 0 and 1.5
    /// becomes 1.
    /// </summary>
    public double CaptureBarFloatX { get; set; }
    public double CaptureBarFloatY { get; set; } = 0.5;
    public bool CaptureBarFloatLocked { get; set; }

    /// <summary>The tool's live style; changes to it are what the next shape of that tool gets.</summary>
    public StyleSet StyleFor(ToolKind tool)
    {
        // TryGetValue misses only on a tool's first call. The default is then written into
        // ToolStyles before it is returned, so every later call gives that same instance and edits
        // to it are saved with the settings.
        if (!ToolStyles.TryGetValue(tool, out var style))
            ToolStyles[tool] = style = StyleSet.DefaultFor(tool);
        return style;
    }
}
