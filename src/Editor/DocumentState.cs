/*
 * Holds the editable image as BGRA bytes along with its bitmap, the annotation list and the canvas
 * background, and snapshots and restores them. SetPixels keeps Pixels and Image in step,
 * recomputes HasTransparency and drops the cached composite. Every change to the pixels or the
 * background clears that cache, so EffectImage and EffectPixels are rebuilt on their next read.
 * Brush painting runs BeginPixelEdit, then InvalidatePixels for each touched area, then
 * EndPixelEdit, which switches Image to a writable bitmap and back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>
/// Items is cloned both on capture and on restore, so later edits never reach a stored snapshot.
/// </summary>
public sealed record DocumentState(BitmapSource Image, byte[] Pixels, List<Annotation> Items,
                                   CanvasBackground Background);

public sealed class EditorDocument
{
    public byte[] Pixels { get; private set; } = System.Array.Empty<byte>();
    public List<Annotation> Items { get; private set; } = new();

    /// <summary>A fully transparent capture is made opaque; anything else, and a blank page, keeps its alpha.</summary>
    public EditorDocument(BitmapSource source, bool isBlank = false)
    {
        // Only a capture that is entirely transparent is made opaque; a blank page keeps its alpha
        // even when it is fully transparent.
        byte[] pixels = isBlank || !Infrastructure.PixelUtil.IsFullyTransparent(source)
            ? Infrastructure.PixelUtil.ToBgra(source)
            : Infrastructure.PixelUtil.ToOpaqueBgra(source);
        SetPixels(pixels, source.PixelWidth, source.PixelHeight);
    }

    /// <summary>WPF bitmap the UI renders.</summary>
    public BitmapSource Image { get; private set; } = null!;
    public int Width => Image.PixelWidth;
    public int Height => Image.PixelHeight;
    public bool HasTransparency { get; private set; }

    private CanvasBackground _background = CanvasBackground.Default;
    public CanvasBackground Background
    {
        get => _background;
        set { _background = value; _composite = null; }
    }

    /// <summary>
    /// Null means the composite must be rebuilt on the next read.
    /// </summary>
    private (BitmapSource Image, byte[] Pixels)? _composite;

    /// <summary>The image as it looks on screen, with translucent regions composited over the
    /// canvas background.</summary>
    public BitmapSource EffectImage => Composite().Image;
    public byte[] EffectPixels => Composite().Pixels;

    private void SetPixels(byte[] pixels, int width, int height)
    {
        Image = Infrastructure.PixelUtil.CreateBitmap(pixels, width, height);
        Pixels = pixels;
        HasTransparency = Infrastructure.PixelUtil.HasTransparency(pixels);
        _composite = null;
    }

    private (BitmapSource Image, byte[] Pixels) Composite()
    {
        if (_composite is { } cached) return cached;
        // With no transparency or a hidden background, the composite is the image itself and no
        // copy is made.
        if (!HasTransparency || !Background.IsVisible)
            return (_composite = (Image, Pixels)).Value;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The background is drawn first so that translucent pixels blend over it.
            Background.Render(dc, Width, Height);
            dc.DrawImage(Image, new Rect(0, 0, Width, Height));
        }
        var rendered = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);

        // Read back as BGRA bytes so that EffectPixels has the same layout as Pixels.
        byte[] pixels = Infrastructure.PixelUtil.ToBgra(rendered);
        return (_composite = (Infrastructure.PixelUtil.CreateBitmap(pixels, Width, Height), pixels)).Value;
    }

    /// <summary>
    /// Image and Pixels are referenced, not copied; BeginPixelEdit clones Pixels before painting,
    /// which keeps a captured array unchanged.
    /// </summary>
    public DocumentState CaptureState() => new(Image, Pixels, Items.Select(i => i.Clone()).ToList(), Background);

    public void Restore(DocumentState state)
    {
        Image = state.Image;
        Pixels = state.Pixels;
        HasTransparency = Infrastructure.PixelUtil.HasTransparency(state.Pixels);
        Items = state.Items.Select(i => i.Clone()).ToList();
        // Assigning through the setter also clears the cached composite.
        Background = state.Background;
    }

    public void Crop(Int32Rect area)
    {
        // The area must lie inside the image, at 4 bytes per pixel. For example, X=10, Y=5,
        // Width=100 copies row 0 from offset (5*Width+10)*4, 400 bytes long.
        byte[] cropped = new byte[area.Width * area.Height * 4];
        for (int row = 0; row < area.Height; row++)
            System.Buffer.BlockCopy(Pixels, ((area.Y + row) * Width + area.X) * 4,
                                    cropped, row * area.Width * 4, area.Width * 4);

        SetPixels(cropped, area.Width, area.Height);

        var delta = new Vector(-area.X, -area.Y);
        // Annotations are shifted by the negative crop origin: a crop at (10,5) moves an item at
        // (30,20) to (20,15).
        foreach (var item in Items) item.Move(delta);
    }

    public void Flatten(BitmapSource rendered)
    {
        SetPixels(Infrastructure.PixelUtil.ToBgra(rendered), rendered.PixelWidth, rendered.PixelHeight);
        // The annotations are dropped, so the passed bitmap becomes the only content.
        Items = new List<Annotation>();
    }

    /// <summary>
    /// A frozen WriteableBitmap does not count, so it is handled as a regular image.
    /// </summary>
    public bool IsEditingPixels => Image is WriteableBitmap { IsFrozen: false };

    /// <summary>A brush tool is about to change the pixels: switch the image to a WriteableBitmap
    /// that can be painted into directly.</summary>
    public void BeginPixelEdit()
    {
        if (IsEditingPixels) return;
        // Cloned so that states sharing the old array are not painted into.
        Pixels = (byte[])Pixels.Clone();
        var bitmap = new WriteableBitmap(Width, Height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, Width, Height), Pixels, Width * 4, 0);
        Image = bitmap;
        _composite = null;
    }

    /// <summary>Flushes the area a brush just touched into the bitmap.</summary>
    public void InvalidatePixels(Int32Rect area)
    {
        if (Image is not WriteableBitmap { IsFrozen: false } bitmap || area.Width <= 0 || area.Height <= 0) return;
        // Copies only the touched rectangle out of Pixels, using a full row stride of Width*4.
        bitmap.WritePixels(area, Pixels, Width * 4, area.X, area.Y);
        // Set without scanning, since a brush may have written translucent pixels.
        HasTransparency = true;
        _composite = null;
    }

    /// <summary>Converts back to a regular image.</summary>
    public void EndPixelEdit()
    {
        // Rebuilds a regular bitmap from the edited array and rescans it for transparency.
        if (IsEditingPixels) SetPixels(Pixels, Width, Height);
    }

    /// <summary>Number/letter that <paramref name="step"/> prints next to its marker, counting
    /// the steps before it in progression order.</summary>
    public string GetStepLabel(StepAnnotation step)
    {
        // Counts matching steps up to and including this one. For example, if this step is the
        // second with the same numbering style, index becomes 2; Max keeps the label at 1 or
        // higher when nothing matches.
        int index = 0;
        foreach (var item in Items)
            if (item is StepAnnotation s && s.Style.StepNumbering == step.Style.StepNumbering)
            {
                index++;
                if (s == step) break;
            }
        return StepAnnotation.FormatLabel(System.Math.Max(1, index), step.Style.StepNumbering);
    }
}
