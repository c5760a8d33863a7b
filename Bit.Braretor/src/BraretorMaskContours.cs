using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace Bit.Braretor;

/// <summary>
/// Traces the outline of the uncovered area of a mask into closed polygons.
/// </summary>
public static class BraretorMaskContours
{
    /// <summary>
    /// Traces the outline of everything below <paramref name="threshold"/> in the mask, as closed polygons with
    /// vertices at sub-pixel positions.
    /// </summary>
    /// <param name="maxPoints">The most vertices the traced contours may have in total; the rest is dropped.</param>
    public static IReadOnlyList<Vector2[]> Trace(
        BraretorMaskBuffer mask,
        byte threshold = 128,
        int maxPoints = 200_000,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mask);

        // 0 and 255 are excluded so that both uncovered and covered pixels exist on either side; a
        // threshold of 0 would count every pixel as covered and leave nothing to trace.
        if (threshold is 0 or 255)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold),
                "The threshold must lie strictly between uncovered and covered.");
        }

        var width = mask.Width;
        var height = mask.Height;
        // The grid of cells runs from -1 to width-1, one more than the pixels, so the outermost
        // cells straddle the image border.
        var cellsX = width + 1;

        // Every contour is a set of oriented segments. A segment always crosses a cell edge, and inside a cell edge
        // there is exactly one crossing, so each directed segment belongs to exactly one contour. The following
        // segment is whichever one starts where this one ends.
        var next = new Dictionary<long, long>();
        var points = new Dictionary<long, Vector2>();

        // Pixels outside the mask read as 0, so covered area touching the border still gets a
        // closed outline around it.
        float Value(int v, int w) => (uint)v >= (uint)width || (uint)w >= (uint)height ? 0 : mask[v, w];

        // Each cell edge gets its own key: the corner it starts from, and whether it runs down or across.
        long Key(int z, int ac, bool vertical) =>
            ((long)(ac + 1) * (cellsX + 1) + z + 1) * 2 + (vertical ? 1 : 0);

        Vector2 Crossing(int x0, int y0, int x1, int y1)
        {
            var a = Value(x0, y0);
            var b = Value(x1, y1);
            // The crossing only matters where the two corners lie on opposite sides of the
            // threshold, so a and b differ there; the clamp keeps the point on the edge. For
            // example a = 0, b = 255, threshold 128 gives t of about 0.5.
            var t = float.Clamp((threshold - a) / (b - a), 0, 1);

            // Vertices sit between pixel centres, hence the half-pixel offset from the pixel's
            // corner.
            return new Vector2(x0 + 0.5f + (x1 - x0) * t, y0 + 0.5f + (y1 - y0) * t);
        }

        void Link(long from, Vector2 start, long to, Vector2 end)
        {
            points[from] = start;
            points[to] = end;
            next[from] = to;
        }

        // Each cell runs counter-clockwise in image coordinates (where y grows downwards), so the uncovered area is
        // always on the segments' left.
        for (var y = -1; y < height; y++)
        {
            if ((y & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The limit is checked once per row, so the number of segments can go beyond maxPoints
            // by up to one row's worth before the scan stops.
            if (next.Count > maxPoints)
            {
                break;
            }

            for (var x = -1; x < width; x++)
            {
                Vector2 T() => Crossing(x, y, x + 1, y);
                Vector2 B() => Crossing(x, y + 1, x + 1, y + 1);
                Vector2 L() => Crossing(x, y, x, y + 1);

                Vector2 R() => Crossing(x + 1, y, x + 1, y + 1);

                var nw = Value(x, y) >= threshold;
                var ne = Value(x + 1, y) >= threshold;
                var se = Value(x + 1, y + 1) >= threshold;
                var sw = Value(x, y + 1) >= threshold;

                var code = (nw ? 8 : 0) | (ne ? 4 : 0) | (se ? 2 : 0) | (sw ? 1 : 0);

                if (code is 0 or 15)
                {
                    continue;
                }

                // Each edge key is shared with the neighbouring cell, so the end of one cell's
                // segment is the start of the next cell's segment, and the two link up.
                var northOfSouthwest = Key(x, y, false);   //horizontal edge on the cell's north side, between nw and ne
                var northOfSoutheast = Key(x, y + 1, false);   //horizontal edge on the cell's south side, between sw and se
                var westOfNorthwest = Key(x, y, true);   //vertical edge on the cell's west side, between nw and sw
                var eastOfNorthwest = Key(x + 1, y, true);   //vertical edge on the cell's east side, between ne and se

                switch (code)
                {
                    //one corner inside: a sliver of covered area in the corner
                    case 1: Link(westOfNorthwest, L(), northOfSoutheast, B()); break;    //south-west
                    case 2: Link(northOfSoutheast, B(), eastOfNorthwest, R()); break;    //south-east
                    case 4: Link(eastOfNorthwest, R(), northOfSouthwest, T()); break;    //north-east
                    case 8: Link(northOfSouthwest, T(), westOfNorthwest, L()); break;    //north-west

                    //two neighbouring corners inside
                    case 3: Link(westOfNorthwest, L(), eastOfNorthwest, R()); break;     //south-west and south-east inside
                    case 6: Link(northOfSoutheast, B(), northOfSouthwest, T()); break;   //north-east and south-east inside
                    case 9: Link(northOfSouthwest, T(), northOfSoutheast, B()); break;   //north-west and south-west inside
                    case 12: Link(eastOfNorthwest, R(), westOfNorthwest, L()); break;    //north-west and north-east inside

                    //three corners inside
                    case 11: Link(northOfSouthwest, T(), eastOfNorthwest, R()); break;   //north-east out
                    case 7: Link(westOfNorthwest, L(), northOfSouthwest, T()); break;    //north-west out
                    case 14: Link(northOfSoutheast, B(), westOfNorthwest, L()); break;   //south-west out
                    case 13: Link(eastOfNorthwest, R(), northOfSoutheast, B()); break;   //south-east out

                    //a saddle: which pairs of crossings belong together decides if the two inside corners touch
                    case 5:
                    {
                        // The average of the four corners decides the saddle: at or above the
                        // threshold the covered corners are joined through the middle, below it
                        // they stay apart. The same rule in case 10 keeps the two cases
                        // consistent.
                        var average = (Value(x, y) + Value(x + 1, y) + Value(x + 1, y + 1) + Value(x, y + 1)) / 4;

                        if (average >= threshold)
                        {
                            Link(westOfNorthwest, L(), northOfSouthwest, T());
                            Link(eastOfNorthwest, R(), northOfSoutheast, B());
                        }
                        else
                        {
                            Link(westOfNorthwest, L(), northOfSoutheast, B());
                            Link(eastOfNorthwest, R(), northOfSouthwest, T());
                        }

                        break;
                    }

                    case 10:
                    {
                        var average = (Value(x, y) + Value(x + 1, y) + Value(x + 1, y + 1) + Value(x, y + 1)) / 4;

                        if (average >= threshold)
                        {
                            Link(northOfSouthwest, T(), eastOfNorthwest, R());
                            Link(northOfSoutheast, B(), westOfNorthwest, L());
                        }
                        else
                        {
                            Link(northOfSouthwest, T(), westOfNorthwest, L());
                            Link(northOfSoutheast, B(), eastOfNorthwest, R());
                        }

                        break;
                    }
                }
            }
        }

        var contours = new List<Vector2[]>();
        var pointCount = 0;
        var used = new HashSet<long>();

        // Each loop is walked once from whichever of its keys comes first; keys already taken are
        // skipped.
        foreach (var start in next.Keys)
        {
            if (used.Contains(start))
            {
                continue;
            }

            var contour = new List<Vector2>();
            var current = start;

            // The walk ends when it comes back to a key it has already used, which closes the
            // loop, or when it finds no next segment.
            while (used.Add(current))
            {
                contour.Add(points[current]);

                if (!next.TryGetValue(current, out current))
                {
                    break;
                }
            }

            // Anything shorter than a triangle has no area and is dropped.
            if (contour.Count < 3)
            {
                continue;
            }

            pointCount += contour.Count;

            // Only whole contours are kept: the contour that would pass the limit is dropped, and
            // so is every contour after it.
            if (pointCount > maxPoints)
            {
                break;
            }

            contours.Add(contour.ToArray());
        }

        return contours;
    }
}
