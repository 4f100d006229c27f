using System.Windows;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// Base for anything the user drags out corner-to-corner. Subclasses only need to draw;
/// all the resize/move behaviour is here.
/// </summary>
public abstract class RectAnnotation : Annotation
{
    public Rect Rect { get; set; }

    public override Rect Bounds => Rect;
    /// <summary>
    /// Under 3 pixels on either side counts as an accidental click rather than a drawn shape.
    /// </summary>
    public override bool IsDegenerate => Rect.Width < 3 || Rect.Height < 3;

    public override void Move(Vector delta) => Rect = Rect.Offset(Rect, delta);

    // eight handles: the four corners plus four edge midpoints
    public override IReadOnlyList<Point> GetHandles()
    {
        // Handle order runs clockwise from top-left, even indexes corners and odd edges;
        // MoveHandle relies on this numbering.
        var r  = Rect;
        double cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        return new[]
        {
            r.TopLeft, new Point(cx, r.Top), r.TopRight,
            new Point(r.Right, cy), r.BottomRight,
            new Point(cx, r.Bottom), r.BottomLeft,
            new Point(r.Left, cy),
        };
    }

    protected Rect DragOrigin { get; private set; }

    /// <summary>
    /// Captured once per drag; MoveHandle always works from this, never from the current Rect.
    /// </summary>
    public override void BeginHandleDrag(int index) => DragOrigin = Rect;

    // The rect is rebuilt from the original one plus one side — anchoring off the
    // previous frame's rect instead would let floating-point round-trips drift the
    // opposite edge by a pixel while a handle is held perfectly still
    public override void MoveHandle(int index, Point p, bool constrain)
    {
        var rect = DragOrigin;
        Rect = index switch
        {
            0 => FromAnchor(rect.BottomRight, p, constrain),        // TopLeft
            1 => new Rect(new Point(rect.Left, p.Y), rect.BottomRight),
            2 => FromAnchor(rect.BottomLeft, p, constrain),         // TopRight
            3 => new Rect(rect.TopLeft, new Point(p.X, rect.Bottom)),
            4 => FromAnchor(rect.TopLeft, p, constrain),            // BottomRight
            5 => new Rect(rect.TopLeft, new Point(rect.Right, p.Y)),
            6 => FromAnchor(rect.TopRight, p, constrain),           // BottomLeft
            7 => new Rect(new Point(p.X, rect.Top), rect.BottomRight),
            _ => Rect,
        };
    }

    /// <summary>
    /// Resolve a rectangle from its fixed corner (<paramref name="anchor"/>) and the
    /// dragged corner, squaring it toward the anchor if asked.
    /// </summary>
    public static Rect FromAnchor(Point anchor, Point p, bool square)
    {
        if (square)
        {
            // Squaring takes the larger of the two extents, so the square never shrinks below what
            // the pointer covers; e.g. a drag of (30, -10) from the anchor gives (30, -30).
            double d = Math.Max(Math.Abs(p.X - anchor.X), Math.Abs(p.Y - anchor.Y));
            p = new Point(
                anchor.X + (p.X >= anchor.X ? d : -d),
                anchor.Y + (p.Y >= anchor.Y ? d : -d));
        }
        return new Rect(anchor, p);
    }
}
