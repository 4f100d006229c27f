/*
 * Drives a RecordingClock from a hand-set time source, so starting, pausing and elapsed time can
 * be checked without real waiting. The static frame and sample conversions are tested with fixed
 * rates.
 */
using Caldevel.Recording;

namespace Caldevel.Tests;

public class RecordingClockTests
{
    /// <summary>
    /// Fake current time read by every clock that NewClock makes; assigning it moves time for that
    /// clock at once.
    /// </summary>
    private TimeSpan _now;

    private RecordingClock NewClock() => new(() => _now);

    [Fact]
    public void PauseLeavesNoGapInFramesOrTime()
    {
        var clock = NewClock();
        clock.Start();
        _now = TimeSpan.FromSeconds(4.99);
        // This frame is taken at 4.99 s and 30 frames per second, just before the pause at 5 s.
        // The check after resuming expects the frame at 5 s to be exactly the next one, so a pause
        // skips no frame.
        var lastBeforePause = RecordingClock.FrameAt(clock.Elapsed, 30);
        _now = TimeSpan.FromSeconds(5);
        clock.Pause();
        // Fifteen seconds pass while paused, and the elapsed time must stay at 5 s.
        _now = TimeSpan.FromSeconds(20);
        Assert.Equal(TimeSpan.FromSeconds(5), clock.Elapsed);

        clock.Start();
        Assert.Equal(lastBeforePause + 1, RecordingClock.FrameAt(clock.Elapsed, 30));
        _now = TimeSpan.FromSeconds(23);
        // Resumed at 20 s and read at 23 s, so 5 + 3 = 8 s; the paused stretch is not counted.
        Assert.Equal(TimeSpan.FromSeconds(8), clock.Elapsed);
        // 8 s at 30 frames per second is frame 240, and turning it back into a time must give
        // exactly 8 s.
        Assert.Equal(TimeSpan.FromSeconds(8), RecordingClock.FrameTime(RecordingClock.FrameAt(clock.Elapsed, 30), 30));
    }

    [Fact]
    public void RepeatedStartOrPauseChangesNothing()
    {
        var clock = NewClock();
        clock.Start();
        _now = TimeSpan.FromSeconds(2);
        clock.Start();
        clock.Pause();
        _now = TimeSpan.FromSeconds(3);
        clock.Pause();
        Assert.False(clock.IsRunning);
        Assert.Equal(TimeSpan.FromSeconds(2), clock.Elapsed);
    }

    [Fact]
    public void SoundBehindTheStartCountsAsNone()
    {
        // Audio timed before the start clamps to zero samples rather than a negative count; 100 ms
        // at 48000 Hz is 4800 samples.
        Assert.Equal(0, RecordingClock.SamplesAt(TimeSpan.FromMilliseconds(-200), 48000));
        Assert.Equal(4800, RecordingClock.SamplesAt(TimeSpan.FromMilliseconds(100), 48000));
    }
}
