using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using Caldevel.Interop;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using Drawing = System.Drawing;

namespace Caldevel.Recording;

/// <summary>
/// One recording of a screen area into an H.264/AAC MP4 in the program's temporary folder. Frames
/// are grabbed at the frame rate with the cursor and click marks drawn in, the sound comes from
/// <see cref="AudioRecorder"/>, and Windows' Media Foundation encoders pull both through a
/// MediaStreamSource. Everything is stamped with a <see cref="RecordingClock"/>, so a pause leaves
/// no gap in the file.
/// </summary>
public sealed class RecordingSession
{
    // Sound is written this far behind the clock, so what the devices still have on the way is
    // in the buffers before its place in the track is filled.
    private static readonly TimeSpan SoundLag = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ClickMarkLife = TimeSpan.FromMilliseconds(500);
    // Yellow, as a COLORREF (0x00BBGGRR).
    private const uint ClickMarkColor = 0x0000C8FF;
    // The largest frame Windows' H.264 encoder takes; a larger area is scaled down to fit.
    private const int MaxEncodedWidth = 4096, MaxEncodedHeight = 2304;
    // MF_MT_DEFAULT_STRIDE: a positive stride marks the frames as top-down, as the DIB delivers them.
    private static readonly Guid DefaultStrideAttribute = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    private readonly Drawing.Rectangle _area;
    private readonly int _fps;
    private readonly bool _showCursor;
    private readonly bool _highlightClicks;
    private readonly RecordingClock _clock = new();
    private readonly Channel<Sample> _frames;
    private readonly Channel<Sample> _sound = Channel.CreateUnbounded<Sample>();
    private readonly ConcurrentBag<byte[]> _framePool = new();
    private readonly List<(TimeSpan Time, int X, int Y)> _clicks = new();
    private readonly Dictionary<nint, (int X, int Y)> _hotspots = new();
    private AudioRecorder? _audio;
    private IRandomAccessStream? _stream;
    private readonly List<Task> _loops = new();
    private volatile bool _stopping;
    private Exception? _loopFailure;
    private bool _timerRaised;

    public RecordingSession(Drawing.Rectangle area, int fps, bool showCursor, bool highlightClicks)
    {
        _area = area;
        _fps = Math.Max(1, fps);
        _showCursor = showCursor;
        _highlightClicks = highlightClicks;
        // About two seconds of frames wait for the encoder; beyond that a frame is left out.
        _frames = Channel.CreateBounded<Sample>(new BoundedChannelOptions(_fps * 2) { SingleWriter = true });
        FilePath = Path.Combine(TempFolder, $"recording-{DateTime.Now:yyyyMMdd-HHmmss-fff}.mp4");
    }

    /// <summary>Where recordings are written until the user saves them elsewhere.</summary>
    public static string TempFolder { get; } = Path.Combine(Path.GetTempPath(), "Caldevel", "Recordings");

    public string FilePath { get; }
    public TimeSpan Elapsed => _clock.Elapsed;
    /// <summary>System sound was asked for but its device could not be opened.</summary>
    public bool SystemAudioMissing { get; private set; }
    /// <summary>The microphone was asked for but could not be opened.</summary>
    public bool MicrophoneMissing { get; private set; }
    /// <summary>The file has a sound track, but nothing was heard on it.</summary>
    public bool SoundWasSilent => _audio is { HasSources: true, HeardSound: false };

    /// <summary>Completes when the file is closed; faults when the recording failed.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>Deletes the recordings earlier runs left behind.</summary>
    public static void CleanupTempFolder()
    {
        if (!Directory.Exists(TempFolder)) return;
        foreach (var file in Directory.EnumerateFiles(TempFolder))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Opens the sound devices and the encoder, then starts recording.</summary>
    public async Task StartAsync(bool systemAudio, bool microphone)
    {
        try
        {
            Directory.CreateDirectory(TempFolder);
            if (systemAudio || microphone)
            {
                var audio = new AudioRecorder(systemAudio, microphone);
                SystemAudioMissing = audio.SystemAudioMissing;
                MicrophoneMissing = audio.MicrophoneMissing;
                // Without any source the file just gets no sound track.
                if (audio.HasSources) _audio = audio;
                else audio.Dispose();
            }

            var source = CreateSource();
            var profile = CreateProfile();
            var folder = await StorageFolder.GetFolderFromPathAsync(TempFolder);
            var file = await folder.CreateFileAsync(Path.GetFileName(FilePath), CreationCollisionOption.ReplaceExisting);
            _stream = await file.OpenAsync(FileAccessMode.ReadWrite);
            var prepared = await new MediaTranscoder().PrepareMediaStreamSourceTranscodeAsync(source, _stream, profile);
            if (!prepared.CanTranscode)
                throw new InvalidOperationException(prepared.FailureReason.ToString());

            // Sleeps in the frame loop are as fine as the system timer; 1 ms keeps 60 fps even.
            NativeMethods.timeBeginPeriod(1);
            _timerRaised = true;
            Resume();
            _loops.Add(Task.Factory.StartNew(RecordFrames, TaskCreationOptions.LongRunning));
            if (_audio is not null)
                _loops.Add(Task.Factory.StartNew(RecordSound, TaskCreationOptions.LongRunning));
            if (_highlightClicks)
                _loops.Add(Task.Factory.StartNew(WatchClicks, TaskCreationOptions.LongRunning));
            Completion = RunAsync(prepared.TranscodeAsync().AsTask());
        }
        catch
        {
            await EndAsync();
            DeleteFile();
            throw;
        }
    }

    public void Pause()
    {
        if (_audio is not null) _audio.Accepting = false;
        _clock.Pause();
    }

    public void Resume()
    {
        if (_audio is not null) _audio.Accepting = true;
        _clock.Start();
    }

    /// <summary>Ends the recording and waits until the file is closed.</summary>
    public Task StopAsync()
    {
        // The clock stops first, so the sound loop's last pass fills the track up to the end.
        Pause();
        _stopping = true;
        return Completion;
    }

    /// <summary>Ends the recording and removes its file.</summary>
    public async Task DiscardAsync()
    {
        try { await StopAsync(); }
        catch (Exception)
        {
            // The file goes anyway.
        }
        DeleteFile();
    }

    private async Task RunAsync(Task transcoding)
    {
        try
        {
            await transcoding;
        }
        finally
        {
            await EndAsync();
        }
        if (_loopFailure is { } failure)
            ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>Stops the loops and releases the devices and the file.</summary>
    private async Task EndAsync()
    {
        Pause();
        _stopping = true;
        // The channels are completed too, for when the encoder stopped pulling on its own.
        _frames.Writer.TryComplete();
        _sound.Writer.TryComplete();
        await Task.WhenAll(_loops).ConfigureAwait(false);
        _audio?.Dispose();
        _stream?.Dispose();
        _stream = null;
        if (_timerRaised)
        {
            NativeMethods.timeEndPeriod(1);
            _timerRaised = false;
        }
    }

    private void DeleteFile()
    {
        try { File.Delete(FilePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private (int Width, int Height) EncodedSize()
    {
        var scale = Math.Min(1.0, Math.Min((double)MaxEncodedWidth / _area.Width, (double)MaxEncodedHeight / _area.Height));
        // H.264 wants even sizes.
        return ((int)(_area.Width * scale) & ~1, (int)(_area.Height * scale) & ~1);
    }

    private MediaStreamSource CreateSource()
    {
        var video = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)_area.Width, (uint)_area.Height);
        video.FrameRate.Numerator = (uint)_fps;
        video.FrameRate.Denominator = 1;
        video.Properties[DefaultStrideAttribute] = (uint)(_area.Width * 4);
        var videoDescriptor = new VideoStreamDescriptor(video);

        var source = _audio is null
            ? new MediaStreamSource(videoDescriptor)
            : new MediaStreamSource(videoDescriptor,
                new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(AudioRecorder.SampleRate, AudioRecorder.Channels, 16)));
        source.CanSeek = false;
        source.BufferTime = TimeSpan.Zero;
        source.Starting += (_, e) => e.Request.SetActualStartPosition(TimeSpan.Zero);
        source.SampleRequested += OnSampleRequested;
        return source;
    }

    private MediaEncodingProfile CreateProfile()
    {
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        var (width, height) = EncodedSize();
        profile.Video.Width = (uint)width;
        profile.Video.Height = (uint)height;
        profile.Video.FrameRate.Numerator = (uint)_fps;
        profile.Video.FrameRate.Denominator = 1;
        // About 0.12 bits a pixel keeps text sharp in screen content.
        profile.Video.Bitrate = (uint)Math.Clamp((long)width * height * _fps * 12 / 100, 1_000_000, 50_000_000);
        profile.Audio = _audio is null
            ? null
            : AudioEncodingProperties.CreateAac(AudioRecorder.SampleRate, AudioRecorder.Channels, 192_000);
        return profile;
    }

    private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        var isVideo = request.StreamDescriptor is VideoStreamDescriptor;
        var reader = isVideo ? _frames.Reader : _sound.Reader;
        if (reader.TryRead(out var ready))
        {
            request.Sample = ToMediaSample(ready, isVideo);
            return;
        }
        // Nothing recorded yet: the encoder waits until the next frame or sound, or the end.
        var deferral = request.GetDeferral();
        _ = Task.Run(async () =>
        {
            try
            {
                // A null sample ends the stream.
                request.Sample = await reader.WaitToReadAsync().ConfigureAwait(false) && reader.TryRead(out var next)
                    ? ToMediaSample(next, isVideo)
                    : null;
            }
            finally
            {
                deferral.Complete();
            }
        });
    }

    private MediaStreamSample ToMediaSample(Sample sample, bool isVideo)
    {
        var media = MediaStreamSample.CreateFromBuffer(sample.Data.AsBuffer(0, sample.Length), sample.Time);
        media.Duration = sample.Duration;
        if (isVideo)
        {
            media.KeyFrame = true;
            // Once the pipeline is done with a frame, its array takes the next one.
            var data = sample.Data;
            media.Processed += (_, _) => _framePool.Add(data);
        }
        return media;
    }

    private void RecordFrames()
    {
        int width = _area.Width, height = _area.Height, size = width * height * 4;
        var frameLength = RecordingClock.FrameTime(1, _fps);
        var screen = NativeMethods.GetDC(0);
        var memory = NativeMethods.CreateCompatibleDC(screen);
        var header = new NativeMethods.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height, // top-down
            biPlanes = 1,
            biBitCount = 32
        };
        var dib = NativeMethods.CreateDIBSection(screen, ref header, NativeMethods.DIB_RGB_COLORS, out var bits, 0, 0);
        var oldBitmap = NativeMethods.SelectObject(memory, dib);
        var pen = NativeMethods.CreatePen(NativeMethods.PS_SOLID, 3, ClickMarkColor);
        try
        {
            if (dib == 0)
                throw new InvalidOperationException("CreateDIBSection failed.");
            var last = -1L;
            while (!_stopping)
            {
                if (!_clock.IsRunning)
                {
                    Thread.Sleep(5);
                    continue;
                }
                var elapsed = _clock.Elapsed;
                var frame = RecordingClock.FrameAt(elapsed, _fps);
                if (frame <= last)
                {
                    var wait = RecordingClock.FrameTime(last + 1, _fps) - elapsed;
                    Thread.Sleep(Math.Max(1, (int)Math.Ceiling(wait.TotalMilliseconds)));
                    continue;
                }

                // A failed grab (for instance while the secure desktop shows) repeats the last picture.
                NativeMethods.BitBlt(memory, 0, 0, width, height, screen, _area.X, _area.Y, NativeMethods.SRCCOPY);
                if (_highlightClicks) DrawClicks(memory, pen, elapsed);
                if (_showCursor) DrawCursor(memory);
                NativeMethods.GdiFlush();

                var data = _framePool.TryTake(out var pooled) ? pooled : new byte[size];
                Marshal.Copy(bits, data, 0, size);
                // A frame the encoder has no room for is left out; the next one follows at its own time.
                if (!_frames.Writer.TryWrite(new Sample(data, size, RecordingClock.FrameTime(frame, _fps), frameLength)))
                    _framePool.Add(data);
                last = frame;
            }
        }
        catch (Exception ex)
        {
            // Ends the whole recording; Completion then reports the failure.
            _loopFailure ??= ex;
            _stopping = true;
        }
        finally
        {
            NativeMethods.DeleteObject(pen);
            NativeMethods.SelectObject(memory, oldBitmap);
            if (dib != 0) NativeMethods.DeleteObject(dib);
            NativeMethods.DeleteDC(memory);
            NativeMethods.ReleaseDC(0, screen);
            _frames.Writer.TryComplete();
        }
    }

    private void DrawCursor(nint dc)
    {
        var info = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        if (!NativeMethods.GetCursorInfo(ref info) || (info.flags & NativeMethods.CURSOR_SHOWING) == 0 || info.hCursor == 0)
            return;
        if (!_hotspots.TryGetValue(info.hCursor, out var hotspot))
        {
            if (!NativeMethods.GetIconInfo(info.hCursor, out var icon))
                return;
            if (icon.hbmMask != 0) NativeMethods.DeleteObject(icon.hbmMask);
            if (icon.hbmColor != 0) NativeMethods.DeleteObject(icon.hbmColor);
            hotspot = (icon.xHotspot, icon.yHotspot);
            _hotspots[info.hCursor] = hotspot;
        }
        NativeMethods.DrawIconEx(dc, info.ptScreenPosX - hotspot.X - _area.X, info.ptScreenPosY - hotspot.Y - _area.Y,
            info.hCursor, 0, 0, 0, 0, NativeMethods.DI_NORMAL);
    }

    /// <summary>A ring at each recent click, widening as it ages.</summary>
    private void DrawClicks(nint dc, nint pen, TimeSpan now)
    {
        (TimeSpan Time, int X, int Y)[] marks;
        lock (_clicks)
        {
            _clicks.RemoveAll(c => now - c.Time > ClickMarkLife);
            marks = _clicks.ToArray();
        }
        if (marks.Length == 0) return;

        var oldPen = NativeMethods.SelectObject(dc, pen);
        var oldBrush = NativeMethods.SelectObject(dc, NativeMethods.GetStockObject(NativeMethods.NULL_BRUSH));
        foreach (var (time, x, y) in marks)
        {
            var radius = 10 + (int)(14 * Math.Max(0, (now - time).Ticks) / ClickMarkLife.Ticks);
            int cx = x - _area.X, cy = y - _area.Y;
            NativeMethods.Ellipse(dc, cx - radius, cy - radius, cx + radius, cy + radius);
        }
        NativeMethods.SelectObject(dc, oldBrush);
        NativeMethods.SelectObject(dc, oldPen);
    }

    /// <summary>Notes each press of a mouse button with where it happened.</summary>
    private void WatchClicks()
    {
        int[] buttons = [NativeMethods.VK_LBUTTON, NativeMethods.VK_RBUTTON, NativeMethods.VK_MBUTTON];
        var wasDown = new bool[buttons.Length];
        while (!_stopping)
        {
            for (var i = 0; i < buttons.Length; i++)
            {
                var down = (NativeMethods.GetAsyncKeyState(buttons[i]) & 0x8000) != 0;
                if (down && !wasDown[i] && _clock.IsRunning)
                {
                    var info = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
                    if (NativeMethods.GetCursorInfo(ref info))
                        lock (_clicks) _clicks.Add((_clock.Elapsed, info.ptScreenPosX, info.ptScreenPosY));
                }
                wasDown[i] = down;
            }
            // Often enough to catch even a quick click.
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Writes the mixed sound as 16-bit PCM, always up to the clock (a little behind it while
    /// recording), so the track keeps pace with the frames and stops where they stop.
    /// </summary>
    private void RecordSound()
    {
        var audio = _audio!;
        var samples = new float[AudioRecorder.SampleRate / 10 * AudioRecorder.Channels];
        var written = 0L;
        try
        {
            while (true)
            {
                var stopping = _stopping;
                var running = _clock.IsRunning;
                var until = running ? _clock.Elapsed - SoundLag : _clock.Elapsed;
                var target = RecordingClock.SamplesAt(until, AudioRecorder.SampleRate);
                while (written < target)
                {
                    var frames = (int)Math.Min(target - written, AudioRecorder.SampleRate / 10);
                    var count = frames * AudioRecorder.Channels;
                    audio.Read(samples, count);
                    var bytes = new byte[count * 2];
                    for (var i = 0; i < count; i++)
                    {
                        var value = (short)(samples[i] * short.MaxValue);
                        bytes[2 * i] = (byte)value;
                        bytes[2 * i + 1] = (byte)(value >> 8);
                    }
                    _sound.Writer.TryWrite(new Sample(bytes, bytes.Length,
                        TimeSpan.FromTicks(written * TimeSpan.TicksPerSecond / AudioRecorder.SampleRate),
                        TimeSpan.FromTicks(frames * TimeSpan.TicksPerSecond / AudioRecorder.SampleRate)));
                    written += frames;
                }
                if (stopping) break;
                Thread.Sleep(20);
            }
        }
        catch (Exception ex)
        {
            // Ends the whole recording; Completion then reports the failure.
            _loopFailure ??= ex;
            _stopping = true;
        }
        finally
        {
            _sound.Writer.TryComplete();
        }
    }

    private readonly record struct Sample(byte[] Data, int Length, TimeSpan Time, TimeSpan Duration);
}
