/*
 * Models a freehand stroke as a list of points, drawn as a chain of quadratic curves with the
 * style's stroke and optional fill. Bounds, hit testing and moving, scaling and transforming all
 * work on the raw points. Bounds and hits are padded by half the stroke width, and hits are
 * measured to the straight segments between points, not to the smoothed curve.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A hand-drawn line through the points of a drag, smoothed between them.</summary>
public sealed record BraretorFreehandAnnotation : BraretorAnnotation
{
    private readonly Vector2[] _points = [];

    public required IReadOnlyList<Vector2> Points
    {
        get => _points;
        // The points are copied into an array, so later changes to the caller's list do not reach
        // the annotation; null becomes empty.
        init => _points = value?.ToArray() ?? [];
    }

    /// <summary>Whether the line returns to its start (and may be filled).</summary>
    public bool Closed { get; init; }

    public BraretorShapeStyle Style { get; init; } = BraretorShapeStyle.Default;

    public override string Kind => "Freehand";

    public override RectangleF GetBounds()
    {
        if (_points.Length == 0) return RectangleF.Empty;
        var bounds = BraretorMaskRasterizer.BoundsOf(_points);
        var half = Style.Stroke.Width / 2;
        bounds.Inflate(half, half);
        return bounds;
    }

    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        if (_points.Length == 0) return;
        if (_points.Length == 1)
        {
            // A click draws a dot of the pen's width.
            if (Style.StrokeColor is { } dot)
            {
                var r = Style.Stroke.Width / 2;
                canvas.FillPath(new BraretorPathBuilder().AddEllipse(new RectangleF(_points[0].X - r, _points[0].Y - r, 2 * r, 2 * r)).Build(), dot);
            }

            return;
        }

        var builder = new BraretorPathBuilder();
        AppendSmoothed(builder, _points, Closed);
        var path = builder.Build();
        // Only a closed line is filled; an open one is only stroked.
        if (Closed && Style.FillColor is { } fill) canvas.FillPath(path, fill);
        if (Style.StrokeColor is { } stroke) canvas.StrokePath(path, stroke, Style.Stroke);
    }

    /// <summary>
    /// Adds a smooth curve through the points: quadratic segments from one midpoint to the next,
    /// with each point as the control, so corners round off and the ends are kept.
    /// </summary>
    public static void AppendSmoothed(BraretorPathBuilder builder, IReadOnlyList<Vector2> points, bool closed)
    {
        ArgumentNullException.ThrowIfNull(builder);
        if (points.Count == 0) return;
        // One or two points cannot be smoothed and are joined with straight lines.
        if (points.Count < 3)
        {
            builder.AddPolygon(points, closed);
            return;
        }

        if (closed)
        {
            // A closed curve starts and ends midway between the last and first points. With points
            // A, B, C it runs from (C+A)/2 via A to (A+B)/2, via B to (B+C)/2, and via C back to
            // (C+A)/2.
            builder.MoveTo((points[^1] + points[0]) / 2);
            for (var i = 0; i < points.Count; i++)
            {
                builder.QuadraticTo(points[i], (points[i] + points[(i + 1) % points.Count]) / 2);
            }

            builder.Close();
            return;
        }

        builder.MoveTo(points[0]);
        for (var i = 1; i < points.Count - 1; i++)
        {
            builder.QuadraticTo(points[i], (points[i] + points[i + 1]) / 2);
        }

        // A straight line from the final midpoint reaches the last point, so the open curve ends
        // exactly where the drag did.
        builder.LineTo(points[^1]);
        builder.AddPolygon([], false);
    }

    /// <summary>Points whose hull holds the smoothed curve: each quadratic lies within its controls.</summary>
    public static IEnumerable<Vector2> SmoothingHull(IReadOnlyList<Vector2> points) => points;

    public override BraretorAnnotation Translate(float dx, float dy) =>
        this with { Points = _points.Select(p => p + new Vector2(dx, dy)).ToArray() };

    /// <summary>
    /// A scale of exactly 1 returns the same instance; otherwise points and style scale together.
    /// </summary>
    public override BraretorAnnotation ForScale(double scale) => scale == 1d ? this : this with
    {
        Points = _points.Select(p => p * (float)scale).ToArray(),
        Style = Style.ForScale(scale),
    };

    public override BraretorAnnotation Transform(Matrix3x2 matrix)
    {
        if (matrix.IsIdentity) return this;
        var full = Through(matrix);
        return this with
        {
            Points = _points.Select(p => Vector2.Transform(p, full)).ToArray(),
            Style = Style.ForScale(ScaleOf(matrix)),
            Rotation = 0f,
        };
    }

    public override bool HitTest(Vector2 point, float tolerance = 4)
    {
        var local = ToLocal(point);
        var reach = tolerance + Style.Stroke.Width / 2;
        if (_points.Length == 1) return Vector2.Distance(local, _points[0]) <= reach;
        // A closed line has one more segment, from the last point back to the first. With no
        // points the loop does not run and nothing is hit.
        var count = Closed ? _points.Length : _points.Length - 1;
        for (var i = 0; i < count; i++)
        {
            if (BraretorLineAnnotation.DistanceToSegment(local, _points[i], _points[(i + 1) % _points.Length]) <= reach) return true;
        }

        return false;
    }
}
