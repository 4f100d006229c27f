using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// Stock shapes, each laid out in a 100×100 box and built once, then cached frozen.
/// </summary>
internal static class ShapeGeometries
{
    /// <summary>
    /// Not synchronized; each shape is built on first use and shared frozen afterwards.
    /// </summary>
    private static readonly Dictionary<ShapeKind, Geometry> Cache = new();

    /// <summary>
    /// True for the shape that is an open line rather than a filled outline — closing
    /// it would join the start of the spiral to its end.
    /// </summary>
    public static bool IsOpen(ShapeKind kind) => kind == ShapeKind.Spiral;

    public static Geometry For(ShapeKind kind)
    {
        if (!Cache.TryGetValue(kind, out var geometry))
        {
            // Frozen so the one cached geometry can be shared by every annotation that draws it.
            geometry = RenderHelpers.Freeze<Geometry>(Create(kind));
            Cache[kind] = geometry;
        }
        return geometry;
    }

    private static Geometry Create(ShapeKind kind) => kind switch
    {
        ShapeKind.BlockArrow => Geometry.Parse(
            "M0,30 L58,30 L58,4 L100,50 L58,96 L58,70 L0,70 Z"),
        ShapeKind.Star => Star(),
        ShapeKind.Cloud => Cloud(),
        ShapeKind.Balloon => Balloon(),
        ShapeKind.Heart => Geometry.Parse(
            "M50,95 C14,68 0,48 0,28 C0,11 13,0 28,0 C39,0 46,7 50,15 C54,7 61,0 72,0 C87,0 100,11 100,28 C100,48 86,68 50,95 Z"),
        ShapeKind.Moon => Geometry.Combine(
            new EllipseGeometry(new Point(50, 50), 50, 50),
            new EllipseGeometry(new Point(74, 38), 42, 42),
            GeometryCombineMode.Exclude, null, 0.01, ToleranceType.Absolute),
        ShapeKind.Drop => Geometry.Parse(
            "M50,0 C58,16 85,44 85,65 A35,35 0 1 1 15,65 C15,44 42,16 50,0 Z"),
        ShapeKind.Egg => Geometry.Parse(
            "M50,0 C77,0 94,38 94,62 C94,86 74,100 50,100 C26,100 6,86 6,62 C6,38 23,0 50,0 Z"),
        ShapeKind.Lightning => Geometry.Parse(
            "M58,0 L14,56 L44,56 L30,100 L86,38 L56,38 L74,0 Z"),
        ShapeKind.Spiral => Spiral(),
        _ => Geometry.Parse("M50,0 L100,100 L0,100 Z"),
    };

    /// <summary>
    /// A five-pointed star: straight lines alternating between the outer and inner
    /// turning points.
    /// </summary>
    private static Geometry Star()
    {
        var points = new Point[10];
        for (int i = 0; i < points.Length; i++)
        {
            // Starts straight up (-90°) and steps 36°, alternating outer radius 50 and inner
            // radius 20.
            double angle = -Math.PI / 2 + i * Math.PI / 5;
            double radius = i % 2 == 0 ? 50 : 20;
            points[i] = new Point(50 + radius * Math.Cos(angle), 50 + radius * Math.Sin(angle));
        }
        return Polygon(points, closed: true);
    }

    /// <summary>
    /// A puffy cloud — a ring of overlapping circles around a wider centre ellipse.
    /// </summary>
    private static Geometry Cloud()
    {
        var center = new Point(50, 50);
        Geometry cloud = new EllipseGeometry(center, 33, 19);
        for (int i = 0; i < 6; i++)
        {
            // The half-step offset places the circles between the axes, at 30°, 90° and so on,
            // round the centre ellipse's rim.
            double angle = 2 * Math.PI * (i + 0.5) / 6;
            var p = new Point(center.X + 33 * Math.Cos(angle), center.Y + 19 * Math.Sin(angle));
            cloud = Geometry.Combine(cloud, new EllipseGeometry(p, 19, 19),
                GeometryCombineMode.Union, null, 0.01, ToleranceType.Absolute);
        }
        return cloud;
    }

    /// <summary>
    /// A speech balloon — a rounded rectangle with a small pointed tail.
    /// </summary>
    private static Geometry Balloon() => Geometry.Combine(
        new RectangleGeometry(new Rect(0, 0, 100, 72), 14, 14),
        Geometry.Parse("M20,68 L10,100 L42,68 Z"),
        GeometryCombineMode.Union, null, 0.01, ToleranceType.Absolute);

    /// <summary>An Archimedean spiral, sampled.</summary>
    private static Geometry Spiral()
    {
        const double turns = 3;
        double maxAngle = 2 * Math.PI * turns;
        // 240 steps over 3 turns is 80 per turn, one point every 4.5°; the array holds 241 so both
        // ends are included.
        var points = new Point[241];
        for (int i = 0; i <= 240; i++)
        {
            double angle = maxAngle * i / 240;
            // Radius grows linearly from 0 at the centre to 50, exactly reaching the box edge at
            // the last point.
            double r = 50 * angle / maxAngle;
            points[i] = new Point(50 + r * Math.Cos(angle), 50 + r * Math.Sin(angle));
        }
        return Polygon(points, closed: false);
    }

    private static Geometry Polygon(IReadOnlyList<Point> points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            // An open figure is also left unfilled, so the spiral draws as a stroke only.
            gc.BeginFigure(points[0], isFilled: closed, isClosed: closed);
            for (int i = 1; i < points.Count; i++)
                gc.LineTo(points[i], isStroked: true, isSmoothJoin: true);
        }
        return geometry;
    }
}
