using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// A straight line or an arrow — <see cref="Start"/>→<see cref="End"/> through any
/// number of <see cref="Bends"/>, which turn the outline into a smooth curve that still
/// passes exactly through every bend. The arrow head points at the end.
///
/// A new line is straight; bends are added by dragging the ghost handle shown at the
/// middle of each segment.
/// </summary>
public sealed class LineAnnotation : Annotation
{
    /// <summary>
    /// Each curved span is cut into this many straight pieces for bounds, hit testing and path
    /// length; a straight line (no bends) skips sampling and uses only its two ends.
    /// </summary>
    private const int SamplesPerSegment = 16;

    public LineAnnotation(bool isArrow) => IsArrow = isArrow;

    public bool IsArrow { get; }
    public Point Start { get; set; }
    public Point End { get; set; }

    /// <summary>
    /// Bends in the path between <see cref="Start"/> and <see cref="End"/>, in order —
    /// the curve passes through each of them.
    /// </summary>
    public List<Point> Bends { get; set; } = new();

    public override ToolKind Kind => IsArrow ? ToolKind.Arrow : ToolKind.Line;

    public override Rect Bounds
    {
        get
        {
            var points    = Flatten();
            var bounds    = new Rect(points[0], points[0]);
            foreach (var p in points)
                bounds.Union(p);

            // the stroke is centered on the path, so it overhangs by half its width
            // on every side; arrowheads are the only place that overhangs more
            double pad = Style.Thickness / 2.0 + (IsArrow ? HeadLength / 2.0 : 0);
            bounds.Inflate(pad, pad);
            return bounds;
        }
    }

    /// <summary>
    /// Only a bend-free line can be degenerate: once a bend exists, the line is kept even if Start
    /// and End coincide, since the curve can still loop out through the bend.
    /// </summary>
    public override bool IsDegenerate =>
        Bends.Count == 0 ? (End - Start).Length < 4 : false;

    /// <summary>
    /// Grows with stroke width but never drops below 12, so a thin arrow still has a visible head;
    /// e.g. thickness 5 gives 20.
    /// </summary>
    private double HeadLength => Math.Max(12, Style.Thickness * 4);

    // --- path -------------------------------------------------------------

    /// <summary>
    /// Start, each bend in order, End — the points the curve passes through.
    /// </summary>
    private List<Point> ThroughPoints()
    {
        // Capacity is bends plus the two ends, so the list never has to grow.
        var points = new List<Point>(Bends.Count + 2) { Start };
        points.AddRange(Bends);
        points.Add(End);
        return points;
    }

    /// <summary>
    /// One cubic span: A and B are the through-points it joins, C1 and C2 its control points.
    /// </summary>
    private readonly record struct Segment(Point A, Point C1, Point C2, Point B)
    {
        /// <summary>Cubic Bézier interpolation.</summary>
        public Point At(double t)
        {
            double u = 1 - t;
            // Bernstein weights for the four points; they always sum to 1, so t = 0 gives A and t
            // = 1 gives B exactly.
            double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            return new Point(
                a * A.X + b * C1.X + c * C2.X + d * B.X,
                a * A.Y + b * C1.Y + c * C2.Y + d * B.Y);
        }
    }

    /// <summary>
    /// Catmull-Rom, converted to Bézier: each span sits between its own endpoints but
    /// takes its curvature from the point on the far side of its neighbour, so the curve
    /// bends through the bend points rather than being pulled toward them.
    /// </summary>
    private List<Segment> Segments()
    {
        var pts = ThroughPoints();
        int last = pts.Count - 1;
        // There is always at least one span, since Start and End make two through-points, so
        // segments[0] and segments[^1] are always valid for callers.
        var segments = new List<Segment>(last);
        for (int i = 0; i < last; i++)
        {
            // At the two ends there is no outer neighbour, so the end point itself stands in,
            // clamping the index into range.
            var p0 = pts[Math.Max(i - 1, 0)];
            var p1 = pts[i];
            var p2 = pts[i + 1];
            var p3 = pts[Math.Min(i + 2, last)];
            // Catmull-Rom tangent (p2 - p0) / 2, divided by 3 for Bézier control points, hence /6;
            // e.g. p0 (0,0), p2 (60,0) puts C1 10 units past p1.
            segments.Add(new Segment(p1,
                p1 + (p2 - p0) / 6.0,
                p2 - (p3 - p1) / 6.0,
                p2));
        }
        return segments;
    }

    private List<Point> Flatten()
    {
        // A straight line needs no sampling; its two ends are the whole path.
        if (Bends.Count == 0) return new List<Point> { Start, End };

        var points = new List<Point> { Start };
        // Start is added once above and each span adds only t = 1/16 to 1, so shared span ends are
        // never duplicated.
        foreach (var s in Segments())
            for (int i = 1; i <= SamplesPerSegment; i++)
                points.Add(s.At((double)i / SamplesPerSegment));
        return points;
    }

    private static double PathLength(List<Point> points)
    {
        double length = 0;
        for (int i = 1; i < points.Count; i++)
            length += (points[i] - points[i - 1]).Length;
        return length;
    }

    private Geometry BuildGeometry(List<Segment> segments)
    {
        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            gc.BeginFigure(segments[0].A, isFilled: false, isClosed: false);
            foreach (var s in segments)
            {
                // With no bends the one span's control points are meaningless for drawing, so it
                // is drawn as a plain segment.
                if (Bends.Count == 0)
                    gc.LineTo(s.B, isStroked: true, isSmoothJoin: true);
                else
                    gc.BezierTo(s.C1, s.C2, s.B, isStroked: true, isSmoothJoin: true);
            }
        }
        // Frozen so it can be handed to the drawing context without change tracking.
        geometry.Freeze();
        return geometry;
    }

    // --- rendering --------------------------------------------------------

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var points = Flatten();
        // Nothing is drawn for a path shorter than a pixel, which also keeps the direction
        // normalization below away from a zero vector in the usual case.
        if (PathLength(points) < 1) return;

        var pen = RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash);
        if (pen == null) return;

        var segments = Segments();

        // the arrow head is drawn as its own shape, so it can follow a curved final
        // direction
        if (IsArrow)
        {
            // direction the curve actually arrives in — from the last control point, not
            // from Start, or a curved arrow's head would point the wrong way
            var last = segments[^1];
            var dir  = last.B - last.C2;
            // If C2 coincides with B (for example a straight line, whose C2 equals B when p3 is
            // the end), fall back to the chord of the last span.
            if (dir.Length < 1e-6) dir = last.B - last.A;
            dir.Normalize();

            // The head never outgrows the whole path, so a very short arrow is all head rather
            // than a head pointing past Start.
            double headLen   = Math.Min(HeadLength, PathLength(points));
            // Half-width is 0.45 of the length, so the head is about 0.9 times as wide as it is
            // long.
            double headWidth = headLen * 0.45;
            var back   = End - dir * headLen;
            var normal = new Vector(-dir.Y, dir.X);

            // end the shaft just inside the head's base, shifting the last control point
            // by the same amount, so the stroke doesn't run under the head and poke
            // through its point
            var shaftEnd = back + dir * Math.Min(2, headLen / 4);
            var shift    = shaftEnd - End;
            // Replacing the last span in this local list only; the annotation's Start, End and
            // Bends are untouched.
            segments[^1] = last with { C2 = last.C2 + shift, B = shaftEnd };

            var head = new StreamGeometry();
            using (var gc = head.Open())
            {
                // The head is a closed triangle: tip at End, base corners either side of the point
                // headLen back along the arrival direction.
                gc.BeginFigure(End, isFilled: true, isClosed: true);
                gc.LineTo(back + normal * headWidth, isStroked: true, isSmoothJoin: true);
                gc.LineTo(back - normal * headWidth, isStroked: true, isSmoothJoin: true);
            }
            head.Freeze();

            var fill = RenderHelpers.BrushOrNull(Style.Stroke);
            // The shaft goes first so the head and its shadow are painted over the shaft's end.
            RenderHelpers.DrawWithShadow(dc, BuildGeometry(segments), null, pen, Style.Shadow);

            // A thin outline in the stroke colour rounds the head's corners; it is solid even when
            // the shaft is dashed, so the head stays whole.
            var headPen = RenderHelpers.CreatePen(Style.Stroke,
                Math.Max(1, Style.Thickness / 3), LineDash.Solid);
            RenderHelpers.DrawWithShadow(dc, head, fill, headPen, Style.Shadow);
        }
        else
        {
            RenderHelpers.DrawWithShadow(dc, BuildGeometry(segments), null, pen, Style.Shadow);
        }
    }

    public override bool HitTest(Point point, double tolerance)
    {
        // Half the stroke width is added because the visible line extends that far from the path;
        // arrows get 4 more to make the head easier to grab.
        double tol = tolerance + Style.Thickness / 2 + (IsArrow ? 4 : 0);
        var points = Flatten();
        for (int i = 1; i < points.Count; i++)
        {
            if (RenderHelpers.DistanceToSegment(point, points[i - 1], points[i]) <= tol)
                return true;
        }
        return false;
    }

    // --- editing ----------------------------------------------------------

    public override void Move(Vector delta)
    {
        Start += delta;
        End += delta;
        for (int i = 0; i < Bends.Count; i++) Bends[i] += delta;
    }

    // Start (0) and End (1) are real handles, followed by one per bend; constraining
    // snaps the segment at the dragged end to 45° increments.
    //
    // The ghost handles sit at the middle of each segment, where a bend *would* go, but
    // they aren't real handles yet. No bend appears until the user actually drags one;
    // the first move inserts it at the dragged point, and the rest of the drag moves it.

    /// <summary>The ghost drags insert a real bend at this index, if one is in progress.</summary>
    private int _pendingGhost = -1;

    /// <summary>The bend being dragged, or -1.</summary>
    private int _dragBend = -1;

    /// <summary>
    /// Order: Start, End, then each bend, then one ghost per span; indexes past 2 + Bends.Count are
    /// ghosts. A line with n bends has n + 1 ghosts.
    /// </summary>
    public override IReadOnlyList<Point> GetHandles()
    {
        var handles = new List<Point> { Start, End };
        handles.AddRange(Bends);

        foreach (var s in Segments())
            handles.Add(s.At(0.5));

        return handles;
    }

    public override bool IsGhostHandle(int index) => index >= 2 + Bends.Count;

    public override void BeginHandleDrag(int index)
    {
        // Ghost handle k belongs to span k, and inserting at bend index k places the new bend
        // between the span's two through-points.
        _pendingGhost = IsGhostHandle(index) ? index - 2 - Bends.Count : -1;
        _dragBend = index >= 2 && _pendingGhost < 0 ? index - 2 : -1;
    }

    public override void MoveHandle(int index, Point point, bool constrain)
    {
        // The first move of a ghost drag only inserts the bend; from then on the drag continues as
        // an ordinary bend drag. The handle indexes shift by one after the insert, which is why
        // the bend index is kept here instead of being rederived from the handle index.
        if (_pendingGhost >= 0)
        {
            Bends.Insert(_pendingGhost, point);
            _dragBend = _pendingGhost;
            _pendingGhost = -1;
            return;
        }

        if (_dragBend >= 0)
        {
            Bends[_dragBend] = point;
            return;
        }

        if (index == 0)
            Start = constrain ? RenderHelpers.SnapAngle(Bends.Count > 0 ? Bends[0] : End, point) : point;
        else if (index == 1)
            End = constrain ? RenderHelpers.SnapAngle(Bends.Count > 0 ? Bends[^1] : Start, point) : point;
    }

    public override bool RemoveHandle(int index)
    {
        // Only bends can be removed; Start, End and ghost indexes return false.
        int bendIndex = index - 2;
        if (bendIndex < 0 || bendIndex >= Bends.Count) return false;
        Bends.RemoveAt(bendIndex);
        return true;
    }

    public override bool CanFlip => true;
    public override void Flip(bool horizontal)
    {
        Start = Mirror(Start, horizontal);
        End = Mirror(End, horizontal);
        for (int i = 0; i < Bends.Count; i++)
            Bends[i] = Mirror(Bends[i], horizontal);
    }

    public override Annotation Clone()
    {
        var clone = (LineAnnotation)base.Clone();
        // The base clone would share the same list, so bending the copy would bend the original
        // too.
        clone.Bends = new List<Point>(Bends);
        return clone;
    }
}
