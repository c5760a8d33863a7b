using System.Globalization;
using System.Text;

namespace Bit.Blow;

/// <summary>
/// SVG path data for the edge types: bezier, simple bezier, straight, step and smooth step, plus
/// self-loops and rounded polylines, each with the point its label sits at.
/// </summary>
public static class BlowEdgePath
{
    private const double DefaultCurvature = 0.25;
    private const double DefaultOffset = 20;
    private const double DefaultBorderRadius = 5;

    public static BlowPathResult Compute(BlowEdgeType type, double sx, double sy, BlowPosition sourcePosition,
        double tx, double ty, BlowPosition targetPosition, BlowEdgePathOptions? options = null)
    {
        switch (type)
        {
            case BlowEdgeType.Straight:
                return new BlowPathResult(F($"M{sx},{sy} L{tx},{ty}"), (sx + tx) / 2, (sy + ty) / 2);
            case BlowEdgeType.SimpleBezier:
            {
                var (c1x, c1y) = SimpleControl(sourcePosition, sx, sy, tx, ty);
                var (c2x, c2y) = SimpleControl(targetPosition, tx, ty, sx, sy);
                return Cubic(sx, sy, c1x, c1y, c2x, c2y, tx, ty);
            }
            case BlowEdgeType.Step:
            case BlowEdgeType.SmoothStep:
            case BlowEdgeType.Routed:
            {
                var radius = type == BlowEdgeType.Step ? 0 : options?.BorderRadius ?? DefaultBorderRadius;
                var points = StepPoints(sx, sy, sourcePosition, tx, ty, targetPosition,
                    options?.Offset ?? DefaultOffset, options?.StepPosition ?? 0.5);
                var (lx, ly) = Halfway(points);
                return new BlowPathResult(RoundedPath(points, radius), lx, ly);
            }
            default:
            {
                var curvature = options?.Curvature ?? DefaultCurvature;
                var (c1x, c1y) = Control(sourcePosition, sx, sy, tx, ty, curvature);
                var (c2x, c2y) = Control(targetPosition, tx, ty, sx, sy, curvature);
                return Cubic(sx, sy, c1x, c1y, c2x, c2y, tx, ty);
            }
        }
    }

    /// <summary>
    /// A self-loop: leaves the source side, goes around <paramref name="node"/> at
    /// <paramref name="radius"/> and comes back in on the target side.
    /// </summary>
    public static BlowPathResult Loop(double sx, double sy, BlowPosition sourcePosition,
        double tx, double ty, BlowPosition targetPosition, double radius, BlowRect node)
    {
        var (sdx, sdy) = Direction(sourcePosition);
        var (tdx, tdy) = Direction(targetPosition);
        var s = new BlowXYPosition(sx + sdx * radius, sy + sdy * radius);
        var t = new BlowXYPosition(tx + tdx * radius, ty + tdy * radius);
        var points = new List<BlowXYPosition> { new(sx, sy), s };
        // The loop passes the node on its right (or, from a side handle, below it), clear of the box.
        var outX = Math.Max(node.Right, Math.Max(s.X, t.X)) + (sdx == 0 && tdx == 0 ? radius : 0);
        var outY = Math.Max(node.Bottom, Math.Max(s.Y, t.Y)) + (sdy == 0 && tdy == 0 ? radius : 0);
        if (sdx == 0 || tdx == 0)
        {
            points.Add(new BlowXYPosition(outX, s.Y));
            points.Add(new BlowXYPosition(outX, t.Y));
        }
        else
        {
            points.Add(new BlowXYPosition(s.X, outY));
            points.Add(new BlowXYPosition(t.X, outY));
        }
        points.Add(t);
        points.Add(new BlowXYPosition(tx, ty));
        var (lx, ly) = Halfway(points);
        return new BlowPathResult(RoundedPath(points, Math.Min(radius / 2, 12)), lx, ly);
    }

    /// <summary>
    /// A polyline through <paramref name="points"/> with each corner rounded by a quadratic curve of
    /// at most <paramref name="radius"/> (and at most half of either segment).
    /// </summary>
    public static string RoundedPath(IReadOnlyList<BlowXYPosition> points, double radius)
    {
        if (points.Count == 0) return string.Empty;
        var sb = new StringBuilder(F($"M{points[0].X},{points[0].Y}"));
        for (var i = 1; i < points.Count; i++)
        {
            var p = points[i];
            if (i == points.Count - 1 || radius <= 0)
            {
                sb.Append(F($" L{p.X},{p.Y}"));
                continue;
            }
            var a = points[i - 1];
            var b = points[i + 1];
            var r = Math.Min(radius, Math.Min(Distance(a, p) / 2, Distance(p, b) / 2));
            var (ix, iy) = Toward(p, a, r);
            var (ox, oy) = Toward(p, b, r);
            sb.Append(F($" L{ix},{iy} Q{p.X},{p.Y} {ox},{oy}"));
        }
        return sb.ToString();
    }

    private static BlowPathResult Cubic(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double tx, double ty)
        => new(F($"M{sx},{sy} C{c1x},{c1y} {c2x},{c2y} {tx},{ty}"),
            // The point at t = 0.5 of the cubic.
            sx * 0.125 + c1x * 0.375 + c2x * 0.375 + tx * 0.125,
            sy * 0.125 + c1y * 0.375 + c2y * 0.375 + ty * 0.125);

    /// <summary>
    /// The bezier control point of an end: straight out of its side, by half the distance when the
    /// other end lies ahead, and by a curvature-scaled amount when it lies behind.
    /// </summary>
    private static (double X, double Y) Control(BlowPosition side, double x, double y, double ox, double oy, double curvature)
    {
        var (dx, dy) = Direction(side);
        var ahead = dx != 0 ? (ox - x) * dx : (oy - y) * dy;
        var reach = ahead >= 0 ? ahead * 0.5 : curvature * 25 * Math.Sqrt(-ahead);
        return (x + dx * reach, y + dy * reach);
    }

    private static (double X, double Y) SimpleControl(BlowPosition side, double x, double y, double ox, double oy)
        => side is BlowPosition.Left or BlowPosition.Right ? ((x + ox) / 2, y) : (x, (y + oy) / 2);

    /// <summary>The corner points of an orthogonal path between two pins.</summary>
    private static List<BlowXYPosition> StepPoints(double sx, double sy, BlowPosition sp, double tx, double ty,
        BlowPosition tp, double offset, double stepPosition)
    {
        var (sdx, sdy) = Direction(sp);
        var (tdx, tdy) = Direction(tp);
        var s = new BlowXYPosition(sx + sdx * offset, sy + sdy * offset);
        var t = new BlowXYPosition(tx + tdx * offset, ty + tdy * offset);
        var points = new List<BlowXYPosition> { new(sx, sy) };
        var horizontal = sdx != 0;
        if (horizontal && tdx != 0)
        {
            // Both ends leave sideways: turn at a vertical line between them when it lies ahead of both.
            var midX = sx + (tx - sx) * stepPosition;
            if ((midX - s.X) * sdx >= 0 && (midX - t.X) * tdx >= 0)
            {
                points.Add(new BlowXYPosition(midX, sy));
                points.Add(new BlowXYPosition(midX, ty));
            }
            else
            {
                var midY = sy + (ty - sy) * stepPosition;
                points.Add(s);
                points.Add(new BlowXYPosition(s.X, midY));
                points.Add(new BlowXYPosition(t.X, midY));
                points.Add(t);
            }
        }
        else if (!horizontal && tdx == 0)
        {
            var midY = sy + (ty - sy) * stepPosition;
            if ((midY - s.Y) * sdy >= 0 && (midY - t.Y) * tdy >= 0)
            {
                points.Add(new BlowXYPosition(sx, midY));
                points.Add(new BlowXYPosition(tx, midY));
            }
            else
            {
                var midX = sx + (tx - sx) * stepPosition;
                points.Add(s);
                points.Add(new BlowXYPosition(midX, s.Y));
                points.Add(new BlowXYPosition(midX, t.Y));
                points.Add(t);
            }
        }
        else
        {
            // One end leaves sideways and the other up or down: one corner where they meet.
            points.Add(s);
            points.Add(horizontal ? new BlowXYPosition(t.X, s.Y) : new BlowXYPosition(s.X, t.Y));
            points.Add(t);
        }
        points.Add(new BlowXYPosition(tx, ty));
        // Repeated points would give zero-length segments, which cannot be rounded.
        for (var i = points.Count - 1; i > 0; i--)
        {
            if (Distance(points[i], points[i - 1]) < 1e-9) points.RemoveAt(i);
        }
        return points;
    }

    private static (double X, double Y) Halfway(IReadOnlyList<BlowXYPosition> points)
    {
        var total = 0d;
        for (var i = 1; i < points.Count; i++) total += Distance(points[i - 1], points[i]);
        var half = total / 2;
        for (var i = 1; i < points.Count; i++)
        {
            var length = Distance(points[i - 1], points[i]);
            if (length >= half && length > 0)
            {
                var f = half / length;
                return (points[i - 1].X + (points[i].X - points[i - 1].X) * f, points[i - 1].Y + (points[i].Y - points[i - 1].Y) * f);
            }
            half -= length;
        }
        return points.Count == 0 ? (0, 0) : (points[^1].X, points[^1].Y);
    }

    private static (double X, double Y) Toward(BlowXYPosition from, BlowXYPosition to, double distance)
    {
        var length = Distance(from, to);
        return length == 0 ? (from.X, from.Y) : (from.X + (to.X - from.X) / length * distance, from.Y + (to.Y - from.Y) / length * distance);
    }

    private static double Distance(BlowXYPosition a, BlowXYPosition b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static (double Dx, double Dy) Direction(BlowPosition side) => side switch
    {
        BlowPosition.Left => (-1, 0),
        BlowPosition.Right => (1, 0),
        BlowPosition.Top => (0, -1),
        _ => (0, 1),
    };

    private static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
