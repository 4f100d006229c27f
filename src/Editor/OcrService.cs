using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Caldevel.Editor;

/// <summary>
/// Optical character recognition using the built-in Windows OCR engine.  The language
/// comes from the user's Windows languages, with English as the fallback.
/// </summary>
static class OcrService
{
    /// <summary>
    /// Below this many pixels the image is scaled up before recognition.  The engine is
    /// tuned for document text; a six-by-eight pixel font simply does not resolve at
    /// that size.
    /// </summary>
    const int UpscaleBelowPixels = 2_000_000;

    /// <summary>
    /// Reads the text in an image, returning it laid out the way words sat on the
    /// screen: lines separated by line breaks, and a wider gap where two readings
    /// belong to different parts of the picture.
    /// </summary>
    public static async Task<string> RecognizeAsync(BitmapSource image)
    {
        // Created before any image work, so a machine with no usable OCR language fails with that
        // message before the image is scaled and encoded.
        var engine = CreateEngine();
        using var bitmap = await ToSoftwareBitmapAsync(Prepare(image));
        return Layout(await engine.RecognizeAsync(bitmap));
    }

    /// <summary>
    /// Words grouped back into the lines they were written on.  Two readings belong to
    /// the same line when their vertical extents overlap enough to call them one - which
    /// is what keeps a letter with a descender, or a capitalised one among lower-case,
    /// from starting a line of its own the way comparing box tops would.
    /// </summary>
    static string Layout(OcrResult result)
    {
        // Words are flattened out of the engine's own lines and regrouped by position, since the
        // engine's lines can join text from separate parts of the picture. Empty words and
        // zero-height boxes are dropped so no row is given a height of zero.
        var words = result.Lines
            .SelectMany(line => line.Words)
            .Select(word => (Text: word.Text, Box: new Rect(word.BoundingRect.X, word.BoundingRect.Y,
                word.BoundingRect.Width, word.BoundingRect.Height)))
            .Where(word => word.Text.Length > 0 && word.Box.Height > 0)
            .OrderBy(word => word.Box.Top + word.Box.Height / 2)
            .ToList();
        var rows = new List<Row>();
        foreach (var (text, box) in words)
        {
            var center = box.Top + box.Height / 2;
            // Sorted by centre, a word can only join one of the most recent rows; LastOrDefault
            // takes the nearest match. The centres must lie within 60% of the shorter height:
            // centres at 10 and 14 with heights 10 and 8 differ by 4, within the 4.8 limit.
            var row = rows.LastOrDefault(r =>
                center >= r.Top && center <= r.Bottom &&
                Math.Abs(r.Center - center) <= Math.Min(r.Height, box.Height) * 0.6);
            if (row is null) rows.Add(row = new Row());
            row.Add(text, box);
        }
        // Rows are sorted again because a row's centre moves as taller or shorter words widen it.
        rows.Sort((a, b) => a.Center.CompareTo(b.Center));
        // The height of a line of this text, as the middle of the lines' own heights -
        // so a full stop or an accent does not declare a paragraph break.
        var lineHeight = rows.Count == 0 ? 0 : rows.Select(r => r.Height).OrderBy(h => h).ElementAt(rows.Count / 2);
        var output = new System.Text.StringBuilder();
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                output.AppendLine();
                // More space between two lines than most of a line height means the
                // picture had a gap in it - a blank line, or the end of one region's text.
                if (rows[i].Top - rows[i - 1].Bottom > lineHeight * 0.9) output.AppendLine();
            }
            output.Append(rows[i].Text);
        }
        return output.ToString();
    }

    /// <summary>One line as OCR found it: its words, and where they were.</summary>
    sealed class Row
    {
        public double Top { get; private set; } = double.MaxValue;
        public double Bottom { get; private set; } = double.MinValue;
        public double Height => Bottom - Top;
        public double Center => (Top + Bottom) / 2;
        public void Add(string text, Rect box)
        {
            _words.Add((text, box));
            Top = Math.Min(Top, box.Top);
            Bottom = Math.Max(Bottom, box.Bottom);
        }

        public string Text => string.Join(" ", _words.OrderBy(w => w.Box.Left).Select(w => w.Text));
        readonly List<(string Text, Rect Box)> _words = [];
    }

    static OcrEngine CreateEngine()
    {
        // The user's own languages first, then English, so a machine with no matching
        // profile language still gives an answer rather than none.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is not null) return engine;
        var english = new Language("en-US");
        if (OcrEngine.IsLanguageSupported(english))
        {
            engine = OcrEngine.TryCreateFromLanguage(english);
            if (engine is not null) return engine;
        }
        throw new InvalidOperationException(Resources.Strings.Ocr_NoLanguage);
    }

    /// <summary>
    /// The region on a white field, scaled up when it is small.
    /// </summary>
    static BitmapSource Prepare(BitmapSource image)
    {
        var pixels = (long)image.PixelWidth * image.PixelHeight;
        // Under a quarter of the threshold (500,000 pixels) the image is tripled, under the full
        // threshold doubled, and from there it is left unchanged.
        double scale = pixels < UpscaleBelowPixels / 4 ? 3 : pixels < UpscaleBelowPixels ? 2 : 1;
        // Past the engine's maximum dimension the image is scaled down rather than
        // being refused - height is checked too, since the limit is on each axis.
        scale = Math.Min(scale, Math.Min((double)OcrEngine.MaxImageDimension / image.PixelWidth,
            (double)OcrEngine.MaxImageDimension / image.PixelHeight));
        // Rounding can bring a very thin image to zero, which RenderTargetBitmap refuses, so each
        // side is kept at least 1.
        var width = Math.Max(1, (int)Math.Round(image.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(image.PixelHeight * scale));

        var visual = new DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            var bounds = new Rect(0, 0, width, height);
            // White first, so transparent pixels reach the engine as white paper rather than
            // black.
            draw.DrawRectangle(Brushes.White, null, bounds);
            draw.DrawImage(image, bounds);   // alpha, if any survived, goes here
        }
        // High quality scaling keeps the strokes of upscaled print from breaking apart.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        // Rendering at 96 DPI keeps one device pixel equal to one image pixel, so the width and
        // height stay exact.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    static async Task<SoftwareBitmap> ToSoftwareBitmapAsync(BitmapSource image)
    {
        // Round-trip through PNG rather than hand-copying pixels.
        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        encoder.Save(stream);
        // The encoder leaves the stream at its end; the decoder must read it from the start.
        stream.Position = 0;
        using var random = stream.AsRandomAccessStream();
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(random);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }
}
