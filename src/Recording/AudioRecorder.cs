using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Caldevel.Recording;

/// <summary>
/// The system sound (WASAPI loopback) and the microphone, each at its device's format, brought to
/// 48 kHz stereo and mixed into one track. Sound is kept only while <see cref="Accepting"/> is set.
/// </summary>
internal sealed class AudioRecorder : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    // Below this the track counts as silent: a muted device delivers zeros, a live microphone
    // always some noise.
    private const float SilenceLevel = 0.0001f;

    private readonly List<IDisposable> _devices = new();
    private readonly List<ISampleProvider> _inputs = new();
    private float[] _scratch = Array.Empty<float>();
    private volatile bool _accepting;

    public AudioRecorder(bool systemAudio, bool microphone)
    {
        if (systemAudio)
            SystemAudioMissing = !TryOpen(OpenSystemAudio);
        if (microphone)
            MicrophoneMissing = !TryOpen(() => Add(new WasapiCapture(DefaultDevice(DataFlow.Capture))));
    }

    public bool SystemAudioMissing { get; }
    public bool MicrophoneMissing { get; }
    public bool HasSources => _inputs.Count > 0;
    public bool Accepting { set => _accepting = value; }
    public bool HeardSound { get; private set; }

    /// <summary>Fills <paramref name="output"/> with the next <paramref name="count"/> mixed samples; missing sound is silence.</summary>
    public void Read(float[] output, int count)
    {
        Array.Clear(output, 0, count);
        if (_scratch.Length < count)
            _scratch = new float[count];
        foreach (var input in _inputs)
        {
            var filled = 0;
            while (filled < count)
            {
                var read = input.Read(_scratch, filled, count - filled);
                if (read <= 0) break;
                filled += read;
            }
            for (var i = 0; i < filled; i++)
                output[i] += _scratch[i];
        }
        for (var i = 0; i < count; i++)
        {
            var sample = Math.Clamp(output[i], -1f, 1f);
            output[i] = sample;
            if (Math.Abs(sample) > SilenceLevel) HeardSound = true;
        }
    }

    public void Dispose()
    {
        foreach (var device in _devices)
        {
            try
            {
                if (device is WasapiCapture capture) capture.StopRecording();
                device.Dispose();
            }
            catch (Exception)
            {
                // A device that has gone away cannot be stopped; there is nothing left to release.
            }
        }
        _devices.Clear();
    }

    private bool TryOpen(Action open)
    {
        var opened = _devices.Count;
        try
        {
            open();
            return true;
        }
        catch (Exception)
        {
            // The recording goes on without this source; the caller says so.
            foreach (var device in _devices.Skip(opened))
                device.Dispose();
            _devices.RemoveRange(opened, _devices.Count - opened);
            return false;
        }
    }

    private static MMDevice DefaultDevice(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }

    private void OpenSystemAudio()
    {
        var capture = new WasapiLoopbackCapture(DefaultDevice(DataFlow.Render));
        Add(capture);
        // Loopback delivers nothing while nothing plays. Playing silence keeps it delivering, so
        // the sound after a quiet stretch keeps its place in time.
        try
        {
            var keepAlive = new WasapiOut(DefaultDevice(DataFlow.Render), AudioClientShareMode.Shared, true, 100);
            _devices.Add(keepAlive);
            keepAlive.Init(new SilenceProvider(capture.WaveFormat));
            keepAlive.Play();
        }
        catch (Exception)
        {
            // Without it the sound is still recorded; quiet stretches just shift it a little.
        }
    }

    private void Add(WasapiCapture capture)
    {
        _devices.Add(capture);
        // The buffer takes the plain form of the device's format, which NAudio's converters read.
        var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
        var buffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
        capture.DataAvailable += (_, e) =>
        {
            if (_accepting) buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        };
        capture.StartRecording();
        // Added last, so a device that fails to start leaves no input behind.
        _inputs.Add(ToTrackFormat(buffer.ToSampleProvider()));
    }

    private static ISampleProvider ToTrackFormat(ISampleProvider source)
    {
        if (source.WaveFormat.Channels == 1)
            source = new MonoToStereoSampleProvider(source);
        else if (source.WaveFormat.Channels > Channels)
            source = new MultiplexingSampleProvider(new[] { source }, Channels);
        if (source.WaveFormat.SampleRate != SampleRate)
            source = new WdlResamplingSampleProvider(source, SampleRate);
        return source;
    }
}
