/*
 * Declares the choice lists the settings use; SettingsStore's JsonStringEnumConverter writes them
 * by member name.
 */
namespace Caldevel.Settings;

public enum AppLanguage { System, Dutch, English }

public enum CaptureAction { Notify, OpenEditor, Nothing }

public enum ColorMode { System, Light, Dark }

public enum EditorCloseBehavior { Ask, CloseAll, KeepTabs }

public enum EditorLayout { Split, ThreeSplit, Single }

public enum SaveButtonChoice { SaveOnly, SaveAndCopy }
