using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

public sealed class TextAnnotation : Annotation
{
    private const int TailHandle = 8;
    private Rect _dragOrigin;

    public Point Position { get; set; }

    /// <summary>Explicit box size. An unset dimension tracks the content.</summary>
    public double? BoxWidth { get; set; }

    public double? BoxHeight { get; set; }

    public string Text { get; set; } = string.Empty;

    /// <summary>The tip of the bubble's tail. When unset, it defaults to a point below and left of the box.</summary>
    public Point? TailTip { get; set; }

    public override ToolKind Kind => ToolKind.Text;

    /// <summary>The inset between the box edge and the text. It scales with the font and widens with the
    /// stroke, so a thick bubble leaves its text clear of the border.</summary>
    public double Padding => Math.Round(Math.Max(4, Style.FontSize * 0.4)) + Math.Max(0, Style.Thickness) / 2;

    /// <summary>Whether this shape grows a tail. The plain shapes have none, so their tail handle is
    /// hidden.</summary>
    public bool HasTail => Style.TextShape is not (TextShape.None or TextShape.Frame);

    private double BumpRadius => Math.Max(6, Style.FontSize * 0.7);

    /// <summary>The box of a speech bubble of this area. Ovals and clouds are wider than their text area on
    /// every diagonal, so the box is scaled up to keep the text off the outline.</summary>
    private double ToBox(double area) => Style.TextShape switch
    {
        TextShape.Oval => area * Math.Sqrt(2),
        TextShape.Cloud => area * Math.Sqrt(2) + 2 * BumpRadius,
        _ => area,
    };

    /// <summary>The usable area inside a speech bubble box, inside which the text is laid out.</summary>
    private double ToArea(double box) => Style.TextShape switch
    {
        TextShape.Oval => box / Math.Sqrt(2),
        TextShape.Cloud => Math.Max(0, box - 2 * BumpRadius) / Math.Sqrt(2),
        _ => box,
    };

    /// <summary>The narrowest the box can be while still holding two characters of the text, so the editor's
    /// caret and a lone character both fit rather than the box folding down to nothing.</summary>
    public double MinBoxWidth => ToBox(Style.FontSize * 2 + 2 * Padding);

    private FormattedText Format(string text, Color color)
    {
        var layout = RenderHelpers.FormatText(text, Style.FontSize, color, Style.Bold);
        layout.Trimming = TextTrimming.None;
        layout.TextAlignment = Style.TextAlign;
        return layout;
    }

    /// <summary>The single source of the geometry, so the drawn text and the hit-testable box always agree.</summary>
    private Layout GetLayout()
    {
        // An empty text is measured as a single space, so the box keeps one line of height and the
        // caret has somewhere to sit.
        var text = Format(Text.Length == 0 ? " " : Text, Style.Foreground);
        var padding = Padding;

        double width;
        if (BoxWidth is { } boxWidth)
        {
            // An explicit width below MinBoxWidth is raised to it, so a stored BoxWidth can be
            // narrower than the drawn box.
            width = Math.Max(boxWidth, MinBoxWidth);
            // The 0.01 slack keeps a line that exactly fills the area from wrapping; the floor of
            // 1 keeps MaxTextWidth positive when the padding eats the whole area.
            text.MaxTextWidth = Math.Max(1, ToArea(width) - 2 * padding + 0.01);
        }
        else
        {
            width = ToBox(text.WidthIncludingTrailingWhitespace + 2 * padding);
            // Auto width: the wrap limit is the text's own width plus a hair, so the measured line
            // never wraps on rounding. The box is then scaled up by ToBox for ovals and clouds.
            text.MaxTextWidth = Math.Max(1, text.WidthIncludingTrailingWhitespace + 0.01);
        }

        // BoxHeight only ever enlarges the box; the text height always wins, so a short pinned box
        // grows to fit wrapped lines.
        var height = Math.Max(BoxHeight ?? 0, ToBox(text.Height + 2 * padding));
        var box = new Rect(Position, new Size(width, height));

        var areaWidth = ToArea(width);
        var areaHeight = ToArea(height);
        // The area is centred in the box; for an oval of width 141.4, the area is 100 wide and
        // starts 20.7 in from each side.
        var area = new Rect(box.X + (width - areaWidth) / 2, box.Y + (height - areaHeight) / 2, areaWidth, areaHeight);

        return new Layout(box, area, text, new Point(area.X + padding, area.Y + (area.Height - text.Height) / 2));
    }

    public Rect Box => GetLayout().Box;

    public Point TextOrigin => GetLayout().Origin;

    /// <summary>The effective wrap width, for the inline editor to mirror the painted text.</summary>
    public double? WrapWidth => BoxWidth is null ? null : GetLayout().Text.MaxTextWidth;

    /// <summary>Where a new tail points: diagonally down-left of the box, at a distance scaled by the font
    /// size.</summary>
    public Point DefaultTailTip(Rect box) => new(box.Left - Style.FontSize, box.Bottom + Style.FontSize * 2);

    private Point Tip(Rect box) => TailTip ?? DefaultTailTip(box);

    public override Rect Bounds
    {
        get
        {
            var layout = GetLayout();
            // The outline can reach past the box through the tail, so the bounds take the union,
            // then grow by half the stroke that straddles the edge.
            var bounds = ShapeFor(layout.Box).Bounds;
            bounds.Union(layout.Box);
            var inflate = Math.Max(0, Style.Thickness) / 2;
            bounds.Inflate(inflate, inflate);
            return bounds;
        }
    }

    public override bool IsDegenerate => string.IsNullOrWhiteSpace(Text);

    public override bool HitTest(Point point, double tolerance)
    {
        var shape = ShapeFor(GetLayout().Box);
        if (shape.FillContains(point))
        {
            return true;
        }
        // The pen widens the stroke test by the tolerance on each side plus the visible stroke, so
        // clicks near a thin outline still land.
        var pen = new Pen(Brushes.Black, 2 * tolerance + Math.Max(0, Style.Thickness));
        return shape.StrokeContains(pen, point);
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        if (string.IsNullOrEmpty(Text))
        {
            return;
        }
        var layout = GetLayout();

        var outlined = RenderShape(dc, layout.Box);
        // The text shadow is drawn only when no outline was drawn, since a drawn outline carries
        // its own shadow through DrawWithShadow.
        if (!outlined && Style.Shadow)
        {
            var shadow = Format(Text, Color.FromArgb(90, 0, 0, 0));
            shadow.MaxTextWidth = layout.Text.MaxTextWidth;
            dc.DrawText(shadow, new Point(layout.Origin.X + 1.5, layout.Origin.Y + 1.5));
        }

        dc.DrawText(layout.Text, layout.Origin);
    }

    /// <summary>Draws the bubble outline alone.</summary>
    public void RenderOutline(DrawingContext dc) => RenderShape(dc, GetLayout().Box);

    private bool RenderShape(DrawingContext dc, Rect box)
    {
        if (Style.TextShape == TextShape.None)
        {
            return false;
        }
        var fill = RenderHelpers.BrushOrNull(Style.Fill);
        var pen = RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash, PenLineCap.Round);
        if (fill is null && pen is null)
        {
            return false;
        }

        RenderHelpers.DrawWithShadow(dc, ShapeFor(box), fill, pen, Style.Shadow);
        return true;
    }

    // A one-entry cache keyed on everything the outline depends on.
    private ShapeKey _cachedKey;
    private Geometry? _cachedShape;

    private Geometry ShapeFor(Rect box)
    {
        // A shape without a tail keys on a default tip, so moving the tip alone never rebuilds a
        // tail-less outline.
        var key = new ShapeKey(box, HasTail ? Tip(box) : default, Style.TextShape, Style.CornerRadius,
            BumpRadius, Style.Thickness, Style.CloudBubbles);
        // The key covers every input to BuildShape; a new input added there must also go into
        // ShapeKey, or a stale outline is reused.
        if (_cachedShape is null || key != _cachedKey)
        {
            _cachedShape = BuildShape(box, key.Tip);
            _cachedKey = key;
        }
        return _cachedShape;
    }

    private Geometry BuildShape(Rect box, Point tip)
    {
        Geometry shape = Style.TextShape switch
        {
            TextShape.Balloon => WithTail(new RectangleGeometry(box, Style.CornerRadius, Style.CornerRadius),
                BalloonTail(box, tip)),
            TextShape.Oval => WithTail(new EllipseGeometry(box), OvalTail(box, tip)),
            TextShape.Cloud => Cloud(box, tip),
            _ => new RectangleGeometry(box, Style.CornerRadius, Style.CornerRadius),
        };
        // Frozen so the cached geometry can be shared across renders without change tracking.
        shape.Freeze();
        return shape;
    }

    private static Geometry WithTail(Geometry body, Geometry? tail) =>
        tail is null ? body : Geometry.Combine(body, tail, GeometryCombineMode.Union, null);

    /// <summary>A straight-sided tail, two base points and the tip.</summary>
    private static Geometry Triangle(Point a, Point b, Point tip)
    {
        var figure = new StreamGeometry();
        using (var context = figure.Open())
        {
            context.BeginFigure(a, isFilled: true, isClosed: true);
            context.LineTo(tip, isStroked: true, isSmoothJoin: true);
            context.LineTo(b, isStroked: true, isSmoothJoin: true);
        }
        return figure;
    }

    /// <summary>The tail base on a balloon, on the edge facing the tip, kept clear of the rounded
    /// corners.</summary>
    private Geometry? BalloonTail(Rect box, Point tip)
    {
        if (box.Contains(tip))
        {
            return null; // a tip dropped back inside the box recedes into it
        }
        var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        var direction = tip - center;
        // Each offset is divided by the box's own size, so the tail picks its side by
        // aspect-relative direction; the floor of 1 avoids dividing by zero on a collapsed box.
        var horizontal = Math.Abs(direction.X) / Math.Max(1, box.Width)
            > Math.Abs(direction.Y) / Math.Max(1, box.Height);

        var corner = Math.Min(Style.CornerRadius, Math.Min(box.Width, box.Height) / 2);
        // The base is pulled inside the edge by the stroke width plus one, so the union leaves no
        // seam where tail meets body.
        var inset = Math.Max(1d, Style.Thickness) + 1;
        var span = horizontal ? box.Height : box.Width;
        // The tail base is an eighth of the edge either way of its centre, but never wider than
        // the straight part between corners, and at least 1.
        var half = Math.Max(1, Math.Min(span * 0.125, (span - 2 * corner) / 2));

        var low = (horizontal ? box.Top : box.Left) + corner + half;
        var high = (horizontal ? box.Bottom : box.Right) - corner - half;
        var middle = horizontal ? center.Y : center.X;
        var aim = horizontal ? tip.Y : tip.X;
        // The base sits halfway between the edge centre and the tip's coordinate, clamped off the
        // corners; when the corners leave no room it stays centred.
        var along = low > high ? middle : Math.Clamp((middle + aim) / 2, low, high);

        if (horizontal)
        {
            var edge = direction.X < 0 ? box.Left + inset : box.Right - inset;
            return Triangle(new Point(edge, along - half), new Point(edge, along + half), tip);
        }
        var side = direction.Y < 0 ? box.Top + inset : box.Bottom - inset;
        return Triangle(new Point(along - half, side), new Point(along + half, side), tip);
    }

    private static Point OnEllipse(Point center, double rx, double ry, double angle) =>
        new(center.X + rx * Math.Cos(angle), center.Y + ry * Math.Sin(angle));

    private static bool InsideEllipse(Point center, double rx, double ry, Point p)
    {
        if (rx <= 0 || ry <= 0)
        {
            return false;
        }
        var u = (p.X - center.X) / rx;
        var v = (p.Y - center.Y) / ry;
        return u * u + v * v <= 1;
    }

    /// <summary>How far <paramref name="p"/> lies beyond an ellipse along its ray from the centre, measured
    /// in pixels rather than parameter steps, so back-off distances mean the same thing on any element size.
    /// Negative results are the depth inside the ellipse, in the same pixel scale.</summary>
    private static double OutsideDistance(Point center, double rx, double ry, Point p)
    {
        var vector = p - center;
        // The normalised radius: 1 on the ellipse, 2 at twice the distance along the same ray.
        var ratio = Math.Sqrt(Math.Pow(vector.X / rx, 2) + Math.Pow(vector.Y / ry, 2));
        if (ratio < 1e-9)
        {
            // dead centre: every ray leads out of the ellipse, so stop at its shorter side
            return -Math.Min(rx, ry);
        }
        // The fraction of the ray beyond the ellipse; a point at ratio 2 and 100 pixels out is 50
        // pixels outside.
        return vector.Length * (1 - 1 / ratio);
    }

    /// <summary>The ellipse's own parameter for the ray towards <paramref name="tip"/>: the angle whose
    /// <see cref="OnEllipse"/> point names that direction, aspect-corrected.</summary>
    private static double AngleToward(Point center, double rx, double ry, Point tip) =>
        Math.Atan2((tip.Y - center.Y) / Math.Max(1, ry), (tip.X - center.X) / Math.Max(1, rx));

    private Geometry? OvalTail(Rect box, Point tip)
    {
        var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        double rx = box.Width / 2, ry = box.Height / 2;
        if (InsideEllipse(center, rx, ry, tip))
        {
            return null;
        }
        var angle = AngleToward(center, rx, ry, tip);
        // The base points sit at 94 percent of the radii so the tail overlaps the body, spread
        // 0.24 radians either side of the tip's direction.
        return Triangle(OnEllipse(center, rx * 0.94, ry * 0.94, angle - 0.24),
            OnEllipse(center, rx * 0.94, ry * 0.94, angle + 0.24), tip);
    }

    /// <summary>A bumpy ring of lobes, each centred on the ellipse of the radii shrunk by one lobe so the
    /// outer edges land on the box. A tip inside the cloud produces no tail at all.</summary>
    private Geometry Cloud(Rect box, Point tip)
    {
        var bump = BumpRadius;
        var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        // The lobe centres ride an ellipse shrunk by one bump, floored at 1 so a tiny box still
        // yields a valid ring.
        var rx = Math.Max(1, box.Width / 2 - bump);
        var ry = Math.Max(1, box.Height / 2 - bump);

        // One lobe per 1.75 bump radii of the ellipse's approximate perimeter, with at least six.
        var h = Math.Pow((rx - ry) / (rx + ry), 2);
        // This is a Ramanujan approximation of the ellipse perimeter.
        var perimeter = Math.PI * (rx + ry) * (1 + 3 * h / (10 + Math.Sqrt(4 - 3 * h)));
        var lobes = Math.Max(6, (int)Math.Round(perimeter / (bump * 1.75)));

        Geometry outline = new EllipseGeometry(center, rx, ry);
        for (var i = 0; i < lobes; i++)
        {
            var angle = 2 * Math.PI * i / lobes;
            var lobe = new EllipseGeometry(OnEllipse(center, rx, ry, angle), bump, bump);
            outline = Geometry.Combine(outline, lobe, GeometryCombineMode.Union, null);
        }

        // The lobes reach out to the shrunken radii plus one bump, so that enlarged ellipse is the
        // test for a tip inside the cloud.
        if (!HasTail || InsideEllipse(center, rx + bump, ry + bump, tip))
        {
            return outline; // a tip dropped back inside the lobes makes no tail, it recedes into the cloud
        }

        var chain = new GeometryGroup { FillRule = FillRule.Nonzero };
        chain.Children.Add(outline);

        // Bubbles trail from the tip back towards the cloud, growing from the smallest at the tip to the
        // largest nearest the cloud.
        var direction = center - tip;
        direction.Normalize();
        var gap = Math.Max(2d, bump * 0.35);
        var small = Math.Max(2d, bump * 0.32);
        var large = Math.Max(small, bump * 0.72);
        var spacing = 2 * large + gap;
        // The usable run from the tip to the cloud, leaving a gap and one large bubble's room near
        // the lobes; never negative.
        var tail = Math.Max(0, OutsideDistance(center, rx + bump, ry + bump, tip) - gap - large);

        // A positive CloudBubbles fixes the count; otherwise as many as fit at full spacing,
        // between 1 and 40.
        var bubbles = Style.CloudBubbles > 0 ? Style.CloudBubbles : Math.Clamp((int)(tail / spacing) + 1, 1, 40);
        var step = bubbles > 1 ? tail / (bubbles - 1) : 0;

        // Where there is no room at full size, the chain shrinks in proportion.
        var scale = bubbles > 1 ? Math.Min(1d, step / spacing) : 1;

        for (var i = 0; i < bubbles; i++)
        {
            // A lone bubble takes the midpoint size between smallest and largest.
            var fraction = bubbles > 1 ? (double)i / (bubbles - 1) : 0.5;
            var radius = Math.Max(1d, (small + (large - small) * fraction) * scale);
            var point = tip + direction * (step * i);

            // Stop once a bubble would run into the lobes.
            if (OutsideDistance(center, rx + bump, ry + bump, point) < radius * 0.8)
            {
                break;
            }
            chain.Children.Add(new EllipseGeometry(point, radius, radius));
        }

        return chain;
    }

    public override void Move(Vector delta)
    {
        Position += delta;
        if (TailTip is { } tip)
        {
            // An unset tip is left unset, since the default follows the box anyway.
            TailTip = tip + delta;
        }
    }

    public override IReadOnlyList<Point> GetHandles()
    {
        var box = GetLayout().Box;
        var midX = box.Left + box.Width / 2;
        var midY = box.Top + box.Height / 2;
        var handles = new List<Point>
        {
            box.TopLeft, new(midX, box.Top), box.TopRight,
            new(box.Right, midY),
            box.BottomRight, new(midX, box.Bottom), box.BottomLeft,
            new(box.Left, midY),
        };
        if (HasTail)
        {
            handles.Add(Tip(box));
        }
        return handles;
    }

    public override void BeginHandleDrag(int index)
    {
        _dragOrigin = GetLayout().Box;
        // Materialise the default tip now, so resizing the box doesn't drag the tail with it.
        TailTip ??= DefaultTailTip(_dragOrigin);
    }

    public override void MoveHandle(int index, Point p, bool constrain)
    {
        // The tail handle is always at index 8, after the eight box handles listed in GetHandles.
        if (index == TailHandle)
        {
            TailTip = p;
            return;
        }

        // Resizing is measured from the box at drag start, not the current one, so each move is
        // applied to one fixed origin.
        var box = _dragOrigin;
        var rect = index switch
        {
            0 => RectAnnotation.FromAnchor(box.BottomRight, p, constrain),
            1 => new Rect(new Point(box.Left, p.Y), box.BottomRight),
            2 => RectAnnotation.FromAnchor(box.BottomLeft, p, constrain),
            3 => new Rect(box.TopLeft, new Point(p.X, box.Bottom)),
            4 => RectAnnotation.FromAnchor(box.TopLeft, p, constrain),
            5 => new Rect(box.TopLeft, new Point(box.Right, p.Y)),
            6 => RectAnnotation.FromAnchor(box.TopRight, p, constrain),
            7 => new Rect(new Point(p.X, box.Top), box.BottomRight),
            _ => box,
        };

        // Keep the box at least MinBoxWidth wide, growing it away from the edge that stays fixed.
        var minWidth = MinBoxWidth;
        if (rect.Width < minWidth)
        {
            // Handles 0, 6 and 7 sit on the left edge, the side that moves when dragging
            // leftwards.
            var onLeft = index == 0 || index is 6 or 7;
            var dragging = p.X < box.Right;
            // When the left edge is dragged left of the right edge, the right edge stays put and
            // the box grows leftwards; otherwise the left edge stays fixed.
            rect = new Rect(onLeft && dragging ? rect.Right - minWidth : rect.Left,
                rect.Top, minWidth, rect.Height);
        }

        Position = rect.TopLeft;
        BoxWidth = rect.Width;
        BoxHeight = rect.Height;
    }

    public override bool RemoveHandle(int index)
    {
        // The tail handle can't be removed; a box handle resets an explicit size, if there is one.
        if (index >= TailHandle || (BoxWidth is null && BoxHeight is null))
        {
            return false;
        }
        BoxWidth = null;
        BoxHeight = null;
        return true;
    }

    public override Annotation Clone()
    {
        var copy = (TextAnnotation)base.Clone();
        // The clone drops the cached outline, so its first draw builds from its own state.
        copy._cachedShape = null; // frozen and immutable, but the clone has its own Position and tail
        return copy;
    }

    /// <summary>The full on-screen result of every input the text is laid out from, computed once so the
    /// hit-test and the drawn text can never drift apart.</summary>
    /// <param name="Box">The annotation's bounds, growing with the text unless <c>BoxWidth</c> pins it.</param>
    /// <param name="Area">The text's own area, which a speech bubble's shape insets from its box so the text
    /// stays clear of the outline.</param>
    /// <param name="Text">The laid-out text itself, already wrapped.</param>
    /// <param name="Origin">Where <c>Text</c> is drawn, vertically centred in <c>Area</c>.</param>
    private readonly record struct Layout(Rect Box, Rect Area, FormattedText Text, Point Origin);

    private readonly record struct ShapeKey(Rect Box, Point Tip, TextShape Shape, double Corner, double Bump,
        double Thickness, int Bubbles);
}
