using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A hand-painted mask: a list of round-penned stroke runs. Wherever a painting
/// run is drawn the document is selected; erasing runs take that coverage away again.
/// </summary>
/// <remarks>
/// <para>
/// Coordinates are in <b>the mask's unit space</b> (<see cref="BraretorMask.Units"/>).
/// </para>
/// </remarks>
public sealed record BraretorBrushMask : BraretorMask
{
    private readonly BraretorBrushStroke[] _strokes = Array.Empty<BraretorBrushStroke>();

    /// <summary>A brush mask drawn by these runs, in the mask's unit space.</summary>
    public BraretorBrushMask(IReadOnlyList<BraretorBrushStroke> strokes)
    {
        Strokes = strokes;
    }

    /// <summary>The runs, in the order they were drawn. Later runs paint and erase over earlier ones.</summary>
    /// <remarks>
    /// Coordinates are in <see cref="BraretorMask.Units"/>.
    /// </remarks>
    public IReadOnlyList<BraretorBrushStroke> Strokes
    {
        get => _strokes;
        // The list is copied into an array, so later changes to the caller's list do not alter the
        // mask.
        init => _strokes = value is null ? throw new ArgumentNullException(nameof(Strokes)) : value.ToArray();
    }

    /// <inheritdoc/>
    public override string Kind => "Brush";

    private protected override bool DrawsWindows => true;

    // Built straight from the strokes; no source pixels are needed.
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        foreach (var stroke in _strokes)
        {
            // Cancellation is checked per stroke, so a long run of strokes can be stopped between
            // strokes but not within one.
            context.Operation.ThrowIfCancellationRequested();
            // A stroke with no points deposits nothing and is skipped rather than building an
            // empty path.
            if (stroke.Points.Count == 0)
            {
                continue;
            }

            var toPixels = context.ToPixels;
            // The pen width is scaled by the mean of the horizontal and vertical scale factors;
            // for example width 4 with factors 2 and 3 gives 4 × 2.5 = 10 pixels.
            var widthInPixels = stroke.Width * (MathF.Abs(toPixels.M11) + MathF.Abs(toPixels.M22)) / 2f;
            var anchors = stroke.Points
                .Select(point => Vector2.Transform(point, toPixels))
                .ToArray();

            BraretorVectorPath path;
            // A single point cannot be smoothed or stroked, so it becomes a round dab of the pen's
            // diameter.
            if (anchors.Length == 1)
            {
                var point = anchors[0];
                var radius = widthInPixels / 2f;
                path = new BraretorPathBuilder().AddEllipse(new RectangleF(point.X - radius, point.Y - radius, radius * 2f, radius * 2f)).Build();
            }
            else
            {
                var builder = new BraretorPathBuilder();
                BraretorFreehandAnnotation.AppendSmoothed(builder, anchors, closed: false);
                path = BraretorStroker.CreateStrokeOutline(
                    builder.Build(),
                    new BraretorStrokeStyle { Width = widthInPixels, Cap = BraretorLineCap.Round, Join = BraretorLineJoin.Round });
            }

            // Strokes are filled in list order, so an erasing stroke removes only coverage painted
            // before it.
            BraretorMaskRasterizer.Fill(target, context.Window, path, BraretorFillRule.NonZero, stroke.Opacity, stroke.Erase);
        }
    }

    public override RectangleF? GetCoverageBounds(Size size)
    {
        // Erasing strokes only remove coverage, so they cannot widen the bounds and are left out.
        var painted = _strokes.Where(s => !s.Erase && s.Points.Count > 0).ToArray();
        if (painted.Length == 0)
        {
            // With nothing painted the bounds are empty rather than null.
            return RectangleF.Empty;
        }

        // A Catmull–Rom segment stays within its control polygon's convex hull,
        // so the union of the strokes' smoothing hulls bounds every centreline.
        // Inflating by half the widest pen plus a margin covers the round caps
        // and joins.
        var units = BraretorMaskRasterizer.ToPixels(Units, size);
        var borders = painted.SelectMany(s => BraretorFreehandAnnotation.SmoothingHull(s.Points));
        var drawn = BraretorMaskRasterizer.BoundsOf(borders);
        // Uses the widest pen for every stroke, so the box may be loose but never too small; the
        // extra 2 units are the margin for caps, joins and antialiasing.
        var halfWidth = painted.Max(s => s.Width) / 2f + 2f;
        drawn.Inflate(halfWidth, halfWidth);
        return BraretorMaskRasterizer.Transform(drawn, units);
    }

    // A copy whose strokes are all scaled by the same factor.
    protected override BraretorMask ScaleGeometry(double scale)
    {
        var copy = this with { Strokes = _strokes.Select(s => s.Scale(scale)).ToList() };
        return copy;
    }

    // A copy whose stroke points are transformed and whose widths follow the
    // matrix's scale, never dropping below 0.01 units.
    protected override BraretorMask TransformGeometry(Matrix3x2 matrix)
    {
        // Widths follow a single scale derived from the matrix; the 0.01 floor keeps a strong
        // shrink from reaching zero, which Width rejects.
        var scale = BraretorAffineParts.Of(matrix).Scale;
        var copy = this with
        {
            Strokes = _strokes.Select(s => s with
            {
                Points = s.Points.Select(p => Vector2.Transform(p, matrix)).ToList(),
                Width = Math.Max(0.01f, s.Width * scale)
            })
            .ToList()
        };
        return copy;
    }
}

/// <summary>
/// One run of the pen: a polyline, its width, how much coverage it
/// deposits, and whether it paints or erases.
/// </summary>
/// <remarks>
/// Points are in the enclosing mask's own units (see <see cref="BraretorMask.Units"/>),
/// not in image pixels, so a mask survives a change of document resolution.
/// </remarks>
public sealed record BraretorBrushStroke
{
    // Explicit backing fields, so the init accessors can validate and copy their values.
    private readonly Vector2[] _points = Array.Empty<Vector2>();
    private readonly float _width;
    private readonly float _opacity = 1f;
    private readonly bool _erase;

    /// <summary>One run: a polyline, its width, and how much and what kind of coverage it deposits.</summary>
    public BraretorBrushStroke(IReadOnlyList<Vector2> points, float width)
    {
        Points = points;
        Width = width;
    }

    /// <summary>The run's coordinates, in the enclosing mask's units.</summary>
    public IReadOnlyList<Vector2> Points
    {
        get => _points;
        init => _points = value is null ? throw new ArgumentNullException(nameof(Points)) : value.ToArray();
    }

    /// <summary>The pen's width across, in the enclosing mask's units.</summary>
    public float Width { get => _width; init => _width = value is > 0 and < float.PositiveInfinity ? value : throw new ArgumentOutOfRangeException(nameof(Width), "A brush needs a positive width."); }

    /// <summary>How much coverage the run deposits, from 0 to 1; values outside that range are clamped.</summary>
    public float Opacity { get => _opacity; init => _opacity = float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f); }

    /// <summary>Removes coverage rather than adding it, taking away what earlier strokes had painted.</summary>
    public bool Erase { get => _erase; init => _erase = value; }

    // Scales the points and the width by the same factor.
    internal BraretorBrushStroke Scale(double scale)
    {
        var result = this with
        {
            Points = _points.Select(p => p * (float)scale).ToList(),
            Width = (float)(Width * scale)
        };
        return result;
    }

}
