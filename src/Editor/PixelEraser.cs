using System.Windows;

namespace Caldevel.Editor;

/// <summary>
/// Removing things from a picture by clearing their pixels.
/// </summary>
public static class PixelEraser
{
    /// <summary>
    /// Removes what a brush stroke would cover: a round brush, fully clear at its
    /// centre and feathered towards its edge instead of a hard-edged cut.
    /// </summary>
    public static Int32Rect? EraseSegment(byte[] bgra, int width, int height, Point a, Point b, double radius)
    {
        // A zero or negative radius would cover nothing, so it is raised to half a pixel.
        radius = Math.Max(0.5, radius);
        // The extra pixel on each side makes room for the feathered fringe; the box is then
        // clipped to the image.
        var left = Math.Max(0, (int)Math.Floor(Math.Min(a.X, b.X) - radius - 1));
        var top = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, b.Y) - radius - 1));
        var right = Math.Min(width, (int)Math.Ceiling(Math.Max(a.X, b.X) + radius + 1));
        var bottom = Math.Min(height, (int)Math.Ceiling(Math.Max(a.Y, b.Y) + radius + 1));
        if (left >= right || top >= bottom) return null;
        var direction = b - a;
        var lengthSquared = direction.LengthSquared;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                var point = new Point(x + 0.5, y + 0.5);
                // The pixel centre is projected onto the segment and clamped to its ends, so the
                // stroke ends in round caps. A zero-length segment is a single dab at a.
                var along = lengthSquared > 0 ? Math.Clamp((point - a) * direction / lengthSquared, 0, 1) : 0;
                var distance = (point - (a + direction * along)).Length;
                // Coverage falls from 1 to 0 over the last pixel: with radius 3, a distance of 3.5
                // gives 0 and a distance of 3 gives 0.5.
                var cover = Math.Clamp(radius + 0.5 - distance, 0, 1);
                if (cover <= 0) continue;
                var p = (y * width + x) * 4;
                // Fully covered pixels go to zero in all four channels, as premultiplied data
                // needs. Partly covered ones only lose alpha, and the Min keeps alpha from ever
                // rising.
                if (cover >= 1) bgra[p] = bgra[p + 1] = bgra[p + 2] = bgra[p + 3] = 0;
                else bgra[p + 3] = (byte)Math.Min(bgra[p + 3], Math.Round(bgra[p + 3] * (1 - cover)));
            }
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Removes the run of similar colour holding the picked point, returning the area it
    /// touched.  Tolerance is a per-channel distance on a 0-100 scale.
    /// </summary>
    public static Int32Rect? FloodErase(byte[] bgra, int width, int height, int x, int y, int tolerance)
    {
        if (x < 0 || y < 0 || x >= width || y >= height) return null;
        var index = (y * width + x) * 4;
        // Clearing what is already clear does nothing.
        if (bgra[index + 3] == 0) return null;
        var b0 = bgra[index];
        var g0 = bgra[index + 1];
        var r0 = bgra[index + 2];
        var a0 = bgra[index + 3];
        // Tolerance 50 becomes a limit of 128 per channel; values outside 0-100 are clamped first.
        var limit = (int)Math.Round(Math.Clamp(tolerance, 0, 100) * 255 / 100.0);
        bool Matches(int px, int py)
        {
            var i = (py * width + px) * 4;
            return bgra[i + 3] != 0 &&
                Math.Abs(bgra[i] - b0) <= limit &&
                Math.Abs(bgra[i + 1] - g0) <= limit &&
                Math.Abs(bgra[i + 2] - r0) <= limit &&
                // Alpha stands in the way of a fill as colour does.
                Math.Abs(bgra[i + 3] - a0) <= limit;
        }

        // Span filling: for each seed, extend the whole run of matching pixels on its
        // own row before handing the rows above and below back to the stack.
        var minX = x; var maxX = x; var minY = y; var maxY = y;
        var stack = new Stack<(int X, int Y)>();
        stack.Push((x, y));
        while (stack.Count > 0)
        {
            var (sx, sy) = stack.Pop();
            // A seed may already be cleared by an earlier span, and cleared pixels never match,
            // which is what stops the fill from repeating.
            if (!Matches(sx, sy)) continue;
            var left = sx;
            while (left > 0 && Matches(left - 1, sy)) left--;
            var right = sx;
            while (right < width - 1 && Matches(right + 1, sy)) right++;
            foreach (var row in new[] { sy - 1, sy + 1 })
            {
                if (row < 0 || row >= height) continue;
                var open = false;
                for (var px = left; px <= right; px++)
                {
                    var here = Matches(px, row);
                    // Only the first pixel of each matching run is pushed, so one seed stands for
                    // the whole run.
                    if (here && !open) stack.Push((px, row));
                    open = here;
                }
            }
            // The span is cleared only after both neighbouring rows are scanned, and then as one
            // contiguous block of the row.
            Array.Clear(bgra, (sy * width + left) * 4, (right - left + 1) * 4);
            minX = Math.Min(minX, left); maxX = Math.Max(maxX, right);
            minY = Math.Min(minY, sy); maxY = Math.Max(maxY, sy);
        }
        return new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
