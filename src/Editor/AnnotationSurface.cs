/*
 * Draws an EditorDocument at its own pixel size and layers editing overlays on top of it. The
 * overlays are a checkerboard under transparent documents, the selected item's frame and handles,
 * shading outside a crop rectangle, ruler guides with snapped axes, and a brush outline. Overlay
 * sizes and pen widths are divided by ViewScale, so they keep a fixed size on screen at any zoom.
 * Callers set the public properties. HitGuide, HitRotateHandle and HitHandle then test
 * document-space points against the same geometry that OnRender draws.
 */
using System.Windows;
using System.Windows.Media;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>
/// Element that renders the document together with selection, crop, guide and brush overlays.
/// </summary>
public sealed class AnnotationSurface : FrameworkElement
{
    /// <summary>
    /// Shared by every instance; these brushes are never changed after creation.
    /// </summary>
    private static readonly Brush AccentBrush = RenderHelpers.Freeze(new SolidColorBrush(Palette.Accent));
    private static readonly Brush GhostHandleBrush = RenderHelpers.Freeze(new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)));
    private static readonly Brush CropShadeBrush = RenderHelpers.Freeze(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)));
    private static readonly Brush CheckerLight = RenderHelpers.Freeze(new SolidColorBrush(Colors.White));
    private static readonly Brush CheckerDark = RenderHelpers.Freeze(new SolidColorBrush(Color.FromRgb(239, 239, 239)));

    public static readonly Color GuideColor = Color.FromRgb(0, 180, 255);
    private static readonly Brush GuideBrush = RenderHelpers.Freeze(new SolidColorBrush(GuideColor));
    private static readonly Brush SnapBrush = RenderHelpers.Freeze(new SolidColorBrush(Color.FromRgb(255, 45, 160)));

    public EditorDocument? Document { get; set; }

    public Annotation? Selected { get; set; }

    /// <summary>Crop rectangle in document coordinates; the area outside it is shaded.</summary>
    public Rect? CropRect { get; set; }

    /// <summary>Ruler guide positions in document coordinates.</summary>
    public IReadOnlyList<double> GuidesX { get; set; } = [];
    public IReadOnlyList<double> GuidesY { get; set; } = [];

    /// <summary>Scale applied when rendering; keeps handle size and line thickness constant on screen.</summary>
    public double ViewScale { get; set; } = 1;
    /// <summary>
    /// At ViewScale 2 this gives 9 / 2 = 4.5 document units, which render as 9 screen pixels.
    /// </summary>
    public double HandleSize => 9 / ViewScale;

    /// <summary>Whether ruler guides are drawn.</summary>
    public bool ShowGuides { get; set; }

    /// <summary>Document coordinate of the axis currently snapped to.</summary>
    public double? SnapX { get; set; }
    public double? SnapY { get; set; }

    /// <summary>Brush outline preview, document position and radius.</summary>
    public (Point Position, double Radius)? BrushPreview { get; set; }

    public AnnotationSurface()
    {
        // Without a focus visual style, no dashed focus rectangle is drawn around the surface.
        // ClipToBounds keeps overlays such as the rotate handle above the top edge from drawing
        // outside the element.
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The desired size is the document size whatever space is offered, and zero when there is
        // no document.
        return Document is { } doc ? new Size(doc.Width, doc.Height) : new Size(0, 0);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // With no document, nothing is drawn, not even the overlays.
        if (Document is not { } document)
        {
            return;
        }

        if (document.HasTransparency)
        {
            // The checkerboard is painted first so the document's transparent areas show it.
            dc.DrawRectangle(CreateChecker(), null, new Rect(0, 0, document.Width, document.Height));
        }

        DocumentRenderer.Render(dc, document, includeBackground: true);

        // An annotation that is hidden or no longer in the document gets no selection frame, even
        // if it is still assigned to Selected.
        if (Selected is not null && !Selected.IsHidden && document.Items.Contains(Selected))
        {
            DrawSelection(dc, Selected);
        }

        if (CropRect is { } crop)
        {
            // Subtracting the crop from the full document rectangle leaves a frame-shaped region,
            // so only the area outside the crop is shaded.
            Geometry outside = Geometry.Combine(
                new RectangleGeometry(new Rect(0, 0, document.Width, document.Height)),
                new RectangleGeometry(crop),
                GeometryCombineMode.Exclude,
                null);
            dc.DrawGeometry(CropShadeBrush, null, outside);
            dc.DrawRectangle(null, CreateDashedPen(Brushes.White), crop);
            // Dash lengths are multiples of pen thickness, so the offset of 4 shifts the accent
            // dashes into the white gaps. The border alternates white and accent every 4 screen
            // pixels and stays visible on any background.
            dc.DrawRectangle(null, CreateDashedPen(AccentBrush, 4), crop);
        }

        if (ShowGuides)
        {
            DrawGuides(dc, document);
        }

        if (BrushPreview is (var center, var radius))
        {
            // The radius is clamped to 2 screen pixels so a tiny brush still shows. A thin white
            // ring on a wider black one stays readable on both light and dark pixels.
            double r = Math.Max(radius, 2 / ViewScale);
            dc.DrawEllipse(null, new Pen(Brushes.Black, 2.5 / ViewScale), center, r, r);
            dc.DrawEllipse(null, new Pen(Brushes.White, 1 / ViewScale), center, r, r);
        }
    }

    private void DrawGuides(DrawingContext dc, EditorDocument document)
    {
        // Guides span the whole document. Snap lines are drawn afterwards so they cover a guide at
        // the same position.
        var pen = new Pen(GuideBrush, 1 / ViewScale);
        foreach (double x in GuidesX)
        {
            dc.DrawLine(pen, new Point(x, 0), new Point(x, document.Height));
        }

        foreach (double y in GuidesY)
        {
            dc.DrawLine(pen, new Point(0, y), new Point(document.Width, y));
        }

        // Snapped axis rendered magenta, contrasting strongly with guide color.
        var snap = new Pen(SnapBrush, 1 / ViewScale);
        if (SnapX is double sx)
        {
            dc.DrawLine(snap, new Point(sx, 0), new Point(sx, document.Height));
        }

        if (SnapY is double sy)
        {
            dc.DrawLine(snap, new Point(0, sy), new Point(document.Width, sy));
        }
    }

    /// <summary>Index of guide under point, or -1.</summary>
    public int HitGuide(Point p, out bool vertical)
    {
        // Vertical guides are searched before horizontal ones, so a point near both returns the
        // vertical guide. On a miss, -1 is returned with vertical left false.
        double tolerance = 4 / ViewScale;
        vertical = true;
        for (int i = GuidesX.Count - 1; i >= 0; i--)
        {
            if (Math.Abs(GuidesX[i] - p.X) <= tolerance)
            {
                return i;
            }
        }

        vertical = false;
        for (int i = GuidesY.Count - 1; i >= 0; i--)
        {
            if (Math.Abs(GuidesY[i] - p.Y) <= tolerance)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Document position of the rotation handle, or null when the item can't rotate.</summary>
    public Point? RotateHandle(Annotation item)
    {
        if (!item.CanRotate)
        {
            return null;
        }

        Rect frame = item.Frame;
        // The point lies 25 screen pixels above the top centre of the unrotated frame. It is then
        // rotated with the item, so the handle follows its rotation.
        Point stalk = new(frame.X + frame.Width / 2, frame.Top - 25 / ViewScale);
        return item.RotationMatrix.Transform(stalk);
    }

    public bool HitRotateHandle(Annotation item, Point p)
    {
        // The hit area is a circle, not a box. At ViewScale 1 its radius is 4.5 + 3 = 7.5 document
        // units.
        return RotateHandle(item) is { } handle && (handle - p).Length <= HandleSize / 2 + 3 / ViewScale;
    }

    private void DrawSelection(DrawingContext dc, Annotation item)
    {
        double margin = 3 / ViewScale;
        double handle = HandleSize;
        var pen = new Pen(AccentBrush, 1.2 / ViewScale);

        if (item.CanRotate)
        {
            Rect frame = item.Frame;
            frame.Inflate(margin, margin);
            // The frame and stalk are drawn inside the rotation transform. It is popped before the
            // handle is drawn because RotateHandle already returns a rotated point.
            dc.PushTransform(new MatrixTransform(item.RotationMatrix));
            dc.DrawRectangle(null, CreateDashedPen(AccentBrush), frame);
            // The inflated top is Top − 3/ViewScale. Going 22 further up ends the stalk at Top −
            // 25/ViewScale, which is the rotate handle's centre.
            dc.DrawLine(pen, new Point(frame.X + frame.Width / 2, frame.Top), new Point(frame.X + frame.Width / 2, frame.Top - 22 / ViewScale));
            dc.Pop();

            if (RotateHandle(item) is { } r)
            {
                dc.DrawEllipse(Brushes.White, pen, r, handle / 2, handle / 2);
                dc.DrawEllipse(AccentBrush, null, r, handle / 5, handle / 5);
            }
        }
        else
        {
            // Items that can't rotate get an axis-aligned frame around Bounds.
            Rect bounds = item.Bounds;
            bounds.Inflate(margin, margin);
            dc.DrawRectangle(null, CreateDashedPen(AccentBrush), bounds);
        }

        var handles = item.GetHandles();
        if (handles.Count == 0)
        {
            return;
        }

        for (int i = 0; i < handles.Count; i++)
        {
            Point p = handles[i];
            if (item.IsGhostHandle(i))
            {
                // Ghost handle, rendered as a small translucent dot.
                double ghostSize = handle * 0.35;
                dc.DrawEllipse(GhostHandleBrush, pen, p, ghostSize, ghostSize);
                continue;
            }

            // Handles are squares of side HandleSize centred on each point, with corners rounded
            // by 1.5 screen pixels. They are drawn outside the rotation transform, at the points
            // GetHandles returns.
            dc.DrawRoundedRectangle(Brushes.White, pen, new Rect(p.X - handle / 2, p.Y - handle / 2, handle, handle), 1.5 / ViewScale, 1.5 / ViewScale);
        }
    }

    private Brush CreateChecker()
    {
        // Sized in screen pixels so the pattern stays the same at any zoom.
        double cell = 8 / ViewScale;
        // The tile is 2×2 units, light with dark unit squares at (0,0) and (1,1). Stretch.Fill
        // maps it onto a viewport two cells wide, so at ViewScale 1 each 16×16 tile holds four
        // 8-pixel cells.
        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing(CheckerLight, null, new RectangleGeometry(new Rect(0, 0, 2, 2))));
        tile.Children.Add(new GeometryDrawing(CheckerDark, null, Geometry.Parse("M0,0 H1 V1 H0 Z M1,1 H2 V2 H1 Z")));

        return new DrawingBrush(tile)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, cell * 2, cell * 2),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
        };
    }

    private Pen CreateDashedPen(Brush brush, double offset = 0)
    {
        // Both the dash array and the offset are in multiples of pen thickness. That makes 4 on, 4
        // off equal 4 screen pixels each at any zoom.
        return new Pen(brush, 1 / ViewScale) { DashStyle = new DashStyle([4, 4], offset) };
    }

    /// <summary>Returns frontmost handle at point in document space, or -1.</summary>
    public int HitHandle(Annotation item, Point p)
    {
        IReadOnlyList<Point> handles = item.GetHandles();
        // The test is a square box, half a handle plus 2 screen pixels on each side, unlike the
        // circular rotate-handle test.
        double tolerance = HandleSize / 2 + 2 / ViewScale;
        // Iterate back-to-front so handles later in the list win.
        // The frontmost ghost handle is remembered and only wins when nothing firm was hit.
        int hit = -1;
        for (int i = handles.Count - 1; i >= 0; i--)
        {
            if (Math.Abs(handles[i].X - p.X) <= tolerance && Math.Abs(handles[i].Y - p.Y) <= tolerance)
            {
                if (!item.IsGhostHandle(i))
                {
                    return i;
                }

                if (hit < 0) hit = i;
            }
        }

        return hit;
    }
}
