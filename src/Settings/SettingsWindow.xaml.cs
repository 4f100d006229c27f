/*
 * Shows and edits the app's settings: it copies an AppSettings into the controls when opened and
 * on reset, keeps pending choices (hotkeys, save folders, uploader, editor reset) in fields, and
 * writes everything back to the same AppSettings instance only in Save_Click, which then saves,
 * closes and may offer a restart; Cancel just closes. Hotkeys are recorded by giving the app's
 * hotkey hook a capture callback while one button is listening, and StopListening removes it again
 * on reset, save, tab switch, deactivation and close. The update tab fetches releases under a
 * cancellable token kept in _updateCts, renders their notes as a flow document, and can download
 * and start an installer. An uploader configuration can be imported from a file and tested by
 * uploading a generated image.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Caldevel.Editor;
using Caldevel.Capture;
using Caldevel.Infrastructure;
using Caldevel.Resources;
using Caldevel.Update;
using Caldevel.Upload;
using Microsoft.Win32;

namespace Caldevel.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Hint shown while no key is being recorded; StopListening puts it back after each recording.
    /// </summary>
    private static string HotkeyHintText => Strings.Settings_HotkeyHint;

    /// <summary>De acties, zoals de hotkey-niet-beschikbaar-melding ze noemt.</summary>
    private static readonly Dictionary<string, string> HotkeyNames = new()
    {
        ["Snip"] = Strings.Settings_HotkeyNameSnip,
        ["Window"] = Strings.Settings_HotkeyNameWindow,
        ["Record"] = Strings.Settings_HotkeyNameRecord,
        ["Gif"] = Strings.Settings_HotkeyNameGif,
        ["Clipboard"] = Strings.Settings_HotkeyNameClipboard,
        ["Ocr"] = Strings.Settings_OcrHotkey,
    };

    /// <summary>
    /// The instance handed in by the caller; only Save_Click writes to it, so closing without
    /// saving leaves it as it was.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Pending hotkey text per action id ("Snip", "Window", …); the ids match those of
    /// _hotkeyButtons and HotkeyNames, and an empty string means no hotkey.
    /// </summary>
    private readonly Dictionary<string, string> _hotkeys;
    /// <summary>
    /// Action id to the button that shows its hotkey; the same ids are the Tag of the hotkey and
    /// clear buttons in the XAML.
    /// </summary>
    private readonly Dictionary<string, Button> _hotkeyButtons;
    /// <summary>
    /// Id of the action whose key is being recorded, or null; it is non-null only between
    /// HotkeyButton_Click and StopListening, while the hook's Capture points at OnHotkeyPressed.
    /// </summary>
    private string? _listeningFor;
    /// <summary>
    /// Pending save folder for snips; null or empty means ask every time.
    /// </summary>
    private string? _snipFolder;
    /// <summary>
    /// Pending save folder for videos, with the same null-or-empty rule as _snipFolder.
    /// </summary>
    private string? _videoFolder;
    /// <summary>De uploader: null als er geen is.</summary>
    private UploaderConfig? _uploader;
    /// <summary>De bewerker-opties zijn teruggezet: bij opslaan wissen we de toolstijlen, zodat
    /// ze net als de rest terugvallen op de standaardwaarden.</summary>
    private bool _resetEditor;
    /// <summary>
    /// Set by the first update check, so selecting the update tab only checks automatically once
    /// per window.
    /// </summary>
    private bool _updateChecked;
    /// <summary>
    /// Newer release with an installer found by ShowReleases; Update_Click does nothing while it is
    /// null.
    /// </summary>
    private ReleaseInfo? _update;
    /// <summary>
    /// Token source of the running check or download; the Closed handler cancels it, and each
    /// finally block only clears it while it is still its own.
    /// </summary>
    private CancellationTokenSource? _updateCts;

    public SettingsWindow(AppSettings settings)
    {
        // Named controls exist only after InitializeComponent, so everything below depends on it
        // running first.
        InitializeComponent();
        ThemeManager.Attach(this);
        _settings = settings;

        Title = string.Format(Strings.Settings_WindowTitle, "caldevel");
        FolderText.Text = CaptureCoordinator.ScreenshotsFolder ?? Strings.Settings_ScreenshotsFolderMissing;
        AutostartBox.IsChecked = ShellIntegration.IsAutostartEnabled();
        OpenWithBox.IsChecked = ShellIntegration.IsOpenWithRegistered();
        // The snipping-tool option only applies while the clipboard is watched; LoadFrom also sets
        // IsEnabled itself, because no Checked or Unchecked event fires when IsChecked keeps its
        // value.
        WatchClipboardBox.Checked += (_, _) => OnlySnippingToolBox.IsEnabled = true;
        WatchClipboardBox.Unchecked += (_, _) => OnlySnippingToolBox.IsEnabled = false;

        // Import and remove change only this field; Save_Click assigns it back to the settings.
        _uploader = settings.Uploader;
        ShowUploader();

        // Created empty and filled by LoadFrom, which needs both dictionaries, so they must exist
        // before the call below.
        _hotkeys = new Dictionary<string, string>();
        _hotkeyButtons = new Dictionary<string, Button>
        {
            ["Snip"] = SnipHotkeyButton,
            ["Window"] = WindowHotkeyButton,
            ["Record"] = RecordHotkeyButton,
            ["Gif"] = GifHotkeyButton,
            ["Clipboard"] = ClipboardHotkeyButton,
            ["Ocr"] = OcrHotkeyButton,
        };

        // Without an active hook the hint says so, and HotkeyButton_Click then refuses to start
        // recording.
        HotkeyHint.Text = App.Instance.HotkeyHook?.IsActive ?? false
            ? HotkeyHintText
            : Strings.Settings_HookFailed;
        // Losing focus ends recording, so keys pressed in another window are not taken as a new
        // hotkey.
        Deactivated += (_, _) => StopListening();
        App.Instance.Updates.AvailabilityChanged += OnUpdateAvailabilityChanged;
        // Ends recording, cancels a running check or download, and unsubscribes from the app-wide
        // update event so it no longer calls into the closed window.
        Closed += (_, _) =>
        {
            StopListening();
            _updateCts?.Cancel();
            App.Instance.Updates.AvailabilityChanged -= OnUpdateAvailabilityChanged;
        };

        // Shows the app-wide update state right away, before this window has checked anything
        // itself.
        ShowUpdateBadge();
        CurrentVersionText.Text = string.Format(Strings.Settings_InstalledVersion, UpdateChecker.CurrentVersion);
        // Runs after both dictionaries are set up, because it writes _hotkeys and indexes
        // _hotkeyButtons.
        LoadFrom(settings);

        // Standaard past het venster zelf niet op een klein of op-/uitschakelend scherm:
        // de tabs blijven dan bruikbaar met scroll in plaats van buiten beeld te vallen.
        MaxHeight = SystemParameters.WorkArea.Height;
    }

    /// <summary>Vult alle tabbladen vanuit de opgegeven instellingen.</summary>
    private void LoadFrom(AppSettings settings)
    {
        WatchClipboardBox.IsChecked = settings.WatchClipboard;
        OnlySnippingToolBox.IsChecked = settings.OnlyFromSnippingTool;
        // Set directly as well as through the Checked handlers, since an unchanged IsChecked
        // raises no event.
        OnlySnippingToolBox.IsEnabled = settings.WatchClipboard;
        WatchFolderBox.IsChecked = settings.WatchScreenshotsFolder;
        ActionNotifyRadio.IsChecked = settings.Action == CaptureAction.Notify;
        ActionOpenRadio.IsChecked = settings.Action == CaptureAction.OpenEditor;
        ActionNothingRadio.IsChecked = settings.Action == CaptureAction.Nothing;
        StraightHighlightBox.IsChecked = settings.StraightHighlight;
        ColorModeLightRadio.IsChecked = settings.ColorMode == ColorMode.Light;
        ColorModeDarkRadio.IsChecked = settings.ColorMode == ColorMode.Dark;
        ColorModeSystemRadio.IsChecked = settings.ColorMode == ColorMode.System;
        LayoutSplitRadio.IsChecked = settings.EditorLayout == EditorLayout.Split;
        LayoutThreeSplitRadio.IsChecked = settings.EditorLayout == EditorLayout.ThreeSplit;
        LayoutSingleRadio.IsChecked = settings.EditorLayout == EditorLayout.Single;
        CloseAskRadio.IsChecked = settings.EditorCloseBehavior == EditorCloseBehavior.Ask;
        CloseAllRadio.IsChecked = settings.EditorCloseBehavior == EditorCloseBehavior.CloseAll;
        CloseKeepRadio.IsChecked = settings.EditorCloseBehavior == EditorCloseBehavior.KeepTabs;
        // Docked side radios are only checked when the bar is not floating; when floating only the
        // float radio is checked, and Save_Click then leaves the stored side alone.
        var docked = !settings.CaptureBarFloating;
        CaptureBarLeftRadio.IsChecked = docked && settings.CaptureBarPosition == Dock.Left;
        CaptureBarRightRadio.IsChecked = docked && settings.CaptureBarPosition == Dock.Right;
        CaptureBarTopRadio.IsChecked = docked && settings.CaptureBarPosition == Dock.Top;
        CaptureBarBottomRadio.IsChecked = docked && settings.CaptureBarPosition == Dock.Bottom;
        CaptureBarFloatRadio.IsChecked = settings.CaptureBarFloating;
        AutoUpdateCheckBox.IsChecked = settings.CheckForUpdates;
        // A stored interval above the slider's Maximum shows as Maximum, and Save_Click writes
        // that clamped value back.
        UpdateIntervalSlider.Value = Math.Min(settings.UpdateCheckHours, UpdateIntervalSlider.Maximum);
        // Called directly because ValueChanged does not fire when the slider already had this
        // value.
        ShowUpdateInterval();
        MagnifierBox.IsChecked = settings.ShowMagnifier;
        _snipFolder = settings.SnipSaveFolder;
        _videoFolder = settings.VideoSaveFolder;
        ShowSaveFolders();
        SnipTemplateBox.Text = settings.SnipFileNameTemplate ?? string.Empty;
        VideoTemplateBox.Text = settings.VideoFileNameTemplate ?? string.Empty;
        ShowTemplatePreviews();
        SaveAndCopyRadio.IsChecked = settings.SaveButton == SaveButtonChoice.SaveAndCopy;
        // Every value other than SaveAndCopy shows as save-only, matching the two choices
        // Save_Click can write.
        SaveOnlyRadio.IsChecked = settings.SaveButton != SaveButtonChoice.SaveAndCopy;
        // Every id is overwritten, so loading a fresh AppSettings on reset also puts back the
        // default hotkeys.
        _hotkeys["Snip"] = settings.SnipHotkey;
        _hotkeys["Window"] = settings.WindowHotkey;
        _hotkeys["Record"] = settings.RecordHotkey;
        _hotkeys["Gif"] = settings.GifHotkey;
        _hotkeys["Clipboard"] = settings.ClipboardHotkey;
        _hotkeys["Ocr"] = settings.OcrHotkey;
        foreach (var id in _hotkeys.Keys)
        {
            ShowHotkey(id);
        }

        SystemAudioBox.IsChecked = settings.RecordSystemAudio;
        MicrophoneBox.IsChecked = settings.RecordMicrophone;
        ShowCursorBox.IsChecked = settings.RecordShowCursor;
        HighlightClicksBox.IsChecked = settings.RecordHighlightClicks;
        // A stored rate outside the list is added at the end; for example 24 gives 15, 30, 60, 24
        // with 24 selected.
        FillChoices(VideoFpsCombo, [15, 30, 60], settings.RecordFps, fps => string.Format(Strings.Settings_Fps, fps));
        FillChoices(GifFpsCombo, [5, 10, 15, 20, 25], settings.GifFps, fps => string.Format(Strings.Settings_Fps, fps));
        // Width 0 stands for keeping the original width and gets its own label.
        FillChoices(GifWidthCombo, [0, 1920, 1280, 960, 800, 640, 480], settings.GifMaxWidth,
            width => width == 0 ? Strings.Settings_OriginalWidth : string.Format(Strings.Settings_MaxWidth, width));
        // The language enum goes through FillChoices as int, and Save_Click casts it back.
        FillChoices(LanguageCombo, [(int)AppLanguage.System, (int)AppLanguage.Dutch, (int)AppLanguage.English], (int)settings.Language,
            value => (AppLanguage)value switch
            {
                AppLanguage.Dutch => "Nederlands",
                AppLanguage.English => "English",
                _ => Strings.Settings_LanguageAutomatic,
            });
    }

    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Recording stops first so the button being recorded is restored before LoadFrom
        // overwrites all hotkeys.
        StopListening();
        // Only the controls and pending fields get the defaults; nothing reaches the settings
        // until Save.
        LoadFrom(new AppSettings());
        // Makes Save_Click also reset the editor state that has no control on these tabs.
        _resetEditor = true;
        ResetStatus.Visibility = Visibility.Visible;
    }

    /// <summary>Vult een lijstje met keuzes; is de huidige waarde er niet tussen,
    ///         dan komt hij ook in beeld.</summary>
    private static void FillChoices(ComboBox combo, int[] values, int current, Func<int, string> label)
    {
        combo.Items.Clear();
        // Appending keeps the listed order and adds the current value last, so the stored value is
        // always selectable.
        foreach (var value in values.Contains(current) ? values : values.Append(current).ToArray())
        {
            // Tag holds the plain int that SelectedValue reads back; Content is only the label.
            var item = new ComboBoxItem { Content = label(value), Tag = value };
            combo.Items.Add(item);
            if (value == current)
            {
                combo.SelectedItem = item;
            }
        }
    }

    private void UpdateInterval_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ShowUpdateInterval();
    }

    private void ShowUpdateInterval()
    {
        // The ValueChanged handler can run while the XAML is still loading, before this text block
        // has been assigned.
        if (UpdateIntervalText is null)
        {
            return;
        }

        // The slider value is truncated to whole hours; exactly 1 uses the singular text.
        var hours = (int)UpdateIntervalSlider.Value;
        UpdateIntervalText.Text = hours == 1 ? Strings.Settings_EveryHour : string.Format(Strings.Settings_EveryHours, hours);
    }

    /// <summary>De gekozen waarde uit <paramref name="combo"/>, of <paramref name="fallback"/> als er niets gekozen is.</summary>
    private static int SelectedValue(ComboBox combo, int fallback)
    {
        // Returns the fallback when nothing is selected or the item's Tag is not an int.
        return combo.SelectedItem is ComboBoxItem { Tag: int value } ? value : fallback;
    }

    private void ShowHotkey(string id)
    {
        // Text that does not parse as a gesture is shown with the no-hotkey label.
        _hotkeyButtons[id].Content = HotkeyGesture.TryParse(_hotkeys[id], out var gesture)
            ? gesture.DisplayText
            : Strings.Settings_NoHotkeyShort;
    }

    private void HotkeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Recording needs an active hook and the button's Tag as the action id; otherwise the
        // click is ignored.
        var hook = App.Instance.HotkeyHook;
        if (hook is not { IsActive: true } ||
            sender is not FrameworkElement { Tag: string id })
        {
            return;
        }

        // Ends any earlier recording first, restoring that button's text, before starting on this
        // id.
        StopListening();
        _listeningFor = id;
        // From here the hook hands each pressed combination to OnHotkeyPressed until StopListening
        // sets Capture to null.
        hook.Capture = OnHotkeyPressed;
        _hotkeyButtons[id].Content = Strings.Settings_PressKey;
        HotkeyHint.Text = Strings.Settings_PressKeyHint;
    }

    /// <summary>Ontvangt de sneltoets die de gebruiker indrukt, of Escape om af te sluiten.</summary>
    private void OnHotkeyPressed(HotkeyGesture pressed)
    {
        // Presses arriving after recording ended are ignored.
        if (_listeningFor is not { } id)
        {
            return;
        }

        // Escape alone cancels and keeps the previous hotkey.
        if (pressed.Modifiers == ModifierKeys.None && pressed.Key == Key.Escape)
        {
            StopListening();
            return;
        }

        // Backspace of Delete zonder modifier wist de sneltoets.
        if (pressed.Modifiers == ModifierKeys.None && pressed.Key is Key.Back or Key.Delete)
        {
            // Cleared before StopListening, so its ShowHotkey shows the no-hotkey label.
            _hotkeys[id] = string.Empty;
            StopListening();
            return;
        }

        // A combination that is not allowed keeps recording going; the hint shows what was
        // pressed.
        if (!pressed.IsAllowed)
        {
            HotkeyHint.Text = string.Format(Strings.Settings_HotkeyTyping, pressed.DisplayText);
            return;
        }

        // Dubbele combinaties niet opslaan: een sneltoets hoort bij één actie.
        foreach (var (otherId, otherText) in _hotkeys)
        {
            // Gestures are compared after parsing, not as text, and a conflict keeps recording
            // going with a hint naming the action that owns the combination.
            if (otherId != id && HotkeyGesture.TryParse(otherText, out var other) && other == pressed)
            {
                HotkeyHint.Text = string.Format(Strings.Settings_HotkeyTaken, pressed.DisplayText, HotkeyNames[otherId]);
                return;
            }
        }

        // Stored in text form, the same form ShowHotkey parses and Save_Click copies into the
        // settings.
        _hotkeys[id] = pressed.ToString();
        StopListening();
    }

    /// <summary>Stopt met wachten op een sneltoets, en toont de huidige hotkeys weer.</summary>
    private void StopListening()
    {
        // Does nothing when not recording, so callers can call it unconditionally.
        if (_listeningFor is not { } id)
        {
            return;
        }

        _listeningFor = null;
        var hook = App.Instance.HotkeyHook;
        if (hook is not null)
        {
            // Detaches this window's callback from the hook.
            hook.Capture = null;
        }

        // Shows the pending value for the id, whether it changed, was cleared or stayed the same.
        ShowHotkey(id);
        HotkeyHint.Text = HotkeyHintText;
    }

    private void ClearHotkey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }

        // Ends a running recording first so its button text is not overwritten afterwards.
        StopListening();
        _hotkeys[id] = string.Empty;
        ShowHotkey(id);
    }

    private void ShowSaveFolders()
    {
        ShowSaveFolder(SnipFolderText, _snipFolder);
        ShowSaveFolder(VideoFolderText, _videoFolder);
    }

    /// <summary>Toont een opslagmap in het gekleurde label; zonder map valt dat terug op vragen.</summary>
    private static void ShowSaveFolder(TextBlock text, string? folder)
    {
        // Without a folder the label shows the ask-every-time text, has no tooltip and uses the
        // subtle brush.
        text.Text = string.IsNullOrEmpty(folder) ? Strings.Settings_AskEveryTime : folder;
        text.ToolTip = folder;
        // A resource reference rather than a fixed brush, so the colour follows a later theme
        // change.
        text.SetResourceReference(TextBlock.ForegroundProperty, string.IsNullOrEmpty(folder) ? "SubtleTextBrush" : "InkBrush");
    }

    private void Template_TextChanged(object sender, TextChangedEventArgs e)
    {
        ShowTemplatePreviews();
    }

    /// <summary>Toont bij de sjablonen wat de volgende bestanden krijgen als naam.</summary>
    private void ShowTemplatePreviews()
    {
        TemplateHelp.Text = FileNameTemplate.Help;
        // Previews use the sample value "Cursor" and a default name built from the current time; a
        // blank box previews the default name, because NullIfBlank turns it into null.
        SnipTemplatePreview.Text = Strings.Settings_Example + FileNameTemplate.Preview(
            NullIfBlank(SnipTemplateBox.Text), "Cursor",
            string.Format(Strings.Snip_DefaultName, DateTime.Now), ".png");
        VideoTemplatePreview.Text = Strings.Settings_Example + FileNameTemplate.Preview(
            NullIfBlank(VideoTemplateBox.Text), "Cursor",
            string.Format(Strings.Screencast_DefaultName, DateTime.Now), ".mp4");
    }

    /// <summary>Het sjabloon uit het venster; leeg betekent de standaardnaam.</summary>
    private static string? NullIfBlank(string? text)
    {
        // Whitespace-only text becomes null, meaning the default template; other text is stored
        // trimmed.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private void BrowseSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        // Tag "Snip" chooses the snip folder; any other sender edits the video folder.
        var snip = sender is FrameworkElement { Tag: "Snip" };
        var current = snip ? _snipFolder : _videoFolder;
        var dialog = new OpenFolderDialog
        {
            Title = snip ? Strings.Settings_ChooseSnipFolder : Strings.Settings_ChooseVideoFolder,
            InitialDirectory = current is { Length: > 0 } && Directory.Exists(current)
                ? current
                : Environment.GetFolderPath(snip
                    ? Environment.SpecialFolder.MyPictures
                    : Environment.SpecialFolder.MyVideos),
        };
        // A cancelled dialog leaves the folder as it was.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        if (snip)
        {
            _snipFolder = dialog.FolderName;
        }
        else
        {
            _videoFolder = dialog.FolderName;
        }

        ShowSaveFolders();
    }

    private void ClearSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        // Same tag rule as in BrowseSaveFolder_Click; clearing means ask every time.
        if (sender is FrameworkElement { Tag: "Snip" })
        {
            _snipFolder = null;
        }
        else
        {
            _videoFolder = null;
        }

        ShowSaveFolders();
    }

    /// <summary>Toont wat eventueel ingevoerd (of geïmporteerd) is.</summary>
    private void ShowUploader()
    {
        // An uploader that exists but is not configured is shown, and disabled, as not configured.
        var configured = _uploader is { IsConfigured: true };
        UploaderText.Text = configured ? _uploader!.DisplayName : Strings.Settings_NotConfigured;
        UploaderText.ToolTip = configured ? _uploader!.RequestUrl : null;
        UploaderText.SetResourceReference(TextBlock.ForegroundProperty, configured ? "InkBrush" : "SubtleTextBrush");
        TestUploaderButton.IsEnabled = configured;
        RemoveUploaderButton.IsEnabled = configured;
    }

    /// <summary>Toont de testuitkomst; een gevonden adres wordt een klikbare link.</summary>
    private void ShowUploaderStatus(string? message, string? url = null, string? suffix = null)
    {
        // The status is rebuilt on every call; a null message without a url hides it.
        UploaderStatus.Inlines.Clear();
        UploaderStatus.Inlines.Add(new Run(message ?? string.Empty));
        if (url is not null)
        {
            // The link opens the url in the browser; the suffix follows only when there is a link.
            var link = new Hyperlink(new Run(url)) { ToolTip = Strings.Settings_OpenInBrowser };
            link.Click += (_, _) => OpenUrl(url);
            UploaderStatus.Inlines.Add(link);
            UploaderStatus.Inlines.Add(new Run(suffix ?? string.Empty));
        }

        UploaderStatus.Visibility = string.IsNullOrEmpty(message) && url is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the url with the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Geen standaardbrowser; dan gebeurt er verder niets.
        }
    }

    /// <summary>Importeert een ShareX- of Flameshot-configuratie zonder dat er iets geüpload wordt.</summary>
    private void ImportUploader_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Settings_ImportTitle,
            Filter = Strings.Settings_ImportFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { } profile
                               && Directory.Exists(Path.Combine(profile, "Downloads"))
                ? Path.Combine(profile, "Downloads")
                : string.Empty,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // If FromFile throws, the assignment does not happen and the earlier uploader stays.
            _uploader = UploaderImporter.FromFile(dialog.FileName);
            ShowUploader();
            ShowUploaderStatus(string.Format(Strings.Settings_Imported, _uploader.Name));
        }
        catch (Exception ex)
        {
            // Every import error is reported with the file name, and the window stays open.
            MessageBox.Show(this, string.Format(Strings.Settings_ImportFailed, dialog.FileName, ex.Message),
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Uploadt voor de test een klein afbeeldinkje, zonder Caldevel echt te gebruiken.</summary>
    private async void TestUploader_Click(object sender, RoutedEventArgs e)
    {
        // Held in a local so removing or importing during the await does not change what this test
        // uploads.
        var uploader = _uploader;
        if (uploader is not { IsConfigured: true })
        {
            return;
        }

        // Disabled for the duration of the upload so a second test cannot start.
        TestUploaderButton.IsEnabled = false;
        ShowUploaderStatus(Strings.Settings_TestUploading);
        try
        {
            using var png = ImageExporter.EncodePng(CreateTestImage());
            var url = await ZiplineUploader.UploadAsync(uploader, png, "caldevel-test.png", "image/png");
            // The url is copied to the clipboard; the copied note appears only when that
            // succeeded.
            var copied = ClipboardWriter.SetText(url);
            ShowUploaderStatus(Strings.Settings_TestSucceeded, url, copied ? Strings.Settings_TestCopied : null);
        }
        catch (Exception ex)
        {
            // Clears the uploading text before showing the error box.
            ShowUploaderStatus(null);
            MessageBox.Show(this, string.Format(Strings.Settings_TestFailed, ex.Message),
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enabled only if the uploader current now is still configured, since it may have
            // been removed during the upload.
            TestUploaderButton.IsEnabled = _uploader is { IsConfigured: true };
        }
    }

    /// <summary>Een egaal 64×64-pixel-afbeelding in de accentkleur, duidelijk herkenbaar in de opslag.</summary>
    private static System.Windows.Media.Imaging.BitmapSource CreateTestImage()
    {
        // Uses the accent colour when the resource is a solid brush, otherwise steel blue.
        var color = Application.Current.Resources["AccentBrush"] is SolidColorBrush brush
            ? brush.Color
            : Colors.SteelBlue;
        // 64 × 64 pixels of 4 bytes each gives 16384 bytes, written in blue, green, red, alpha
        // order as Bgra32 expects.
        var pixels = new byte[64 * 64 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = color.B;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.R;
            pixels[i + 3] = 255;
        }

        // Stride is 64 × 4 = 256 bytes per row.
        return System.Windows.Media.Imaging.BitmapSource.Create(64, 64, 96, 96, PixelFormats.Bgra32, null, pixels, 64 * 4);
    }

    private void RemoveUploader_Click(object sender, RoutedEventArgs e)
    {
        // Removal only affects the window until Save writes _uploader back.
        _uploader = null;
        ShowUploader();
        ShowUploaderStatus(null);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Pending fields first, then every control, all written into the same settings instance.
        _settings.Uploader = _uploader;
        _settings.SnipSaveFolder = _snipFolder;
        _settings.VideoSaveFolder = _videoFolder;
        _settings.SnipFileNameTemplate = NullIfBlank(SnipTemplateBox.Text);
        _settings.VideoFileNameTemplate = NullIfBlank(VideoTemplateBox.Text);
        _settings.SaveButton = SaveAndCopyRadio.IsChecked == true
            ? SaveButtonChoice.SaveAndCopy
            : SaveButtonChoice.SaveOnly;
        _settings.WatchClipboard = WatchClipboardBox.IsChecked == true;
        _settings.OnlyFromSnippingTool = OnlySnippingToolBox.IsChecked == true;
        _settings.WatchScreenshotsFolder = WatchFolderBox.IsChecked == true;
        // Each radio group is read as a chain; when no radio is checked the last option is used.
        _settings.Action = ActionOpenRadio.IsChecked == true ? CaptureAction.OpenEditor
            : ActionNothingRadio.IsChecked == true ? CaptureAction.Nothing
            : CaptureAction.Notify;
        _settings.StraightHighlight = StraightHighlightBox.IsChecked == true;
        _settings.ColorMode = ColorModeDarkRadio.IsChecked == true ? ColorMode.Dark
            : ColorModeSystemRadio.IsChecked == true ? ColorMode.System
            : ColorMode.Light;
        _settings.EditorLayout = LayoutSplitRadio.IsChecked == true ? EditorLayout.Split
            : LayoutThreeSplitRadio.IsChecked == true ? EditorLayout.ThreeSplit
            : EditorLayout.Single;
        _settings.EditorCloseBehavior = CloseAllRadio.IsChecked == true ? EditorCloseBehavior.CloseAll
            : CloseKeepRadio.IsChecked == true ? EditorCloseBehavior.KeepTabs
            : EditorCloseBehavior.Ask;
        _settings.CaptureBarFloating = CaptureBarFloatRadio.IsChecked == true;
        // The side is only written when docked, so switching to floating keeps the last docked
        // side.
        if (!_settings.CaptureBarFloating)
        {
            _settings.CaptureBarPosition = CaptureBarRightRadio.IsChecked == true ? Dock.Right
                : CaptureBarTopRadio.IsChecked == true ? Dock.Top
                : CaptureBarBottomRadio.IsChecked == true ? Dock.Bottom
                : Dock.Left;
        }

        _settings.CheckForUpdates = AutoUpdateCheckBox.IsChecked == true;
        // Truncated to whole hours, as ShowUpdateInterval displays it.
        _settings.UpdateCheckHours = (int)UpdateIntervalSlider.Value;
        _settings.ShowMagnifier = MagnifierBox.IsChecked == true;

        // Releases the hook's capture before the hotkeys are copied; an unfinished recording
        // leaves its pending value unchanged.
        StopListening();
        _settings.SnipHotkey = _hotkeys["Snip"];
        _settings.WindowHotkey = _hotkeys["Window"];
        _settings.RecordHotkey = _hotkeys["Record"];
        _settings.GifHotkey = _hotkeys["Gif"];
        _settings.ClipboardHotkey = _hotkeys["Clipboard"];
        _settings.OcrHotkey = _hotkeys["Ocr"];
        _settings.RecordSystemAudio = SystemAudioBox.IsChecked == true;
        _settings.RecordMicrophone = MicrophoneBox.IsChecked == true;
        _settings.RecordShowCursor = ShowCursorBox.IsChecked == true;
        _settings.RecordHighlightClicks = HighlightClicksBox.IsChecked == true;
        // The fallbacks only apply when nothing is selected in the list.
        _settings.RecordFps = SelectedValue(VideoFpsCombo, 30);
        _settings.GifFps = SelectedValue(GifFpsCombo, 10);
        _settings.GifMaxWidth = SelectedValue(GifWidthCombo, 800);
        // Without a selection the language stays what it was.
        _settings.Language = (AppLanguage)SelectedValue(LanguageCombo, (int)_settings.Language);

        if (_resetEditor)
        {
            // A fresh AppSettings supplies the defaults for the editor state that the reset also
            // clears.
            var defaults = new AppSettings();
            _settings.ToolStyles = defaults.ToolStyles;
            _settings.LastTool = defaults.LastTool;
            _settings.LastSaveFolder = defaults.LastSaveFolder;
            _settings.LastVideoFolder = defaults.LastVideoFolder;
            _settings.ToolbarPosition = defaults.ToolbarPosition;
            _settings.ToolbarLocked = defaults.ToolbarLocked;
            _settings.ToolbarOrder = defaults.ToolbarOrder;
            _settings.SplitToolbarOrder = defaults.SplitToolbarOrder;
            _settings.ToolbarHidden = defaults.ToolbarHidden;
        }

        // Shell integration failures are reported but do not stop the rest of the save.
        try
        {
            ShellIntegration.SetAutostart(AutostartBox.IsChecked == true);
            var wantsOpenWith = OpenWithBox.IsChecked == true;
            // Registration is only changed when it differs from the checkbox.
            if (wantsOpenWith && !ShellIntegration.IsOpenWithRegistered())
            {
                ShellIntegration.RegisterOpenWith();
            }
            else if (!wantsOpenWith && ShellIntegration.IsOpenWithRegistered())
            {
                ShellIntegration.UnregisterOpenWith();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(Strings.Settings_IntegrationFailed, ex.Message),
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Settings are saved and the window closed before the restart question, so a restart sees
        // the new values.
        App.Instance.SaveSettings();
        Close();

        // Een andere taal laad je pas helemaal opnieuw in bij een nieuwe start: zonder dialoog
        // herstart je op verzoek, met een dialoog laat je dat eerst even beslissen.
        if (UiLanguage.IsDutchFor(_settings.Language) != UiLanguage.IsDutch
            && MessageBox.Show(Strings.Settings_LanguageRestart, "caldevel",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            App.Instance.Restart();
        }
    }

    /// <summary>
    /// Writes nothing; the Closed handler still stops recording and cancels update work.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not TabControl)
        {
            // Bubbelende selectiewijziging van een lijst binnen een tabblad.
            return;
        }

        // A real tab switch ends any recording.
        StopListening();
        if (UpdateTab.IsSelected && !_updateChecked)
        {
            // Bij het eerste open direct zoeken, ook zonder dat je zelf op "Zoeken" klikt.
            _ = CheckForUpdatesAsync();
        }
    }

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded; CheckForUpdatesAsync handles its expected exceptions itself.
        _ = CheckForUpdatesAsync();
    }

    private void OnUpdateAvailabilityChanged(object? sender, EventArgs e)
    {
        // Raised by the app-wide update state, which ShowReleases also reports to.
        ShowUpdateBadge();
    }

    private void ShowUpdateBadge()
    {
        // The badge depends only on the app-wide state, not on this window's last check.
        UpdateTabBadge.Visibility = App.Instance.Updates.IsUpdateAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ReleasePage_Click(object sender, RoutedEventArgs e)
    {
        // Opens the project's release page in the browser.
        OpenUrl("https://github.com/SYSARIX/caldevel/releases");
    }

    /// <summary>Haalt de laatste versies op bij GitHub, en toont of er een update is.</summary>
    private async Task CheckForUpdatesAsync()
    {
        // Cancels an earlier check so only the newest one ends up updating the tab.
        _updateChecked = true;
        _updateCts?.Cancel();
        var cts = new CancellationTokenSource();
        _updateCts = cts;

        // Clears the previous result so the update button cannot act on stale data during the
        // check.
        _update = null;
        UpdateButton.Visibility = Visibility.Collapsed;
        CheckUpdateButton.IsEnabled = false;
        UpdateStatus.Text = Strings.Settings_CheckingUpdates;
        try
        {
            ShowReleases(await UpdateChecker.GetReleasesAsync(cts.Token));
        }
        catch (UpdateException ex)
        {
            // Update errors are shown as status text, with an empty changelog and its placeholder.
            UpdateStatus.Text = ex.Message;
            ShowChangelog([], Strings.Settings_NoChangelog);
        }
        catch (OperationCanceledException)
        {
            // Het venster is gesloten, er hoeft niets meer getoond te worden.
        }
        finally
        {
            // Only the check that still owns _updateCts re-enables the button; an earlier,
            // cancelled one leaves it to the newer check.
            if (_updateCts == cts)
            {
                _updateCts = null;
                CheckUpdateButton.IsEnabled = true;
            }

            cts.Dispose();
        }
    }

    /// <summary>Zoekt de nieuwste versie uit de lijst die nieuwer is dan deze en geschikt om te downloaden.</summary>
    private void ShowReleases(IReadOnlyList<ReleaseInfo> releases)
    {
        var current = UpdateChecker.CurrentVersion;
        // Newer releases stay in the order the checker returned them, and the first is reported
        // app-wide; null when there are none.
        var newer = releases.Where(r => r.Version > current).ToList();
        App.Instance.Updates.Report(newer.FirstOrDefault());
        if (newer.Count == 0)
        {
            UpdateStatus.Text = releases.Count == 0
                ? Strings.Settings_NoReleases
                : string.Format(Strings.Settings_UpToDate, current);
            // Shows the notes of the installed version, or else the first release in the list.
            var latest = releases.FirstOrDefault(r => r.Version == current) ?? releases.FirstOrDefault();
            ShowChangelog(latest is null ? [] : [latest], Strings.Settings_NoChangelog);
            return;
        }

        // Test builds stop here, so _update stays null and the update button stays hidden.
        if (AppIdentity.IsTest)
        {
            // Een testbuild meldt alleen dat er een nieuwere versie is, zonder updateknop.
            UpdateStatus.Text = string.Format(Strings.Settings_UpdateTestBuild, newer[0].Version);
            ShowChangelog(newer, null);
            return;
        }

        // Picks the first newer release that has an installer; it need not be the first newer one.
        var release = newer.FirstOrDefault(r => r.InstallerUrl is not null);
        _update = release;
        if (release is not null)
        {
            UpdateStatus.Text = string.Format(Strings.Settings_UpdateAvailable, release.Version);
            UpdateButton.Content = string.Format(Strings.Settings_UpdateTo, release.Version);
            UpdateButton.Visibility = Visibility.Visible;
        }
        else
        {
            // A newer version without an installer is only reported; there is nothing to install.
            UpdateStatus.Text = string.Format(Strings.Settings_UpdateNoInstaller, newer[0].Version);
        }

        // De andere nieuwere versies worden onder de wijzigingen getoond.
        ShowChangelog(newer, null);
    }

    /// <summary>Toont het wijzigingsoverzicht; zonder <paramref name="emptyText"/> komt er alleen tekst bij als er versies zijn.</summary>
    private void ShowChangelog(IReadOnlyList<ReleaseInfo> releases, string? emptyText)
    {
        var document = MarkdownRenderer.CreateDocument();
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        var releaseBase = new Uri("https://github.com/SYSARIX/caldevel/");
        foreach (var release in releases)
        {
            // Each version gets a 17-point heading; only the first has no top margin, the rest
            // have 14.
            document.Blocks.Add(MarkdownRenderer.Heading(
                string.Format(Strings.Settings_VersionHeading, release.Version), 17,
                new Thickness(0, document.Blocks.Count == 0 ? 0 : 14, 0, 0)));
            if (release.Date is { } date)
            {
                // The date is converted to local time and formatted in the UI culture, for example
                // 5 March 2025.
                document.Blocks.Add(new Paragraph(new Run(date.ToLocalTime().ToString("d MMMM yyyy", culture)))
                {
                    Foreground = (Brush)Application.Current.Resources["SubtleTextBrush"],
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                });
            }

            // A blank body gets a placeholder and skips the markdown rendering.
            if (string.IsNullOrWhiteSpace(release.Body))
            {
                document.Blocks.Add(new Paragraph(new Run(Strings.Settings_NoDescription))
                {
                    Foreground = (Brush)Application.Current.Resources["SubtleTextBrush"],
                });
                continue;
            }

            // Relative links in the notes are resolved against the repository base address.
            MarkdownRenderer.Append(document, release.Body, releaseBase);
        }

        // The empty text is only added when there are no releases at all.
        if (releases.Count == 0 && emptyText is not null)
        {
            document.Blocks.Add(new Paragraph(new Run(emptyText))
            {
                Foreground = (Brush)Application.Current.Resources["SubtleTextBrush"],
            });
        }

        ChangelogViewer.Document = document;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        var release = _update;
        if (release is null)
        {
            return;
        }

        // The install folder is Programs\Caldevel under local application data; it is compared
        // case-insensitively with the running executable's folder.
        var installed = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Caldevel");
        var runningPath = Environment.ProcessPath;
        var runningInstalled = runningPath is not null
                               && string.Equals(Path.GetDirectoryName(runningPath), installed,
                                   StringComparison.OrdinalIgnoreCase);
        // Draait deze versie niet uit de installatiemap, dan installeert de update daar: zeg dat erbij.
        var message = string.Format(Strings.Settings_UpdateConfirm, release.Version);
        if (!runningInstalled)
        {
            message += "\n\n" + string.Format(Strings.Settings_UpdateNotInstalled, installed);
        }

        // Nothing is downloaded unless the user confirms with OK.
        if (MessageBox.Show(this, message, Strings.Settings_UpdateConfirmTitle,
                MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        // Stored in _updateCts so closing the window cancels the download.
        var cts = new CancellationTokenSource();
        _updateCts = cts;
        UpdateButton.IsEnabled = false;
        CheckUpdateButton.IsEnabled = false;
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        UpdateStatus.Text = string.Format(Strings.Settings_UpdateDownloading, release.Version);
        string path;
        try
        {
            path = await UpdateInstaller.DownloadAsync(release,
                new Progress<double>(p => DownloadProgress.Value = p), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Het venster is gesloten: de installer start dan ook niet.
            return;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
        {
            // Restores the available text so the user can try again.
            UpdateStatus.Text = string.Format(Strings.Settings_UpdateAvailable, release.Version);
            MessageBox.Show(this, string.Format(Strings.Settings_UpdateDownloadFailed, ex.Message),
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally
        {
            if (_updateCts == cts)
            {
                _updateCts = null;
            }

            cts.Dispose();
            // After the window has closed, IsLoaded is false and the controls are left alone.
            if (IsLoaded)
            {
                DownloadProgress.Visibility = Visibility.Collapsed;
                UpdateButton.IsEnabled = true;
                CheckUpdateButton.IsEnabled = true;
            }
        }

        // Only reached after a successful download; the app then starts the installer from the
        // downloaded path.
        UpdateStatus.Text = Strings.Settings_StartingInstaller;
        App.Instance.InstallUpdate(path);
    }
}
