using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// Base class for everything drawn over the screenshot. Coordinates are in image pixels,
/// so annotations render identically no matter how the canvas is zoomed or panned.
/// </summary>
public abstract class Annotation
{
    /// <summary>Mutable on purpose; a clone gets its own copy, so it keeps its own look.</summary>
    public StyleSet Style { get; set; } = new();

    /// <summary>
    /// Identifies the tool that produced the annotation.
    /// </summary>
    public abstract ToolKind Kind { get; }

    /// <summary>The annotation's own frame: what the resize handles attach to.</summary>
    public abstract Rect Bounds { get; }

    /// <summary>Renders in image-pixel coordinates; the canvas has the matching zoom/pan transform applied.</summary>
    public abstract void Render(DrawingContext dc, EditorDocument document);

    /// <summary>
    /// Shifts the annotation in image pixels; the caller has already undone any zoom.
    /// </summary>
    public abstract void Move(Vector delta);

    /// <summary>True while the user has hidden this annotation.</summary>
    public bool IsHidden { get; set; }

    /// <summary>
    /// Hit-test in image space. The default tests the bounds, inflated by the tolerance.
    /// </summary>
    public virtual bool HitTest(Point point, double tolerance)
    {
        // Rect is a struct, so inflating this copy leaves Bounds unchanged.
        var hit = Bounds;
        hit.Inflate(tolerance, tolerance);
        return hit.Contains(point);
    }

    /// <summary>
    /// Resize handles for the selection overlay, in image space. Empty means no resizing;
    /// the selected annotation is simply translated as a whole.
    /// </summary>
    public virtual IReadOnlyList<Point> GetHandles() => Array.Empty<Point>();

    /// <summary>True for a ghost handle (a bubble's spawn point).</summary>
    public virtual bool IsGhostHandle(int index) => false;

    /// <summary>Begins a handle drag (ghosts spawn their detaching bubble here).</summary>
    public virtual void BeginHandleDrag(int index) { }

    /// <summary>
    /// The point is in image space; constrain is passed through for the annotation to interpret.
    /// </summary>
    public virtual void MoveHandle(int index, Point point, bool constrain) { }

    /// <summary>Asks the annotation to drop a handle (bubbles can close their tail). True if it did.</summary>
    public virtual bool RemoveHandle(int index) => false;

    /// <summary>True for annotations that can be mirrored (copied cursors).</summary>
    public virtual bool CanFlip => false;

    /// <summary>
    /// Does nothing unless the annotation overrides it; CanFlip reports whether it does.
    /// </summary>
    public virtual void Flip(bool horizontal) { }

    /// <summary>Reflects a point about the annotation's own axis set.</summary>
    protected static Point Mirror(Point p, bool horizontal)
        => horizontal ? new Point(-p.X, p.Y) : new Point(p.X, -p.Y);

    /// <summary>True for annotations that can be rotated.</summary>
    public virtual bool CanRotate => false;

    /// <summary>In-plane rotation in degrees, clockwise.</summary>
    public double Angle { get; set; }

    /// <summary>
    /// The upright frame the rotation is applied to. Defaults to <see cref="Bounds"/>;
    /// rects override it so the corners stay under the cursor while dragged - Bounds of a
    /// rotated rect is its axis-aligned envelope, whose corners a cursor never touches.
    /// </summary>
    public virtual Rect Frame => Bounds;
    /// <summary>The frame center the rotation turns about.</summary>
    public Point Pivot
    {
        get
        {
            var f = Frame;
            return new Point(f.X + f.Width / 2, f.Y + f.Height / 2);
        }
    }

    /// <summary>The rotation about the pivot; flips are not part of it.</summary>
    public Matrix RotationMatrix
    {
        get
        {
            var matrix = Matrix.Identity;
            // An exact zero angle skips the rotation, which is why NormalizeAngle snaps near-zero
            // values to 0.
            if (Angle != 0) { var c = Pivot; matrix.RotateAt(Angle, c.X, c.Y); }
            return matrix;
        }
    }

    /// <summary>
    /// The frame's envelope once rotated. Zero angle → frame itself, no rounding.
    /// </summary>
    protected Rect RotatedBounds(Rect frame)
        => Angle == 0 ? frame : Rect.Transform(frame, RotationMatrix);

    /// <summary>
    /// Wraps to (-180, 180] so the angle does not drift unboundedly. Residual near-zero
    /// collapses to exact 0 so the plain (rotation-free) paths engage again.
    /// </summary>
    public static double NormalizeAngle(double angle)
    {
        // C# % keeps the dividend's sign: -540 becomes -180 here and then 180; 370 becomes 10.
        angle %= 360;
        if (angle > 180) angle -= 360;
        else if (angle <= -180) angle += 360;
        // Values such as 1e-12 left over from repeated turns collapse to 0.
        return Math.Abs(angle) < 1e-9 ? 0 : angle;
    }

    /// <summary>True when a creation drag ended still covering nothing - a stray click.</summary>
    public virtual bool IsDegenerate => false;

    /// <summary>
    /// A visible copy with its own <see cref="Style"/>: a selection edit and a new
    /// annotation must not share one live StyleSet. The default is a shallow member
    /// copy that fixes up <see cref="Style"/>; annotations holding references to their
    /// own internals override and refresh those too.
    /// </summary>
    public virtual Annotation Clone()
    {
        // The copy shares every reference field with the original; only Style is replaced below.
        var copy = (Annotation)MemberwiseClone();
        copy.Style = Style.Clone();
        // A copy of a hidden annotation is made visible, so pasting or duplicating never produces
        // something invisible.
        copy.IsHidden = false;
        return copy;
    }
}
