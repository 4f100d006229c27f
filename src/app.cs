/*
 * Runs a tray program that wires the tray menu, global hotkeys, the capture coordinator, the
 * recorder and the update notifier together, and routes their requests to editor,
 * text-recognition, screencast, settings and history windows. Startup first handles maintenance
 * arguments, then the single-instance check, and only then loads settings and builds the services.
 * Later launches forward their arguments to the running instance, which replays them through
 * HandleArguments on the UI thread. Snipping spreads its state over several fields (countdown,
 * per-screen selection windows, window snapshot, target and completion callback); every entry
 * point checks them so that selections never overlap, and OnRegionSnipFinished resets them. Exit,
 * restart and update installation all pass through TryCloseAllWindows, which can refuse.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Caldevel.Capture;
using Caldevel.Editor;
using Caldevel.History;
using Caldevel.Infrastructure;
using Caldevel.Interop;
using Caldevel.Notifications;
using Caldevel.Recording;
using Caldevel.Resources;
using Caldevel.Settings;
using WinForms = System.Windows.Forms;

namespace Caldevel;

public partial class App : Application
{
    /// <summary>
    /// Non-null only in the primary instance that holds the lock; OnExit saves settings only while
    /// it is set, and Restart clears it after saving.
    /// </summary>
    private SingleInstance? _singleInstance;
    private TrayIcon? _tray;
    private Settings.SettingsWindow? _settingsWindow;
    private HistoryWindow? _historyWindow;
    private EditorShellWindow? _editorShell;
    /// <summary>
    /// Set while a delayed snip counts down; while it is set, new snip requests are dropped and
    /// Escape is bound to cancel it.
    /// </summary>
    private CountdownWindow? _snipCountdown;
    /// <summary>
    /// Holds one selection window per screen while a selection runs; a non-empty list means a
    /// selection is active.
    /// </summary>
    private readonly List<RegionCaptureWindow> _snipWindows = new();

    public static App Instance => (App)Current;

    public Settings.AppSettings Settings { get; private set; } = new();

    public Update.UpdateNotifier Updates { get; } = new();

    /// <summary>
    /// These are assigned only in OnStartup after the single-instance check, so on the maintenance
    /// and secondary-instance paths they stay null and OnExit must use null-conditional calls.
    /// </summary>
    internal CaptureCoordinator Capture { get; private set; } = null!;
    internal RecordingController Recorder { get; private set; } = null!;
    internal GlobalHotkeyHook HotkeyHook { get; private set; } = null!;

    /// <summary>
    /// Taken when a selection starts, then used to name the program under the chosen area.
    /// </summary>
    private List<SnappedWindow> _snipSnapshot = new();
    private SnipTarget _snipTarget = SnipTarget.Editor;
    /// <summary>
    /// Runs at most once when the current snip ends or is cancelled, through RunSnipFinished.
    /// </summary>
    private Action? _snipFinished;

    /// <summary>Was mit einem Schnipsel geschieht.</summary>
    private enum SnipTarget
    {
        /// <summary>Der Schnipsel öffnet sich im Editor.</summary>
        Editor,
        /// <summary>Der Text im Schnipsel wird erkannt.</summary>
        Ocr
    }

    /// <summary>Zwischenablage-Stand, der beim Öffnen aus der Zwischenablage übergangen wird.</summary>
    private uint? _ignoredClipboardSequence;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The system language covers the maintenance and secondary-instance paths that end before
        // the settings load. UiLanguage.Apply(Settings.Language) replaces it with the configured one.
        UiLanguage.Apply(AppLanguage.System);
        base.OnStartup(e);
        // Registered before any other work, so failures during maintenance arguments are logged as
        // well.
        DispatcherUnhandledException += OnUnhandledException;

        var args = e.Args;

        // Einmalige Wartung/Deinstallation ohne Tray, Einstellungen und Aufnahmeabhängigkeiten.
        if (HandleMaintenanceArguments(args))
        {
            // Shutdown does not end this method, so the return keeps the tray and services from
            // being created.
            Shutdown();
            return;
        }

        _singleInstance = new SingleInstance();
        if (!_singleInstance.TryAcquire())
        {
            // The running instance receives these arguments and handles them with isFirstStart
            // false, so no welcome balloon appears.
            SingleInstance.SendToPrimary(args);
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        WinForms.Application.EnableVisualStyles();
        try
        {
            ShellIntegration.MigrateLegacyRegistration();
        }
        catch (Exception)
        {
            // A failed migration must not prevent startup.
        }

        // Until this point Settings is a default instance; everything below reads the loaded
        // values.
        Settings = SettingsStore.Load();
        UiLanguage.Apply(Settings.Language);
        ThemeManager.Apply(Settings.ColorMode);

        Capture = new CaptureCoordinator(Dispatcher);
        Capture.ApplySettings(Settings);
        Capture.CaptureReceived += OnCaptureReceived;

        RecordingSession.CleanupTempFolder();
        Recorder = new RecordingController(Settings, Dispatcher);
        Recorder.StageChanged += OnRecordingStageChanged;
        Recorder.RecordingFinished += OpenScreencast;
        // The tray does not exist yet, so recorder notices raised before the next line would be
        // dropped by the null-conditional call.
        Recorder.Notify += (title, text) => _tray?.ShowBalloon(title, text);

        _tray = new TrayIcon();
        _tray.OpenFromClipboardRequested += OpenFromClipboard;
        _tray.OpenRequested += OpenCaldevel;
        _tray.OpenFileRequested += OpenFileWithDialog;
        _tray.SnipRequested += BeginRegionSnip;
        _tray.WindowSnipRequested += BeginWindowSnip;
        _tray.TextRecognitionRequested += () => BeginTextSnip();
        // The tray's delay menu starts from the stored delay, and each change is saved at once.
        _tray.SetCaptureDelay(Settings.CaptureDelaySeconds);
        _tray.CaptureDelayChanged += seconds =>
        {
            Settings.CaptureDelaySeconds = seconds;
            SettingsStore.Save(Settings);
        };
        // While idle the record item starts an MP4 recording; in any other stage the recorder's
        // TrayAction handles the click.
        _tray.RecordRequested += () =>
        {
            if (Recorder.Stage == RecordingStage.Idle) Recorder.Toggle(ScreencastFormat.Mp4);
            else Recorder.TrayAction();
        };
        _tray.GifRequested += () => Recorder.Toggle(ScreencastFormat.Gif);
        _tray.SettingsRequested += ShowSettings;
        _tray.HistoryRequested += ShowHistory;
        _tray.FoldersProvider = TrayFolders;
        _tray.ExitRequested += ExitApplication;
        // Pausing from the tray and recorder stage changes both recompute the same paused flag.
        _tray.PauseChanged += _ => UpdateCapturePaused();
        _tray.ApplyTheme(ThemeManager.IsDark);
        ThemeManager.Changed += () => _tray?.ApplyTheme(ThemeManager.IsDark);

        // Created after the tray and settings so ApplyHotkeys can bind the loaded gestures and
        // show their texts in the tray menu.
        HotkeyHook = new GlobalHotkeyHook(Dispatcher);
        ApplyHotkeys();

        // A null tag is passed when no update is available.
        Updates.AvailabilityChanged += (_, _) => _tray?.SetUpdateAvailable(Updates.Available?.Tag);
        Updates.Apply(Settings.CheckForUpdates, TimeSpan.FromHours(Settings.UpdateCheckHours));

        // The server starts only after all wiring is done; BeginInvoke moves each forwarded
        // argument set onto the UI thread.
        _singleInstance.StartServer(received => Dispatcher.BeginInvoke(() => HandleArguments(received, false)));
        HandleArguments(args, true);
    }

    private static bool HandleMaintenanceArguments(string[] args)
    {
        // Matching ignores case; if both options are given, only registration runs.
        if (args.Contains("--register-openwith", StringComparer.OrdinalIgnoreCase))
        {
            ShellIntegration.RegisterOpenWith();
            return true;
        }
        if (args.Contains("--unregister", StringComparer.OrdinalIgnoreCase))
        {
            ShellIntegration.UnregisterOpenWith();
            ShellIntegration.SetAutostart(false);
            return true;
        }
        return false;
    }

    private void HandleArguments(string[] args, bool isFirstStart)
    {
        // Übergebene Dateien öffnen; ohne Dateien und ohne --tray erscheint der Editor.
        var files = args.Where(arg => !arg.StartsWith("--", StringComparison.Ordinal)).ToArray();
        foreach (var file in files)
            OpenFile(file);

        // Only one of these runs: --updated wins over --settings, and the editor appears only when
        // neither is given and there are no files and no --tray.
        if (args.Contains("--updated", StringComparer.OrdinalIgnoreCase))
            _tray?.ShowBalloon(Strings.App_UpdatedTitle, string.Format(Strings.App_UpdatedText, Update.UpdateChecker.CurrentVersion));
        else if (args.Contains("--settings", StringComparer.OrdinalIgnoreCase))
            ShowSettings();
        else if (files.Length == 0 && !args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
        {
            // Beim ersten Start sagen wir, wie Caldevel erreichbar ist.
            if (isFirstStart)
            {
                // The balloon names the snip hotkey, or uses the no-hotkey text when the hook is
                // inactive or the gesture does not parse.
                var hotkey = HotkeyDisplay(Settings.SnipHotkey);
                _tray?.ShowBalloon(string.Format(Strings.App_ActiveTitle, "caldevel"),
                    hotkey is null ? Strings.App_ActiveTextNoHotkey : string.Format(Strings.App_ActiveText, hotkey));
            }
            if (_editorShell is not null)
                ShowEditor();
            else
                OpenBlankEditor();
        }
    }

    private void OnCaptureReceived(System.Windows.Media.Imaging.BitmapSource image)
    {
        // Capture actions other than these two open nothing here.
        switch (Settings.Action)
        {
            case CaptureAction.Notify:
                SnipToast.ShowFor(image, () => OpenEditor(image));
                break;
            case CaptureAction.OpenEditor:
                OpenEditor(image);
                break;
        }
    }

    public void OpenEditor(System.Windows.Media.Imaging.BitmapSource image, string? windowName = null) =>
        AddEditorTab(new EditorView(image, Settings, windowName: windowName));

    private void AddEditorTab(EditorView view)
    {
        // The shell is created lazily; its Closed handler clears the field, so the next tab builds
        // a new shell.
        if (_editorShell is null)
        {
            _editorShell = new EditorShellWindow(Settings);
            _editorShell.Closed += (_, _) => _editorShell = null;
        }
        _editorShell.AddTab(view);
        ShowEditor();
    }

    public void ShowEditor()
    {
        if (_editorShell is null) return;
        _editorShell.Show();
        BringToFront(_editorShell);
    }

    /// <summary>Wie <see cref="ShowEditor"/>, legt das leere Blatt aber an, wenn es keines gibt.</summary>
    private void OpenCaldevel()
    {
        if (_editorShell is not null)
            ShowEditor();
        else
            OpenBlankEditor();
    }

    /// <summary>Startet nach kurzer Wartezeit einen neuen Schnipsel ohne Countdown.</summary>
    public void StartNewSnip(Action? finished = null)
    {
        // Kurz warten, damit das aufrufende Fenster verschwunden ist, bevor das Bild entsteht.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The busy check runs when the timer fires, not when it is called; if a snip or recording
        // selection is active by then, the callback runs at once so the caller is not left
        // waiting.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_snipCountdown is not null || _snipWindows.Count > 0 || Recorder.Stage == RecordingStage.Selecting)
                finished?.Invoke();
            else
            {
                // This path always targets the editor and never uses the capture delay.
                _snipTarget = SnipTarget.Editor;
                _snipFinished = finished;
                BeginSnip(false);
            }
        };
        timer.Start();
    }

    public void BeginRegionSnip() => BeginDelayedSnip(pickWindow: false);
    public void BeginWindowSnip() => BeginDelayedSnip(pickWindow: true);

    public void BeginTextSnip(Action? finished = null)
    {
        // The same busy check as StartNewSnip, but applied immediately; the callback still runs so
        // the caller learns the request ended.
        if (_snipCountdown is not null || _snipWindows.Count > 0 || Recorder.Stage == RecordingStage.Selecting)
        {
            finished?.Invoke();
            return;
        }
        _snipFinished = finished;
        BeginDelayedSnip(pickWindow: false, target: SnipTarget.Ocr);
    }

    private void RunSnipFinished()
    {
        // The field is cleared before invoking, so a callback that starts another snip and stores
        // a new callback does not have it wiped.
        var finished = _snipFinished;
        _snipFinished = null;
        finished?.Invoke();
    }

    private void BeginDelayedSnip(bool pickWindow, SnipTarget target = SnipTarget.Editor)
    {
        // Läuft schon ein Countdown, bleibt dessen Ziel bestehen und die neue Anforderung entfällt.
        if (_snipCountdown is null && _snipWindows.Count == 0)
            _snipTarget = target;
        if (_snipCountdown is not null)
            return;

        var delay = Settings.CaptureDelaySeconds;
        // With no delay, or with selection windows already open, control goes straight to
        // BeginSnip, whose guard drops the request in the second case.
        if (delay <= 0 || _snipWindows.Count > 0)
        { BeginSnip(pickWindow); return; }

        var countdown = new CountdownWindow(delay);
        countdown.Elapsed += () =>
        {
            // The countdown is cleared first, otherwise BeginSnip's guard would see it and return
            // without starting.
            EndCountdown();
            // Etwas Zeit, damit das Countdown-Fenster nicht noch auf dem Bild steht.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) => { timer.Stop(); BeginSnip(pickWindow); };
            timer.Start();
        };
        // A cancelled countdown produces no snip but still runs the completion callback.
        countdown.Cancelled += () => { EndCountdown(); RunSnipFinished(); };
        // The field must be set before ApplyHotkeys so the Escape binding sees the countdown.
        _snipCountdown = countdown;
        ApplyHotkeys(); // Escape legt sich für die Zeit des Countdowns dazu – für die Aufnahme nicht.
        countdown.Start();
    }

    private void EndCountdown()
    {
        _snipCountdown = null;
        // Rebinding without the countdown removes the temporary Escape binding.
        ApplyHotkeys();
    }

    private void BeginSnip(bool pickWindow)
    {
        // Covers direct calls from the timers above, which may fire after another selection or a
        // recording selection has begun.
        if (_snipWindows.Count > 0 || _snipCountdown is not null || Recorder.Stage == RecordingStage.Selecting)
            return;

        // The cursor is read before any selection window appears, so the window under it can be
        // activated below.
        NativeMethods.GetCursorPos(out var cursor);
        var cursorPoint = new System.Drawing.Point(cursor.X, cursor.Y);
        _snipSnapshot = PhysicalWindow.Snapshot(true);

        // Window bounds are offered only in window-pick mode; null lets the user draw a free
        // region.
        var pickableWindows = pickWindow ? _snipSnapshot.Select(w => w.Bounds).ToList() : null;

        // ToList grabs every screen before the loop shows the first selection window, so no screen
        // image contains a selection window.
        foreach (var (screen, image) in WinForms.Screen.AllScreens
                     .Select(s => (s, image: ScreenGrabber.Capture(s.Bounds))).ToList())
        {
            var window = new RegionCaptureWindow(screen, image, pickableWindows, Settings.ShowMagnifier);
            window.Finished += OnRegionSnipFinished;
            _snipWindows.Add(window);
            window.Show();
        }

        // The screen under the cursor gets focus; otherwise the first screen does, and with no
        // screens nothing is activated.
        var active = _snipWindows.FirstOrDefault(w => w.ContainsCursor(cursorPoint)) ?? _snipWindows.FirstOrDefault();
        active?.Activate();
        active?.Focus();

        // Während der Auswahl gehen Tasten über den globalen Hook an das Auswahlfenster unter dem
        // Mauszeiger: Escape bricht ab, Enter wählt den ganzen Bildschirm.
        var hook = HotkeyHook;
        // While the hook is active, key presses go to OnRegionSnipKey until OnRegionSnipFinished
        // clears Capture.
        if (hook is { IsActive: true })
            hook.Capture = OnRegionSnipKey;
    }

    private void OnRegionSnipKey(HotkeyGesture pressed)
    {
        NativeMethods.GetCursorPos(out var cursor);
        var cursorPoint = new System.Drawing.Point(cursor.X, cursor.Y);

        var window = _snipWindows.FirstOrDefault(w => w.ContainsCursor(cursorPoint)) ?? _snipWindows.FirstOrDefault();
        // Only unmodified keys count; Shift+Escape or Ctrl+Enter are ignored, as are all keys
        // other than Escape and Enter.
        if (window is null || pressed.Modifiers != ModifierKeys.None)
            return;

        if (pressed.Key == Key.Escape)
            window.Cancel();
        else if (pressed.Key == Key.Enter)
            window.SelectWholeScreen();
    }

    private void OnRegionSnipFinished(System.Windows.Media.Imaging.BitmapSource? image)
    {
        // Key capture is released before anything else so hotkeys work again even if later steps
        // fail.
        if (HotkeyHook is not null)
            HotkeyHook.Capture = null;

        // Die Auswahl vor dem Schließen merken.
        var selectedArea = _snipWindows.Select(w => w.SelectedArea).FirstOrDefault(a => a.HasValue);
        // Each window is unsubscribed before it closes, so one that raises Finished while closing
        // cannot re-enter this handler.
        foreach (var window in _snipWindows)
        { window.Finished -= OnRegionSnipFinished; window.Close(); }
        _snipWindows.Clear();

        // Shared snip state is copied and reset before the callback runs, so a callback that
        // starts a new snip starts from clean fields.
        var snapshot = _snipSnapshot;
        _snipSnapshot = new List<SnappedWindow>();
        var target = _snipTarget;
        _snipTarget = SnipTarget.Editor;

        RunSnipFinished();

        // A text-recognition snip opens only the result window and never the editor; a null image
        // opens nothing.
        if (image is not null && target == SnipTarget.Ocr)
        {
            BringToFront(OcrResultWindow.Open(image));
            return;
        }

        if (image is not null)
            OpenEditor(image, selectedArea is { } a ? PhysicalWindow.ProgramNameAt(snapshot, a) : null);
    }

    // --- global hotkeys ---

    /// <summary>Der Anzeigetext eines Kürzels, oder null, wenn der Hook nicht aktiv oder das Kürzel ungültig ist.</summary>
    private string? HotkeyDisplay(string hotkey) =>
        HotkeyHook is { IsActive: true } && HotkeyGesture.TryParse(hotkey, out var gesture)
            ? gesture.DisplayText : null;

    private void ApplyHotkeys()
    {
        if (HotkeyHook is not null)
        {
            // A fresh dictionary is built on each call. TryAdd keeps the first binding for a
            // duplicate gesture: if the snip and OCR hotkeys parse to the same gesture, the snip
            // wins.
            var bindings = new Dictionary<HotkeyGesture, Action>();
            Bind(Settings.SnipHotkey, BeginRegionSnip);
            Bind(Settings.WindowHotkey, BeginWindowSnip);
            Bind(Settings.RecordHotkey, () => Recorder.Toggle(ScreencastFormat.Mp4));
            Bind(Settings.GifHotkey, () => Recorder.Toggle(ScreencastFormat.Gif));
            Bind(Settings.ClipboardHotkey, OpenFromClipboard);
            Bind(Settings.OcrHotkey, () => BeginTextSnip());
            // Escape legt sich nur für die Zeit des Countdowns dazu (ApplyHotkeys läuft beim Ein- und Ausstieg neu).
            if (_snipCountdown is { } countdown)
                bindings[new HotkeyGesture(ModifierKeys.None, Key.Escape)] = countdown.Cancel;
            // The whole binding set is replaced, so gestures removed from settings stop working.
            HotkeyHook.Bindings = bindings;

            void Bind(string hotkey, Action action)
            {
                if (HotkeyGesture.TryParse(hotkey, out var gesture))
                    bindings.TryAdd(gesture, action);
            }
        }

        // The tray texts update even without a hook; HotkeyDisplay then yields null for each of
        // them.
        _tray?.SetHotkeys(
            HotkeyDisplay(Settings.SnipHotkey), HotkeyDisplay(Settings.WindowHotkey), HotkeyDisplay(Settings.RecordHotkey),
            HotkeyDisplay(Settings.GifHotkey), HotkeyDisplay(Settings.ClipboardHotkey), HotkeyDisplay(Settings.OcrHotkey));
    }

    // --- recording ---

    public void StartRecording()
    {
        if (Recorder.Stage == RecordingStage.Idle)
            Recorder.Toggle();
    }

    public void StopRecording()
    {
        if (Recorder.Stage is RecordingStage.Recording or RecordingStage.Paused)
            Recorder.Toggle();
    }

    private void OnRecordingStageChanged(RecordingStage stage)
    {
        // Any stage not listed, such as selecting, gets the cancel label.
        var recordLabel = stage switch
        {
            RecordingStage.Idle => null,
            RecordingStage.Recording or RecordingStage.Paused => Strings.Recording_Stop,
            RecordingStage.Finishing => Strings.Recording_Finishing,
            _ => Strings.Recording_CancelTray
        };
        // The second argument is true only while recording or paused.
        _tray?.SetRecordItem(recordLabel,
            stage is RecordingStage.Recording or RecordingStage.Paused);
        UpdateCapturePaused();
    }

    private void UpdateCapturePaused() =>
        Capture.Paused = (_tray?.IsPaused ?? false) || Recorder.Stage != RecordingStage.Idle;

    private void OpenScreencast(string path, ScreencastFormat? format, string windowName)
    {
        var window = new ScreencastWindow(path, Settings, format, windowName);
        window.Show();
        BringToFront(window);
    }

    public void IgnoreCurrentClipboard()
        => _ignoredClipboardSequence = NativeMethods.GetClipboardSequenceNumber();

    public void OpenFromClipboard()
    {
        // The clipboard sequence number changes on every clipboard update, so an unchanged number
        // means the content marked by IgnoreCurrentClipboard is still there and a blank sheet
        // opens instead.
        var sequence = NativeMethods.GetClipboardSequenceNumber();
        var image = _ignoredClipboardSequence == sequence
            ? null
            : ClipboardImageReader.TryRead(true);
        if (image is null)
        {
            OpenBlankEditor();
            return;
        }
        OpenEditor(image);
    }

    public void OpenBlankEditor() => AddEditorTab(CreateBlankEditor());

    public EditorView CreateBlankEditor()
    {
        // The 1280×720 BGRA sheet has a stride of 5120 bytes and a buffer of 3,686,400 bytes; all
        // bytes are zero, so every pixel has alpha 0.
        const int width = 1280, height = 720, stride = width * 4;
        var blank = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, new byte[stride * height], stride);
        return new EditorView(blank, Settings, true);
    }

    public void OpenFile(string path)
    {
        // Any load or editor error shows a warning with the file name and message instead of
        // propagating, so one bad file among several arguments does not stop the rest.
        try
        {
            OpenEditor(Infrastructure.PixelUtil.LoadFile(path));
        }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(Strings.Common_CannotOpenFile, Path.GetFileName(path), ex.Message),
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenFileWithDialog()
    {
        var path = PickImageFile();
        if (path is not null)
            OpenFile(path);
    }

    /// <summary>Lässt eine Bilddatei wählen; der Dialog beginnt im Screenshot-Ordner oder in den Bildern.</summary>
    public string? PickImageFile(System.Windows.Window? owner = null)
    {
        // The dialog starts in the screenshots folder, or in Pictures when that folder is null.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.App_OpenImageTitle,
            Filter = Strings.App_OpenImageFilter,
            InitialDirectory = CaptureCoordinator.ScreenshotsFolder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        // With an owner the dialog is modal to that window; a cancelled dialog returns null.
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true
            ? dialog.FileName : null;
    }

    public void ShowSettings()
    {
        // Only one settings window exists; a repeat call brings the existing one forward without
        // rebuilding it.
        if (_settingsWindow is null)
        {
            _settingsWindow = new Settings.SettingsWindow(Settings);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        BringToFront(_settingsWindow);
    }

    public void ShowHistory(bool images)
    {
        if (_historyWindow is null)
        {
            // A repeat call switches the open history window's view instead of opening a second
            // one.
            _historyWindow = new HistoryWindow(images);
            _historyWindow.Closed += (_, _) => _historyWindow = null;
            _historyWindow.Show();
        }
        else
            _historyWindow.ShowImages(images);
        BringToFront(_historyWindow);
    }

    /// <summary>Der Ordner für Schnipsel: der eingestellte oder zuletzt benutzte, sonst die Bilder.</summary>
    public string SnipFolder =>
        ExistingFolder(Settings.SnipSaveFolder, Settings.LastSaveFolder)
        ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    /// <summary>
    /// Uses the configured folder, then the last used one, otherwise a caldevel folder under
    /// Videos.
    /// </summary>
    public string VideoFolder =>
        ExistingFolder(Settings.VideoSaveFolder, Settings.LastVideoFolder)
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "caldevel");

    private static string? ExistingFolder(params string?[] folders) =>
        folders.FirstOrDefault(folder => folder is { Length: > 0 } && Directory.Exists(folder));

    /// <summary>
    /// The screenshots entry has a null path when that folder is missing.
    /// </summary>
    private IReadOnlyList<(string Label, string? Path)> TrayFolders() =>
    [
        (Strings.App_FolderScreenshots, ExistingFolder(CaptureCoordinator.ScreenshotsFolder)),
        (Strings.Common_Snips, SnipFolder),
        ("Screencasts", VideoFolder),
    ];

    public void ShowBalloon(string title, string text) => _tray?.ShowBalloon(title, text);

    public void SaveSettings()
    {
        // Settings are stored first, then reapplied to theme, capture, hotkeys and the update
        // schedule.
        SettingsStore.Save(Settings);
        ThemeManager.Apply(Settings.ColorMode);
        Capture.ApplySettings(Settings);
        ApplyHotkeys();
        Updates.Apply(Settings.CheckForUpdates, TimeSpan.FromHours(Settings.UpdateCheckHours));
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        // Setting and clearing Topmost around Activate pulls the window in front without leaving
        // it always on top.
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;
        window.Focus();
    }

    private void ExitApplication()
    {
        if (TryCloseAllWindows())
            Shutdown();
    }

    /// <summary>
    /// Schließt alle Fenster. Gibt false zurück, wenn noch eine Aufnahme läuft oder der Editor
    /// das Schließen ablehnt.
    /// </summary>
    private bool TryCloseAllWindows()
    {
        // An active recording blocks exit with a notice; nothing is closed.
        if (Recorder.Stage != RecordingStage.Idle)
        {
            MessageBox.Show(Strings.App_ScreencastRunning, "caldevel", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // The editor closes first, since it can refuse, and a refusal stops everything.
        if (_editorShell is not null && !_editorShell.CloseAll())
            return false;
        // The window list is copied because each Close changes Application.Windows.
        foreach (var window in Application.Current.Windows.Cast<Window>().ToList())
            window.Close();
        // This is true only when the shell's Closed handler has set _editorShell to null and no
        // other window (an unsaved screencast) refused to close. Otherwise the exit or restart is
        // abandoned, since Shutdown would close that window regardless of its answer.
        return _editorShell is null && Windows.Count == 0;
    }

    public void Restart()
    {
        // If the process path is unknown, the method returns after the windows have already
        // closed, without restarting.
        if (!TryCloseAllWindows())
            return;
        var exe = Environment.ProcessPath;
        if (exe is null)
            return;
        SettingsStore.Save(Settings);
        // Save first and release the single-instance lock so the new process can take it over.
        _singleInstance?.Dispose();
        _singleInstance = null;
        try
        {
            // The new process starts with --settings, so HandleArguments opens the settings window
            // there.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--settings")
            {
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(Strings.App_RestartFailed, ex.Message), "caldevel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Shutdown runs even when the new process failed to start.
        Shutdown();
    }

    /// <summary>Startet die Setup-Datei und beendet Caldevel, damit sie die Programmdateien ersetzen kann.</summary>
    public void InstallUpdate(string installerPath)
    {
        if (!TryCloseAllWindows()) return;
        // The app shuts down only if the installer started; on failure it stays running, with its
        // windows already closed.
        try { Update.UpdateInstaller.Start(installerPath); }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(Strings.App_InstallerFailed, ex.Message), "caldevel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Skipped on the maintenance path, in secondary instances and after Restart, which saved
        // before clearing the field.
        if (_singleInstance is not null)
            SettingsStore.Save(Settings);
        Capture?.Dispose();
        HotkeyHook?.Dispose();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // Each entry gets an ISO 8601 timestamp; failures while logging are ignored so the
            // message box still appears.
            File.AppendAllText(Path.Combine(SettingsStore.Folder, "error.log"),
                $"{DateTime.Now:O}\n{e.Exception}\n\n");
        }
        catch (Exception) { }
        MessageBox.Show(string.Format(Strings.App_UnhandledError, e.Exception.Message),
            "caldevel", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the tray program running.
        e.Handled = true;
    }
}
