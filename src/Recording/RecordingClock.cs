using System.Diagnostics;

namespace Caldevel.Recording;

/// <summary>
/// The recording's own time. It runs only between Start and Pause, so frames and sound stamped
/// with it leave no gap where the recording was paused.
/// </summary>
public sealed class RecordingClock
{
    private readonly Func<TimeSpan> _now;
    private readonly object _lock = new();
    private TimeSpan _banked;
    private TimeSpan? _runningSince;

    public RecordingClock() : this(StopwatchNow()) { }

    public RecordingClock(Func<TimeSpan> now) => _now = now;

    public bool IsRunning
    {
        get { lock (_lock) return _runningSince.HasValue; }
    }

    public TimeSpan Elapsed
    {
        get { lock (_lock) return _runningSince is { } since ? _banked + (_now() - since) : _banked; }
    }

    /// <summary>Starts the clock, or resumes it after a pause; a running clock is left alone.</summary>
    public void Start()
    {
        lock (_lock) _runningSince ??= _now();
    }

    /// <summary>Stops the clock where it is; a stopped clock is left alone.</summary>
    public void Pause()
    {
        lock (_lock)
        {
            if (_runningSince is not { } since) return;
            _banked += _now() - since;
            _runningSince = null;
        }
    }

    /// <summary>The number of the frame whose slot holds this moment, at the given frame rate.</summary>
    public static long FrameAt(TimeSpan elapsed, int fps) => elapsed.Ticks * fps / TimeSpan.TicksPerSecond;

    /// <summary>The start of a frame's slot.</summary>
    public static TimeSpan FrameTime(long frame, int fps) => TimeSpan.FromTicks(frame * TimeSpan.TicksPerSecond / fps);

    /// <summary>How many sound frames at this rate fit in the time.</summary>
    public static long SamplesAt(TimeSpan elapsed, int sampleRate) =>
        Math.Max(0, elapsed.Ticks) * sampleRate / TimeSpan.TicksPerSecond;

    private static Func<TimeSpan> StopwatchNow()
    {
        var watch = Stopwatch.StartNew();
        return () => watch.Elapsed;
    }
}
