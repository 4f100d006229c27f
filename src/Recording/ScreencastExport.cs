using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Caldevel.Recording;

/// <summary>
/// Cuts the kept part out of a recording and writes it as MP4 or as an animated GIF, with Windows'
/// own media and imaging APIs. Each method returns the first frame of the result, for the history.
/// </summary>
internal static class ScreencastExport
{
    /// <summary>Frames asked from the decoder at once; a long GIF never holds all its frames.</summary>
    private const int FrameBatch = 16;

    /// <summary>Writes start..end (null: to the end) as MP4, leaving out the sound when asked.</summary>
    public static async Task<BitmapSource?> WriteMp4Async(string source, string target, TimeSpan start, TimeSpan? end,
        bool sound, IProgress<double> progress)
    {
        var sourceFile = await StorageFile.GetFileFromPathAsync(source);
        var clip = await ClipAsync(sourceFile, start, end);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);

        if (start == TimeSpan.Zero && end is null && sound)
        {
            // Nothing to cut or drop: the recording itself is the result, without a second encode.
            File.Copy(source, target, overwrite: true);
        }
        else
        {
            // The source's own profile keeps its size, frame rate and bit rate.
            var profile = await MediaEncodingProfile.CreateFromFileAsync(sourceFile);
            // A profile without audio properties makes the transcoder leave the audio track out.
            if (!sound) profile.Audio = null;
            var result = await composition
                .RenderToFileAsync(await CreateFileAsync(target), MediaTrimmingPreference.Precise, profile)
                .AsTask(new Progress<double>(percent => progress.Report(percent / 100)));
            if (result != TranscodeFailureReason.None)
                throw new InvalidOperationException(result.ToString());
        }

        var (width, height) = VideoSize(clip, 0);
        using var first = await composition.GetThumbnailAsync(TimeSpan.Zero, width, height, VideoFramePrecision.NearestFrame);
        return Decode(first);
    }

    /// <summary>
    /// Writes start..end (null: to the end) as a looping GIF of <paramref name="fps"/> frames a
    /// second, scaled down to <paramref name="maxWidth"/> (0 keeps the recorded width).
    /// </summary>
    public static async Task<BitmapSource?> WriteGifAsync(string source, string target, TimeSpan start, TimeSpan? end,
        int fps, int maxWidth, IProgress<double> progress)
    {
        var clip = await ClipAsync(await StorageFile.GetFileFromPathAsync(source), start, end);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);

        var (width, height) = VideoSize(clip, maxWidth);
        int count = Math.Max(1, (int)(clip.TrimmedDuration.TotalSeconds * fps));
        BitmapSource? firstFrame = null;

        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        var gif = new AnimatedGifWriter(output);
        for (int batch = 0; batch < count; batch += FrameBatch)
        {
            var times = Enumerable.Range(batch, Math.Min(FrameBatch, count - batch))
                .Select(n => TimeSpan.FromSeconds(n / (double)fps)).ToList();
            var images = await composition.GetThumbnailsAsync(times, width, height, VideoFramePrecision.NearestFrame);
            for (int i = 0; i < images.Count; i++)
            {
                using var image = images[i];
                var frame = Decode(image);
                firstFrame ??= frame;
                // GIF delays are whole hundredths; rounding the running time instead of each delay
                // keeps 15 fps at 7, 6, 7... so the animation does not drift.
                int n = batch + i;
                gif.AddFrame(frame, (int)Math.Round((n + 1) * 100.0 / fps) - (int)Math.Round(n * 100.0 / fps));
            }
            progress.Report((double)(batch + times.Count) / count);
        }
        gif.Finish();
        return firstFrame;
    }

    private static async Task<MediaClip> ClipAsync(StorageFile source, TimeSpan start, TimeSpan? end)
    {
        var clip = await MediaClip.CreateFromFileAsync(source);
        clip.TrimTimeFromStart = start;
        if (end is { } stop && stop < clip.OriginalDuration)
            clip.TrimTimeFromEnd = clip.OriginalDuration - stop;
        return clip;
    }

    /// <summary>The recorded size, narrowed to maxWidth with the same aspect ratio; never enlarged.</summary>
    private static (int Width, int Height) VideoSize(MediaClip clip, int maxWidth)
    {
        var properties = clip.GetVideoEncodingProperties();
        int width = (int)properties.Width, height = (int)properties.Height;
        if (maxWidth <= 0 || maxWidth >= width)
            return (width, height);
        return (maxWidth, Math.Max(1, (int)Math.Round(height * (double)maxWidth / width)));
    }

    private static async Task<StorageFile> CreateFileAsync(string path)
    {
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(Path.GetFullPath(path)));
        return await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
    }

    /// <summary>Decodes a thumbnail stream; frozen, so it can leave the worker thread.</summary>
    private static BitmapSource Decode(Windows.Storage.Streams.IRandomAccessStream image)
    {
        using var stream = image.AsStream();
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }
}

/// <summary>
/// Joins frames into one looping GIF. WPF's GifBitmapEncoder writes neither the NETSCAPE2.0 loop
/// block nor frame delays, so each frame is encoded on its own and its image block is copied into
/// a file whose header, loop block and per-frame delays are written here.
/// </summary>
internal sealed class AnimatedGifWriter
{
    private readonly Stream _output;
    private bool _started;

    public AnimatedGifWriter(Stream output) => _output = output;

    /// <summary>The file header, sized by the first frame.</summary>
    private void Start(int width, int height)
    {
        _started = true;
        Write(Encoding.ASCII.GetBytes("GIF89a"));
        // Logical screen without a global colour table: every frame brings its own palette.
        Write([(byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0, 0, 0]);
        // Application block NETSCAPE2.0, loop count 0: the animation repeats forever.
        Write([0x21, 0xFF, 0x0B]);
        Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
        Write([0x03, 0x01, 0x00, 0x00, 0x00]);
    }

    /// <param name="delay">How long the frame shows, in hundredths of a second.</param>
    public void AddFrame(BitmapSource frame, int delay)
    {
        if (!_started) Start(frame.PixelWidth, frame.PixelHeight);
        // An optimal 256-colour palette per frame keeps screen content far truer than the fixed
        // palette the encoder would use for a full-colour frame.
        var colors = new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        var indexed = new FormatConvertedBitmap(colors, PixelFormats.Indexed8, new BitmapPalette(colors, 256), 0);
        var encoder = new GifBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(indexed));
        byte[] gif;
        using (var single = new MemoryStream())
        {
            encoder.Save(single);
            gif = single.ToArray();
        }

        // The single GIF's global colour table becomes this frame's local one.
        byte screenFlags = gif[10];
        int pos = 13;
        var table = ReadOnlySpan<byte>.Empty;
        if ((screenFlags & 0x80) != 0)
        {
            int size = 3 << ((screenFlags & 0x07) + 1);
            table = gif.AsSpan(pos, size);
            pos += size;
        }
        // Skip whatever extensions the encoder wrote ahead of the image.
        while (gif[pos] == 0x21)
            pos = SkipSubBlocks(gif, pos + 2);
        if (gif[pos] != 0x2C)
            throw new InvalidDataException();

        // Graphic control: leave the frame in place, no transparency, the delay.
        Write([0x21, 0xF9, 0x04, 0x04, (byte)delay, (byte)(delay >> 8), 0x00, 0x00]);

        byte[] descriptor = gif[pos..(pos + 10)];
        int data = pos + 10;
        if ((descriptor[9] & 0x80) != 0)
            data += 3 << ((descriptor[9] & 0x07) + 1);
        else
            descriptor[9] = (byte)((descriptor[9] & 0x40) | 0x80 | (screenFlags & 0x07));
        Write(descriptor);
        if ((gif[pos + 9] & 0x80) == 0)
            Write(table);
        // The local table (if the encoder wrote one), the LZW code size and the image sub-blocks.
        int end = SkipSubBlocks(gif, data + 1);
        Write(gif.AsSpan((pos + 10)..end));
    }

    public void Finish()
    {
        _output.WriteByte(0x3B);
        _output.Flush();
    }

    /// <summary>Returns the position after the sub-blocks that start at pos, terminator included.</summary>
    private static int SkipSubBlocks(byte[] gif, int pos)
    {
        while (gif[pos] != 0)
            pos += gif[pos] + 1;
        return pos + 1;
    }

    private void Write(ReadOnlySpan<byte> bytes) => _output.Write(bytes);
}
