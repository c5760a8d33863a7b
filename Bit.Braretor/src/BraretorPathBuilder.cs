/*
 * Collects contours as point arrays in two parallel lists, one of points and one of closed flags,
 * while _current holds the contour still being drawn. Curves, arcs and ellipses become straight
 * segments whose count comes from Steps. Each method that starts a new figure first flushes the
 * pending contour as open, and Build flushes once more.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Builds a <see cref="BraretorVectorPath"/>; curves are flattened into short segments.</summary>
public sealed class BraretorPathBuilder
{
    private readonly List<Vector2[]> _contours = new();
    private readonly List<bool> _closed = new();
    private List<Vector2>? _current;

    /// <summary>Starts a new open contour.</summary>
    public BraretorPathBuilder MoveTo(Vector2 point)
    {
        Flush(false);
        _current = [point];
        return this;
    }

    public BraretorPathBuilder LineTo(Vector2 point)
    {
        // A LineTo with no contour in progress acts as MoveTo, so a path may begin with it.
        if (_current is null) return MoveTo(point);
        _current.Add(point);
        return this;
    }

    public BraretorPathBuilder QuadraticTo(Vector2 control, Vector2 end)
    {
        // Without a current contour the curve starts at the origin, and the first LineTo then
        // opens a contour at the first computed point rather than at the origin.
        var start = Last();
        // The control polygon's length bounds the curve's length, so it sizes the segments: start
        // (0, 0), control (10, 0) and end (10, 10) give 20, hence 10 segments.
        var steps = Steps(Vector2.Distance(start, control) + Vector2.Distance(control, end));
        // Counting from 1 leaves out t = 0, the start point already in the contour; the last step
        // lands exactly on the end point.
        for (var i = 1; i <= steps; i++)
        {
            var t = i / (float)steps;
            var u = 1 - t;
            LineTo(u * u * start + 2 * u * t * control + t * t * end);
        }

        return this;
    }

    public BraretorPathBuilder CubicTo(Vector2 control1, Vector2 control2, Vector2 end)
    {
        var start = Last();
        var steps = Steps(Vector2.Distance(start, control1) + Vector2.Distance(control1, control2) + Vector2.Distance(control2, end));
        for (var i = 1; i <= steps; i++)
        {
            var t = i / (float)steps;
            var u = 1 - t;
            LineTo(u * u * u * start + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * end);
        }

        return this;
    }

    /// <summary>Closes the current contour.</summary>
    public BraretorPathBuilder Close()
    {
        Flush(true);
        return this;
    }

    public BraretorPathBuilder AddRectangle(RectangleF rectangle) =>
        AddPolygon([new(rectangle.Left, rectangle.Top), new(rectangle.Right, rectangle.Top), new(rectangle.Right, rectangle.Bottom), new(rectangle.Left, rectangle.Bottom)], true);

    public BraretorPathBuilder AddRoundedRectangle(RectangleF rectangle, float radius)
    {
        radius = Math.Min(radius, Math.Min(rectangle.Width, rectangle.Height) / 2);
        // The negated test also sends NaN, zero and negative radii to the plain rectangle.
        if (!(radius > 0)) return AddRectangle(rectangle);
        Flush(false);
        var points = new List<Vector2>();
        void Corner(float cx, float cy, float startAngle)
        {
            // Each corner adds steps + 1 points, with both ends of its quarter arc included, so
            // neighbouring corners join by a straight edge.
            var steps = Math.Max(2, Steps(radius * MathF.PI / 2));
            for (var i = 0; i <= steps; i++)
            {
                var angle = startAngle + MathF.PI / 2 * i / steps;
                points.Add(new Vector2(cx + radius * MathF.Cos(angle), cy + radius * MathF.Sin(angle)));
            }
        }

        // With y pointing down, the corners run top-right, bottom-right, bottom-left and top-left,
        // each arc sweeping a quarter turn from its start angle.
        Corner(rectangle.Right - radius, rectangle.Top + radius, -MathF.PI / 2);
        Corner(rectangle.Right - radius, rectangle.Bottom - radius, 0);
        Corner(rectangle.Left + radius, rectangle.Bottom - radius, MathF.PI / 2);
        Corner(rectangle.Left + radius, rectangle.Top + radius, MathF.PI);
        return AddPolygon(points, true);
    }

    public BraretorPathBuilder AddEllipse(RectangleF rectangle)
    {
        var rx = rectangle.Width / 2;
        var ry = rectangle.Height / 2;
        var centre = new Vector2(rectangle.X + rx, rectangle.Y + ry);
        // The point count follows the rough perimeter π(rx + ry), with a minimum of 8: a 20 × 20
        // rectangle gives 62.8 and so 32 points, and the first point is not repeated at the end.
        var steps = Math.Max(8, Steps(MathF.PI * (rx + ry)));
        var points = new Vector2[steps];
        for (var i = 0; i < steps; i++)
        {
            var angle = 2 * MathF.PI * i / steps;
            points[i] = centre + new Vector2(rx * MathF.Cos(angle), ry * MathF.Sin(angle));
        }

        return AddPolygon(points, true);
    }

    public BraretorPathBuilder AddPolygon(IEnumerable<Vector2> points, bool closed = true)
    {
        Flush(false);
        var array = points.ToArray();
        // An empty sequence adds no contour, though any pending contour has already been flushed.
        if (array.Length > 0)
        {
            _contours.Add(array);
            _closed.Add(closed);
        }

        return this;
    }

    public BraretorPathBuilder AddPath(BraretorVectorPath path)
    {
        Flush(false);
        for (var i = 0; i < path.Contours.Count; i++)
        {
            _contours.Add(path.Contours[i]);
            _closed.Add(path.Closed[i]);
        }

        return this;
    }

    public BraretorVectorPath Build()
    {
        Flush(false);
        // The list is copied so later additions to this builder leave the built path alone, and
        // the builder stays usable afterwards.
        return new BraretorVectorPath(new List<Vector2[]>(_contours), _closed.ToArray());
    }

    private Vector2 Last() => _current is { Count: > 0 } current ? current[^1] : Vector2.Zero;

    private void Flush(bool closed)
    {
        if (_current is { Count: > 0 })
        {
            _contours.Add(_current.ToArray());
            _closed.Add(closed);
        }

        _current = null;
    }

    // About one segment per two pixels of curve length, within limits.
    private static int Steps(float length) => Math.Clamp((int)MathF.Ceiling(length / 2), 4, 256);
}
