/*
 * Turns a vector path into per-row coverage values passed to a callback. Contour segments become
 * edges oriented top to bottom with a winding sign, sorted by their upper end. Each pixel row of
 * the path's bounds inside the window is sampled on five sub-scanlines. Edges join the active list
 * as the scanline reaches them, their crossings are sorted, and the spans inside by the fill rule
 * are added to one shared coverage array. That array is trimmed of empty ends and handed to the
 * callback.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Receives one row of coverage (0..1) starting at column <paramref name="x0"/>.</summary>
public delegate void BraretorCoverageRow(int y, int x0, Span<float> coverage);

/// <summary>
/// An anti-aliased scanline rasterizer: each pixel row is sampled on several sub-scanlines and
/// the spans inside the path (by the fill rule) are accumulated with exact horizontal coverage.
/// Contours are always treated as closed.
/// </summary>
public static class BraretorRasterizer
{
    private const int SubSamples = 5;

    private readonly record struct Edge(float X0, float Y0, float X1, float Y1, int Winding);

    public static void Rasterize(BraretorVectorPath path, Rectangle window, BraretorFillRule rule, BraretorCoverageRow row)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.IsEmpty || window.Width <= 0 || window.Height <= 0) return;

        var edges = new List<Edge>();
        foreach (var contour in path.Contours)
        {
            for (var i = 0; i < contour.Length; i++)
            {
                var a = contour[i];
                var b = contour[(i + 1) % contour.Length];
                // Horizontal segments never cross a sub-scanline and segments with non-finite
                // points are skipped; the modulo closes each contour back to its first point.
                if (a.Y == b.Y || !float.IsFinite(a.X + a.Y + b.X + b.Y)) continue;
                // Edges always run downward, and the sign records the original direction for the
                // nonzero rule.
                edges.Add(a.Y < b.Y ? new Edge(a.X, a.Y, b.X, b.Y, 1) : new Edge(b.X, b.Y, a.X, a.Y, -1));
            }
        }

        if (edges.Count == 0) return;
        edges.Sort(static (p, q) => p.Y0.CompareTo(q.Y0));
        var bounds = path.Bounds;
        var top = Math.Max(window.Top, (int)MathF.Floor(bounds.Top));
        var bottom = Math.Min(window.Bottom, (int)MathF.Ceiling(bounds.Bottom));
        var left = Math.Max(window.Left, (int)MathF.Floor(bounds.Left));
        var right = Math.Min(window.Right, (int)MathF.Ceiling(bounds.Right));
        if (top >= bottom || left >= right) return;

        var width = right - left;
        // The extra slot takes the right-end write when a span ends exactly at right, where that
        // share is zero.
        var coverage = new float[width + 1];
        var crossings = new List<(float X, int Winding)>();
        var active = new List<Edge>();
        var next = 0;
        const float weight = 1F / SubSamples;
        for (var y = top; y < bottom; y++)
        {
            Array.Clear(coverage);
            var touched = false;
            for (var s = 0; s < SubSamples; s++)
            {
                // Sub-scanlines sit at y + 0.1, 0.3, 0.5, 0.7 and 0.9, each weighted 1/5, so a
                // fully covered pixel reaches 1.
                var sy = y + (s + 0.5F) / SubSamples;
                while (next < edges.Count && edges[next].Y0 <= sy) active.Add(edges[next++]);
                // Edges cover [Y0, Y1) and leave once their bottom is reached, so a vertex shared
                // by two edges produces only one crossing.
                active.RemoveAll(e => e.Y1 <= sy);
                crossings.Clear();
                foreach (var e in active)
                {
                    if (sy < e.Y0) continue;
                    var x = e.X0 + (sy - e.Y0) * (e.X1 - e.X0) / (e.Y1 - e.Y0);
                    crossings.Add((x, e.Winding));
                }

                if (crossings.Count < 2) continue;
                crossings.Sort(static (p, q) => p.X.CompareTo(q.X));
                var winding = 0;
                for (var i = 0; i < crossings.Count - 1; i++)
                {
                    winding += crossings[i].Winding;
                    // Even-odd goes by the crossing's position in the sorted list, while nonzero
                    // sums the winding signs to the left of the span.
                    var inside = rule == BraretorFillRule.EvenOdd ? (i & 1) == 0 : winding != 0;
                    if (!inside) continue;
                    // Spans are clipped to the columns of the bounds before being added.
                    var x0 = Math.Max(crossings[i].X, left);
                    var x1 = Math.Min(crossings[i + 1].X, right);
                    if (x1 <= x0) continue;
                    AddSpan(coverage, x0 - left, x1 - left, weight);
                    touched = true;
                }
            }

            if (!touched) continue;
            var first = 0;
            while (first < width && coverage[first] <= 0) first++;
            var last = width - 1;
            while (last > first && coverage[last] <= 0) last--;
            if (first > last) continue;
            // The span is a view of the shared coverage array, which is cleared for the next row,
            // so the callback must use it before returning.
            row(y, left + first, coverage.AsSpan(first, last - first + 1));
        }
    }

    // Adds a horizontal span [x0, x1) with partial coverage of its end pixels.
    private static void AddSpan(float[] coverage, float x0, float x1, float weight)
    {
        // With weight 0.2, x0 = 2.25 and x1 = 4.5, pixel 2 gets 0.75 × 0.2 = 0.15, pixel 3 gets
        // 0.2 and pixel 4 gets 0.5 × 0.2 = 0.1.
        var i0 = (int)x0;
        var i1 = (int)x1;
        if (i0 == i1)
        {
            coverage[i0] += (x1 - x0) * weight;
            return;
        }

        coverage[i0] += (i0 + 1 - x0) * weight;
        for (var i = i0 + 1; i < i1; i++) coverage[i] += weight;
        if (i1 < coverage.Length) coverage[i1] += (x1 - i1) * weight;
    }
}
