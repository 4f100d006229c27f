/*
 * Moves one screencast through its stages on the dispatcher. Toggle opens an overlay on every
 * screen. OnAreaSelected trims the chosen area and shows the frame and the bar. Record starts a
 * countdown whose timer ends in StartRecording, and Stop, Cancel or Fail bring the stage back to
 * Idle. Every handler first checks Stage, so a click or callback that arrives in the wrong stage
 * does nothing. _session is the second guard: awaited starts and failure watchers compare against
 * it to learn whether their session was cancelled or replaced.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Capture;
using Caldevel.Resources;
using Caldevel.Settings;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Caldevel.Recording;

/// <summary>
/// Runs a screencast from start to end: the area is picked as for a snip, the recording bar waits
/// for Record, a short countdown runs, and the <see cref="RecordingSession"/> records until Stop.
/// Each step is a <see cref="RecordingStage"/>; the app follows them through the events.
/// </summary>
public sealed class RecordingController
{
    /// <summary>
    /// BeginCountdown shows 3, the next two ticks show 2 and 1, and the third tick calls
    /// StartRecording, so recording begins about three seconds after Record.
    /// </summary>
    private const int CountdownSeconds = 3;
    // Smaller areas are taken for a slip of the mouse; the encoder needs a little room anyway.
    private const int MinimumSize = 16;

    private readonly AppSettings _settings;
    private readonly Dispatcher _dispatcher;
    private readonly List<RegionCaptureWindow> _selectionWindows = new();
    /// <summary>
    /// Kept from the overlays' opening until a selection ends, so the program under the chosen area
    /// can be named; then replaced by an empty list.
    /// </summary>
    private List<SnappedWindow> _snapshot = new();
    private ScreencastFormat? _format;
    private Drawing.Rectangle _area;
    private string _windowName = string.Empty;
    private RecordingBarWindow? _bar;
    private RecordingFrameWindow? _frame;
    private DispatcherTimer? _timer;
    private int _countdown;
    private RecordingSession? _session;

    public RecordingController(AppSettings settings, Dispatcher dispatcher)
    {
        _settings = settings;
        _dispatcher = dispatcher;
    }

    public RecordingStage Stage { get; private set; } = RecordingStage.Idle;

    public event Action<RecordingStage>? StageChanged;

    /// <summary>The written file, the format asked for (null from the editor) and the recorded program's name.</summary>
    public event Action<string, ScreencastFormat?, string>? RecordingFinished;

    /// <summary>A title and text the user must see.</summary>
    public event Action<string, string>? Notify;

    /// <summary>Starts a recording when idle; otherwise stops one that runs or is paused.</summary>
    public void Toggle(ScreencastFormat? format = null)
    {
        if (Stage == RecordingStage.Idle)
        {
            try
            {
                BeginSelecting(format);
            }
            catch (Exception ex)
            {
                // Overlays already shown for earlier screens would stay open when a later screen
                // fails. Fail then reports the error and returns the stage to Idle.
                CloseSelection();
                Fail(ex);
            }
        }
        else if (Stage is RecordingStage.Recording or RecordingStage.Paused)
            Stop();
    }

    /// <summary>The tray item's click outside Idle: stop a recording, cancel one being set up.</summary>
    public void TrayAction()
    {
        if (Stage is RecordingStage.Recording or RecordingStage.Paused)
            Stop();
        else if (Stage is RecordingStage.Selecting or RecordingStage.Countdown)
            Cancel();
    }

    private void BeginSelecting(ScreencastFormat? format)
    {
        _format = format;
        SetStage(RecordingStage.Selecting);

        var cursor = WinForms.Cursor.Position;
        // As for a snip: the window list is taken before any overlay opens, and every screen is
        // grabbed before the first overlay shows, so no overlay is in a picture or in the list.
        _snapshot = PhysicalWindow.Snapshot(true);
        var windowBounds = _snapshot.Select(w => w.Bounds).ToList();
        foreach (var (screen, image) in WinForms.Screen.AllScreens
                     .Select(s => (s, image: ScreenGrabber.Capture(s.Bounds))).ToList())
        {
            var window = new RegionCaptureWindow(screen, image, windowBounds, _settings.ShowMagnifier)
            {
                Title = Strings.Region_Title
            };
            window.HintText.Text = Strings.Region_Hint;
            window.KeysText.Text = Strings.Region_Keys;
            window.Finished += OnAreaSelected;
            _selectionWindows.Add(window);
            window.Show();
        }

        // The overlay under the mouse takes the focus, so keys reach the screen the user is on;
        // the first overlay is the fallback.
        var active = _selectionWindows.FirstOrDefault(w => w.ContainsCursor(cursor)) ?? _selectionWindows.FirstOrDefault();
        active?.Activate();
        active?.Focus();
    }

    private void OnAreaSelected(BitmapSource? image)
    {
        // At most the overlay the user dragged on holds an area, so the first one with a value is
        // taken.
        var selected = _selectionWindows.Select(w => w.SelectedArea).FirstOrDefault(a => a.HasValue);
        CloseSelection();
        var snapshot = _snapshot;
        _snapshot = new List<SnappedWindow>();

        // No image or no area means the selection was abandoned; nothing else opens.
        if (image is null || selected is not { } area)
        {
            SetStage(RecordingStage.Idle);
            return;
        }
        // H.264 takes even sizes only.
        _area = new Drawing.Rectangle(area.X, area.Y, area.Width & ~1, area.Height & ~1);
        if (_area.Width < MinimumSize || _area.Height < MinimumSize)
        {
            SetStage(RecordingStage.Idle);
            return;
        }
        _windowName = PhysicalWindow.ProgramNameAt(snapshot, area) ?? string.Empty;

        try
        {
            _frame = new RecordingFrameWindow(_area);
            _bar = new RecordingBarWindow(_area, _format != ScreencastFormat.Gif, _settings.RecordSystemAudio, _settings.RecordMicrophone);
            _bar.RecordRequested += BeginCountdown;
            // StartRecording accepts only the Countdown stage, so Start now while the bar still
            // waits for Record does nothing.
            _bar.StartNowRequested += StartRecording;
            _bar.PauseRequested += TogglePause;
            _bar.StopRequested += Stop;
            _bar.CancelRequested += Cancel;
            _frame.Show();
            _bar.Show();
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    private void BeginCountdown()
    {
        if (Stage != RecordingStage.Selecting || _bar is null) return;
        _countdown = CountdownSeconds;
        SetStage(RecordingStage.Countdown);
        _bar.ShowCountdown(_countdown);
        StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            if (--_countdown > 0) _bar?.ShowCountdown(_countdown);
            else StartRecording();
        });
    }

    private async void StartRecording()
    {
        // The _session check stops a second start when a countdown tick and Start now both arrive.
        if (Stage != RecordingStage.Countdown || _session is not null || _bar is not { } bar) return;
        // Stopping the timer here ends the countdown display before the session opens.
        StopTimer();
        var session = new RecordingSession(_area, _settings.RecordFps, _settings.RecordShowCursor, _settings.RecordHighlightClicks);
        _session = session;
        try
        {
            await session.StartAsync(bar.SystemAudio, bar.Microphone);
        }
        catch (Exception ex)
        {
            // After a Cancel, _session is null, so a failed start of the dropped session is not
            // reported.
            if (_session == session) Fail(ex);
            return;
        }
        if (_session != session)
        {
            // Cancelled while the encoder was being opened.
            _ = session.DiscardAsync();
            return;
        }

        ReportMissingAudio(session);
        bar.ShowRecording();
        SetStage(RecordingStage.Recording);
        StartTimer(TimeSpan.FromMilliseconds(250), () => _bar?.SetElapsed(session.Elapsed));
        // From here, an end of the session that is not a Stop is treated as a failure.
        WatchForFailure(session);
    }

    private void TogglePause()
    {
        if (_session is not { } session) return;
        if (Stage == RecordingStage.Recording)
        {
            session.Pause();
            SetStage(RecordingStage.Paused);
            _bar?.SetPaused(true);
        }
        else if (Stage == RecordingStage.Paused)
        {
            session.Resume();
            SetStage(RecordingStage.Recording);
            _bar?.SetPaused(false);
        }
    }

    private async void Stop()
    {
        // Finishing is outside this guard, so Stop pressed while the file closes is ignored.
        if (Stage is not (RecordingStage.Recording or RecordingStage.Paused) || _session is not { } session) return;
        StopTimer();
        // The bar closes before the await, and the Finishing stage keeps Toggle and TrayAction
        // from acting until the file is closed.
        CloseBar();
        SetStage(RecordingStage.Finishing);
        try
        {
            await session.StopAsync();
        }
        catch (Exception ex)
        {
            // _session is still set at this point, so Fail discards this session and its file.
            Fail(ex);
            return;
        }
        // The session is cleared only after a successful stop. The Finishing stage keeps
        // WatchForFailure from treating this ending as a failure.
        _session = null;

        if (session.SoundWasSilent)
            Notify?.Invoke(Strings.Recording_NoSoundTitle, Strings.Recording_NoSoundText);
        try
        {
            RecordingFinished?.Invoke(session.FilePath, _format, _windowName);
        }
        finally
        {
            // The stage returns to Idle even if a RecordingFinished handler throws.
            SetStage(RecordingStage.Idle);
        }
    }

    /// <summary>Ends a recording that is still being set up.</summary>
    private void Cancel()
    {
        if (Stage is not (RecordingStage.Selecting or RecordingStage.Countdown)) return;
        CloseSelection();
        StopTimer();
        CloseBar();
        // A session still opening is discarded once it is ready (see StartRecording).
        _session = null;
        SetStage(RecordingStage.Idle);
    }

    /// <summary>A recording that ends without Stop has failed.</summary>
    private async void WatchForFailure(RecordingSession session)
    {
        Exception? error = null;
        try
        {
            // Completion also ends after a normal Stop; the check below tells the two cases apart.
            await session.Completion;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        // A session that completes without an exception while still Recording or Paused also
        // fails, with an empty message.
        if (_session == session && Stage is RecordingStage.Recording or RecordingStage.Paused)
            Fail(error);
    }

    private void Fail(Exception? error)
    {
        // The session is detached first, so StartRecording and WatchForFailure no longer see it as
        // current.
        var session = _session;
        _session = null;
        StopTimer();
        CloseBar();
        if (session is not null)
            _ = session.DiscardAsync();
        SetStage(RecordingStage.Idle);
        Notify?.Invoke(Strings.Recording_Title, string.Format(Strings.Recording_Failed, error?.Message ?? string.Empty));
    }

    private void ReportMissingAudio(RecordingSession session)
    {
        // For example, a missing microphone alone names only the microphone; both missing are
        // joined with Strings.Audio_And.
        var missing = (session.SystemAudioMissing, session.MicrophoneMissing) switch
        {
            (true, true) => string.Format(Strings.Audio_And, Strings.Audio_System, Strings.Audio_Microphone),
            (true, false) => Strings.Audio_System,
            (false, true) => Strings.Audio_Microphone,
            _ => null
        };
        if (missing is not null)
            Notify?.Invoke(Strings.Recording_WithoutAudioTitle, string.Format(Strings.Recording_WithoutAudioText, missing));
    }

    private void CloseSelection()
    {
        foreach (var window in _selectionWindows)
        {
            // Unsubscribing first means no overlay can reach OnAreaSelected after the selection is
            // over.
            window.Finished -= OnAreaSelected;
            window.Close();
        }
        _selectionWindows.Clear();
    }

    private void CloseBar()
    {
        _bar?.Close();
        _bar = null;
        _frame?.Close();
        _frame = null;
    }

    private void StartTimer(TimeSpan interval, Action tick)
    {
        // Only one timer exists at a time; the countdown timer is replaced by the elapsed-time
        // timer.
        StopTimer();
        // Ticks run on the given dispatcher, so tick actions can touch the bar directly.
        _timer = new DispatcherTimer(interval, DispatcherPriority.Normal, (_, _) => tick(), _dispatcher);
        _timer.Start();
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void SetStage(RecordingStage stage)
    {
        // Repeated stages raise no event, so StageChanged fires only on a real change.
        if (Stage == stage) return;
        Stage = stage;
        StageChanged?.Invoke(stage);
    }
}
