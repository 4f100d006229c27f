using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Caldevel.Infrastructure;
using Caldevel.Interop;
using Caldevel.Resources;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Caldevel.Recording;

/// <summary>
/// The small bar beside the recorded area: Record with the sound toggles, then the countdown, then
/// the elapsed time with Pause/Resume and Stop. It never takes the focus from the recorded program
/// and is kept out of the recording.
/// </summary>
public partial class RecordingBarWindow : Window
{
    // Physical pixels between the area and the bar, clear of the frame around the area.
    private const int Gap = 8;

    private readonly Drawing.Rectangle _area;

    public RecordingBarWindow(Drawing.Rectangle area, bool withSound, bool systemAudio, bool microphone)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        _area = area;

        SystemAudioToggle.IsChecked = systemAudio;
        MicrophoneToggle.IsChecked = microphone;
        // A GIF has no sound, so there is nothing to choose.
        SystemAudioToggle.Visibility = MicrophoneToggle.Visibility = withSound ? Visibility.Visible : Visibility.Collapsed;
        ShowAudioGlyphs();

        SourceInitialized += (_, _) => RecordingFrameWindow.KeepOutOfRecording(this, clickThrough: false);
        // The bar grows and shrinks with its stage, and changes size on a screen with another DPI.
        SizeChanged += (_, _) => Place();
    }

    public event Action? RecordRequested;
    public event Action? StartNowRequested;
    public event Action? PauseRequested;
    public event Action? StopRequested;
    public event Action? CancelRequested;

    // The toggles' own Visibility, not IsVisible: their panel is hidden once the countdown runs.
    public bool SystemAudio => SystemAudioToggle.Visibility == Visibility.Visible && SystemAudioToggle.IsChecked == true;
    public bool Microphone => MicrophoneToggle.Visibility == Visibility.Visible && MicrophoneToggle.IsChecked == true;

    public void ShowCountdown(int seconds)
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        CountdownPanel.Visibility = Visibility.Visible;
        CountdownText.Text = string.Format(Strings.Recording_StartsIn, seconds);
    }

    public void ShowRecording()
    {
        SetupPanel.Visibility = CountdownPanel.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        RecordingPanel.Visibility = Visibility.Visible;
    }

    public void SetPaused(bool paused)
    {
        PauseGlyph.Text = paused ? "\uE768" : "\uE769";
        PauseButton.ToolTip = paused ? Strings.Recording_Resume : Strings.Recording_Pause;
        RecordDot.Opacity = ElapsedText.Opacity = paused ? 0.5 : 1;
    }

    public void SetElapsed(TimeSpan elapsed) =>
        ElapsedText.Text = elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

    private void ShowAudioGlyphs()
    {
        SystemAudioGlyph.Text = SystemAudioToggle.IsChecked == true ? "\uE767" : "\uE74F";
        MicrophoneGlyph.Text = MicrophoneToggle.IsChecked == true ? "\uE720" : "\uEC54";
        SystemAudioGlyph.Opacity = SystemAudioToggle.IsChecked == true ? 1 : 0.5;
        MicrophoneGlyph.Opacity = MicrophoneToggle.IsChecked == true ? 1 : 0.5;
    }

    /// <summary>Below the area, else above it, else inside along its bottom edge; always on the area's screen.</summary>
    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        var work = WinForms.Screen.FromRectangle(_area).WorkingArea;

        var x = Math.Clamp(_area.Left + (_area.Width - width) / 2, work.Left, Math.Max(work.Left, work.Right - width));
        var y = _area.Bottom + Gap;
        if (y + height > work.Bottom)
            y = _area.Top - Gap - height >= work.Top ? _area.Top - Gap - height : _area.Bottom - Gap - height;
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));

        NativeMethods.SetWindowPos(handle, 0, x, y, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    private void Record_Click(object sender, RoutedEventArgs e) => RecordRequested?.Invoke();

    private void AudioToggle_Click(object sender, RoutedEventArgs e) => ShowAudioGlyphs();

    private void StartNow_Click(object sender, RoutedEventArgs e) => StartNowRequested?.Invoke();

    private void Pause_Click(object sender, RoutedEventArgs e) => PauseRequested?.Invoke();

    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();
}
