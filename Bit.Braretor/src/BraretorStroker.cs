/*
 * Builds a filled outline that draws the stroke of a path. CreateStrokeOutline passes each contour
 * through Clean to drop repeated points and through Dash to split it into pieces. StrokePiece then
 * emits a quadrilateral per segment, a bevel, miter or circle at each corner, and caps at open
 * ends. AddPolygon gives every polygon the same orientation and drops degenerate ones, so a
 * non-zero fill covers their union. Circle approximates round joins and caps with a vertex count
 * that grows with the radius.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Turns the centre lines of a path into the outline of its stroke: one quadrilateral per segment
/// plus join and cap pieces, all wound the same way so a non-zero fill unites them.
/// </summary>
public static class BraretorStroker
{
    public static BraretorVectorPath CreateStrokeOutline(BraretorVectorPath path, BraretorStrokeStyle style)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(style);
        var builder = new BraretorPathBuilder();
        var half = style.Width / 2;
        // The negated test also turns a NaN width into an empty path.
        if (!(half > 0)) return builder.Build();
        for (var c = 0; c < path.Contours.Count; c++)
        {
            foreach (var (points, closed) in Dash(Clean(path.Contours[c]), path.Closed[c], style))
            {
                StrokePiece(builder, points, closed, half, style);
            }
        }

        return builder.Build();
    }

    private static Vector2[] Clean(Vector2[] points)
    {
        var result = new List<Vector2>(points.Length);
        foreach (var p in points)
        {
            // Consecutive points less than 1e-4 apart are merged, which keeps Normalize in
            // StrokePiece away from zero-length segments.
            if (result.Count == 0 || Vector2.DistanceSquared(result[^1], p) > 1e-8F) result.Add(p);
        }

        return result.ToArray();
    }

    private static IEnumerable<(Vector2[] Points, bool Closed)> Dash(Vector2[] points, bool closed, BraretorStrokeStyle style)
    {
        if (style.DashPattern is not { Length: > 0 } pattern || pattern.Sum() <= 0 || pattern.Any(static d => d < 0))
        {
            // With no pattern, a zero total or any negative entry, the line is drawn solid. A
            // closed contour needs at least three points to stay closed.
            yield return (points, closed && points.Length > 2);
            yield break;
        }

        // A closed contour is dashed as an open line that returns to its first point, so dashes
        // run across the closing segment.
        var line = closed && points.Length > 1 ? [.. points, points[0]] : points;
        var total = pattern.Sum();
        var index = 0;
        var remaining = pattern[0];
        // The offset moves the pattern's start along the line.
        var offset = ((style.DashOffset % total) + total) % total;
        // Example: pattern [4, 2] with offset 5 consumes the 4-unit dash and 1 unit of the gap,
        // leaving index 1 with 1 unit remaining.
        while (offset > 0)
        {
            if (offset >= remaining)
            {
                offset -= remaining;
                index = (index + 1) % pattern.Length;
                remaining = pattern[index];
            }
            else
            {
                remaining -= offset;
                offset = 0;
            }
        }

        // Even pattern indices are dashes and odd ones are gaps. A dash is in progress only while
        // current is not null.
        var current = (index & 1) == 0 ? new List<Vector2> { line[0] } : null;
        for (var i = 0; i + 1 < line.Length; i++)
        {
            var a = line[i];
            var b = line[i + 1];
            var length = Vector2.Distance(a, b);
            var position = 0F;
            // Each pattern boundary that falls inside this segment either ends the current dash at
            // the interpolated point or starts a new one there.
            while (length - position > remaining)
            {
                position += remaining;
                var point = Vector2.Lerp(a, b, position / length);
                if (current is not null)
                {
                    current.Add(point);
                    yield return (current.ToArray(), false);
                    current = null;
                }
                else
                {
                    current = [point];
                }

                index = (index + 1) % pattern.Length;
                remaining = pattern[index];
            }

            remaining -= length - position;
            current?.Add(b);
        }

        // A dash still open at the end of the line is emitted, but a single-point remainder is
        // dropped.
        if (current is { Count: > 1 }) yield return (current.ToArray(), false);
    }

    private static void StrokePiece(BraretorPathBuilder builder, Vector2[] points, bool closed, float half, BraretorStrokeStyle style)
    {
        if (points.Length == 0) return;
        if (points.Length == 1)
        {
            var p = points[0];
            // An isolated point gets ink only from a round or square cap. A butt cap draws
            // nothing.
            if (style.Cap == BraretorLineCap.Round) AddPolygon(builder, Circle(p, half));
            else if (style.Cap == BraretorLineCap.Square) AddPolygon(builder, [p + new Vector2(-half, -half), p + new Vector2(half, -half), p + new Vector2(half, half), p + new Vector2(-half, half)]);
            return;
        }

        // A closed piece also strokes the segment from the last point back to the first.
        var count = closed ? points.Length : points.Length - 1;
        for (var i = 0; i < count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            var d = Vector2.Normalize(b - a);
            var n = new Vector2(-d.Y, d.X) * half;
            if (!closed && style.Cap == BraretorLineCap.Square)
            {
                // Square caps lengthen the first and last segments by half the width.
                if (i == 0) a -= d * half;
                if (i == count - 1) b += d * half;
            }

            AddPolygon(builder, [a + n, b + n, b - n, a - n]);
        }

        // Joins at every corner (all of them on a closed piece).
        var first = closed ? 0 : 1;
        // On an open piece the two end points are skipped, since they take caps instead of joins.
        var last = closed ? points.Length : points.Length - 1;
        for (var i = first; i < last; i++)
        {
            var v = points[i];
            var previous = points[(i - 1 + points.Length) % points.Length];
            var next = points[(i + 1) % points.Length];
            var d1 = Vector2.Normalize(v - previous);
            var d2 = Vector2.Normalize(next - v);
            if (style.Join == BraretorLineJoin.Round)
            {
                AddPolygon(builder, Circle(v, half));
                continue;
            }

            // The outer side is where the turn opens; both sides are bevelled, as the inner one is covered.
            var n1 = new Vector2(-d1.Y, d1.X) * half;
            var n2 = new Vector2(-d2.Y, d2.X) * half;
            var cross = d1.X * d2.Y - d1.Y * d2.X;
            // The sign of the cross product gives the turn direction, and side flips the normals
            // toward the outer side of the corner.
            var side = cross > 0 ? -1F : 1F;
            var o1 = v + n1 * side;
            var o2 = v + n2 * side;
            AddPolygon(builder, [v, o1, o2]);
            if (style.Join == BraretorLineJoin.Miter)
            {
                var bisector = n1 + n2;
                var cosHalf = Vector2.Dot(Vector2.Normalize(n1), Vector2.Normalize(n1 + n2 == Vector2.Zero ? n1 : n1 + n2));
                // Example: a right angle gives cosHalf ≈ 0.707 and a ratio of 1.41, within the
                // default limit of 4. Corners where the normals differ by more than about 151°
                // keep only the bevel.
                if (bisector.LengthSquared() > 1e-8F && cosHalf > 1e-4F && 1 / cosHalf <= style.MiterLimit)
                {
                    var tip = v + Vector2.Normalize(bisector) * side * (half / cosHalf);
                    AddPolygon(builder, [v, o1, tip, o2]);
                }
            }
        }

        if (!closed && style.Cap == BraretorLineCap.Round)
        {
            AddPolygon(builder, Circle(points[0], half));
            AddPolygon(builder, Circle(points[^1], half));
        }
    }

    private static Vector2[] Circle(Vector2 centre, float radius)
    {
        // The vertex count is about the diameter, clamped to 8..64; a radius of 5 gives 10 points.
        var steps = Math.Clamp((int)MathF.Ceiling(radius * 2), 8, 64);
        var points = new Vector2[steps];
        for (var i = 0; i < steps; i++)
        {
            var angle = 2 * MathF.PI * i / steps;
            points[i] = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
        }

        return points;
    }

    // Every piece is wound the same way (positive area), so overlaps add up under the non-zero rule.
    private static void AddPolygon(BraretorPathBuilder builder, Vector2[] points)
    {
        var area = 0F;
        for (var i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            area += a.X * b.Y - b.X * a.Y;
        }

        // The sum is twice the signed area. Negative polygons are reversed, and zero-area ones are
        // left out of the path.
        if (area < 0) Array.Reverse(points);
        if (area != 0) builder.AddPolygon(points, true);
    }
}
