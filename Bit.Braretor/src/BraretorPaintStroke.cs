using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// One free-hand stroke of a paint layer: a round brush — or eraser — dragged along a path at a size, a colour, an opacity
/// and a hardness, in document co-ordinates.
/// </summary>
/// <remarks>
/// A path of three or more points is smoothed on render, so the sampled points of a drag draw as a curve rather than a
/// polyline.
/// </remarks>
public sealed record BraretorPaintStroke
{
    private readonly Vector2[] _points = [];
    /// <summary>
    /// Null when there are no pressures; otherwise it has one value per point, each clamped to
    /// 0..1.
    /// </summary>
    private readonly float[] _pressures;
    private readonly float _size;
    private readonly BraretorRgba32 _color;
    private readonly float _opacity = 1f;
    private readonly float _hardness = 0.8f;
    private readonly bool _erase;
    private readonly bool _pressureAffectsSize = true;
    private readonly bool _pressureAffectsOpacity;

    /// <summary>
    /// Creates a stroke.
    /// </summary>
    /// <param name="points">
    /// The path, document co-ordinates.
    /// </param>
    /// <param name="size">
    /// The brush diameter, in points.
    /// </param>
    /// <param name="color">
    /// The paint colour.
    /// </param>
    public BraretorPaintStroke(IReadOnlyList<Vector2> points, float size, BraretorRgba32 color)
    {
        Points = points;
        Size = size;
        Color = color;
    }

    /// <summary>
    /// The path, document co-ordinates — at least one point.
    /// </summary>
    public IReadOnlyList<Vector2> Points
    {
        get => _points;
        init
        {
            ArgumentNullException.ThrowIfNull(value);

            if (value.Count == 0)
            {
                throw new ArgumentException("A stroke needs at least one point.", nameof(value));
            }

            if (value.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y)))
            {
                throw new ArgumentException("Stroke points must be finite.", nameof(value));
            }

            _points = value.ToArray();
        }
    }

    /// <summary>
    /// The nib pressure at each point, in <c>0..1</c>, or <see langword="null"/> when the input had none — in which case every
    /// dab is drawn at full pressure.
    /// </summary>
    /// <remarks>
    /// Pressure modulates <see cref="Size"/> when <see cref="PressureAffectsSize"/>, <see cref="Opacity"/> when
    /// <see cref="PressureAffectsOpacity"/>. A NaN pressure counts as 1.
    /// </remarks>
    public IReadOnlyList<float>? Pressures
    {
        get => _pressures;
        init
        {
            // Points must be set before Pressures, because the count is checked against the points
            // already held.
            if (value != null && value.Count != _points.Length)
            {
                throw new ArgumentException($"A stroke of {_points.Length} points needs as many pressures, not {value.Count}.", nameof(value));
            }

            _pressures = value?.Select(p => Math.Clamp(float.IsNaN(p) ? 1f : p, 0f, 1f)).ToArray();
        }
    }

    /// <summary>
    /// The brush diameter at a pressure of 1, in points.
    /// </summary>
    public float Size
    {
        get => _size;
        init
        {
            // Written as !(value > 0) so that NaN is also rejected, since every comparison with
            // NaN is false.
            if (!(value > 0) || !float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Size), "A brush needs a positive size.");
            }

            _size = value;
        }
    }

    /// <summary>
    /// The paint colour; its alpha scales <see cref="Opacity"/>. The erase direction ignores both hue and alpha.
    /// </summary>
    public BraretorRgba32 Color
    {
        get => _color;
        init => _color = value;
    }

    /// <summary>
    /// The paint or erase strength, <c>0..1</c>.
    /// </summary>
    public float Opacity
    {
        get => _opacity;
        init => _opacity = Math.Clamp(float.IsNaN(value) ? 0f : value, 0f, 1f);
    }

    /// <summary>
    /// 1 is a hard disc; 0 fades the whole radius (a wet airbrush look).
    /// </summary>
    public float Hardness
    {
        get => _hardness;
        init => _hardness = Math.Clamp(float.IsNaN(value) ? 0f : value, 0f, 1f);
    }

    /// <summary>
    /// <see langword="true"/> when the stroke erases — punches the colour out along its dabs.
    /// </summary>
    public bool Erase
    {
        get => _erase;
        init => _erase = value;
    }

    /// <summary>
    /// <see langword="true"/> when <see cref="Pressures"/> modulates the dab diameter; on by default.
    /// </summary>
    public bool PressureAffectsSize
    {
        get => _pressureAffectsSize;
        init => _pressureAffectsSize = value;
    }

    /// <summary>
    /// <see langword="true"/> when <see cref="Pressures"/> modulates the dab opacity — off by default, composes with
    /// <see cref="Opacity"/>.
    /// </summary>
    public bool PressureAffectsOpacity
    {
        get => _pressureAffectsOpacity;
        init => _pressureAffectsOpacity = value;
    }

    /// <summary>
    /// The document-space bounds of the stroke's dabs, grown to cover their anti-aliasing fringe.
    /// </summary>
    public RectangleF GetBounds()
    {
        var bounds = BraretorMaskRasterizer.BoundsOf(BraretorFreehandAnnotation.SmoothingHull(_points));
        // Half the size is the dab radius; the extra 2 covers the one-pixel margin StampDab walks
        // around each dab plus its half-pixel rim.
        var inflate = Size / 2f + 2;

        bounds.Inflate(inflate, inflate);

        return bounds;
    }

    /// <summary>
    /// A copy with its points and size multiplied by <paramref name="scale"/>.
    /// </summary>
    internal BraretorPaintStroke Scale(double scale)
    {
        var result = this with
        {
            Points = [.. _points.Select(p => p * (float)scale)],
            Size = (float)Math.Max(0.01, Size * scale)
        };

        return result;
    }

    /// <summary>
    /// Rasterises the stroke's coverage into <paramref name="coverage"/> — the rows of <paramref name="area"/>,
    /// <c>area.Width</c> wide — touching only pixels inside <paramref name="clip"/> and keeping the maximum dab coverage per
    /// pixel.
    /// </summary>
    internal void RenderCoverage(Span<float> coverage, Rectangle area, Rectangle clip, CancellationToken cancellationToken)
    {
        var path = SmoothedPath(out var pressures);
        var radius = Size / 2f;

        float Radius(float pressure)
        {
            if (!PressureAffectsSize)
            {
                return radius;
            }

            // A floor of half a pixel keeps low-pressure dabs from disappearing.
            return Math.Max(0.5f, radius * pressure);
        }

        float Strength(float pressure) => PressureAffectsOpacity ? pressure : 1f;

        // A hard dab keeps a tighter spacing than a soft one: its edge has no gradient to hide the gaps.
        var spacing = Math.Max(0.5f, Size * (Hardness >= 0.999f ? 0.1f : 0.15f));
        // The first and last points always get a dab, so a one-point stroke or a very short drag
        // still leaves a mark.
        var previous = path[0];

        StampDab(coverage, area, clip, previous, Radius(pressures[0]), Strength(pressures[0]));

        var carried = 0f; // The distance from the last dab to the current path point.

        for (var i = 1; i < path.Length; i++)
        {
            if ((i & 255) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var current = path[i];
            var span = Vector2.Distance(previous, current);
            // The first dab on this segment falls where one spacing since the last dab is reached.
            // For example, spacing 2 with 0.5 carried puts it 1.5 into the segment.
            var distance = spacing - carried;

            while (distance <= span)
            {
                // A zero-length segment with a due dab stamps it at the segment's end rather than
                // dividing by zero.
                var t = span > 0 ? distance / span : 1f;
                var pressure = pressures[i - 1] + ((pressures[i] - pressures[i - 1]) * t);

                StampDab(coverage, area, clip, Vector2.Lerp(previous, current, t), Radius(pressure), Strength(pressure));

                distance += spacing;
            }

            // The distance along this segment after its last dab; it is carried into the next
            // segment so dab spacing stays even across points.
            carried = span - (distance - spacing);
            previous = current;
        }

        StampDab(coverage, area, clip, path[^1], Radius(pressures[^1]), Strength(pressures[^1]));
    }

    /// <summary>
    /// The dab path along <see cref="Points"/> (document co-ordinates), smoothed when it has three or more points, plus each
    /// path point's pressure, interpolated by relative arc length (all 1 when no pressures were authored).
    /// </summary>
    private Vector2[] SmoothedPath(out float[] pressures)
    {
        static float[] Cumulative(Vector2[] points)
        {
            var cumulative = new float[points.Length];

            for (var i = 1; i < points.Length; i++)
            {
                cumulative[i] = cumulative[i - 1] + Vector2.Distance(points[i - 1], points[i]);
            }

            var total = cumulative[^1];

            if (total > 0)
            {
                for (var i = 0; i < cumulative.Length; i++)
                {
                    cumulative[i] /= total;
                }
            }

            return cumulative;
        }

        Vector2[] smoothed;

        if (_points.Length < 3)
        {
            smoothed = _points;
        }
        else
        {
            var builder = new BraretorPathBuilder();

            BraretorFreehandAnnotation.AppendSmoothed(builder, _points, false);
            smoothed = builder.Build().Contours.SelectMany(c => c).ToArray();

            // If smoothing yields no points, the raw points are used so path[0] below always
            // exists.
            if (smoothed.Length == 0)
            {
                smoothed = _points;
            }
        }

        pressures = new float[smoothed.Length];
        var authored = _pressures;

        // Without authored pressures every dab is drawn at full pressure.
        if (authored == null || authored.Length != _points.Length)
        {
            pressures.AsSpan().Fill(1f);

            return smoothed;
        }

        var cumulative = Cumulative(_points);
        // Both paths are normalised to 0..1 of their own length, so a smoothed point takes its
        // pressure from the raw segment at the same relative position.
        var interpolated = Cumulative(smoothed);
        var index = 0;

        for (var i = 0; i < smoothed.Length; i++)
        {
            var position = interpolated[i];

            // The search index only moves forward, which holds because positions along the
            // smoothed path never decrease; it stops one short of the end so index + 1 stays in
            // range.
            while (index < cumulative.Length - 2 && cumulative[index + 1] < position)
            {
                index++;
            }

            var gap = cumulative[Math.Min(index + 1, cumulative.Length - 1)] - cumulative[index];
            var t = gap > 0 ? Math.Clamp((position - cumulative[index]) / gap, 0f, 1f) : 0f;

            pressures[i] = authored[index] + ((authored[Math.Min(index + 1, authored.Length - 1)] - authored[index]) * t);
        }

        return smoothed;
    }

    private void StampDab(Span<float> coverage, Rectangle area, Rectangle clip, Vector2 centre, float radius, float strength)
    {
        // The box reaches one pixel past the radius so the anti-aliased rim is included, and is
        // then clipped to the allowed region.
        var left = Math.Max(clip.Left, (int)MathF.Floor(centre.X - radius - 1));
        var top = Math.Max(clip.Top, (int)MathF.Floor(centre.Y - radius - 1));
        var right = Math.Min(clip.Right, (int)MathF.Ceiling(centre.X + radius + 1));
        var bottom = Math.Min(clip.Bottom, (int)MathF.Ceiling(centre.Y + radius + 1));

        if (left >= right || top >= bottom || strength <= 0)
        {
            return;
        }

        var hard = Hardness >= 0.999f;
        var feather = radius * Hardness;
        // Pixel centres out to radius + 0.5 get some coverage, because the rim below fades over a
        // pixel's width.
        var reach = (radius + 0.5f) * (radius + 0.5f);

        // A pixel inside the inner radius gets the full strength without measuring its distance from the centre; the rest
        // get an anti-aliased rim a pixel wide, faded further past the feather radius for a soft brush.
        var full = hard ? radius - 0.5f : Math.Min(radius - 0.5f, feather);
        // -1 means no pixel is taken as full, since a squared distance is never negative.
        var square = full > 0 ? full * full : -1f;

        for (var py = top; py < bottom; py++)
        {
            var dy = py + 0.5f - centre.Y;
            var dy2 = dy * dy;

            if (dy2 >= reach)
            {
                continue;
            }

            var span = MathF.Sqrt(reach - dy2);

            var first = Math.Max(left, (int)MathF.Floor(centre.X - span - 0.5f));
            var last = Math.Min(right, (int)MathF.Ceiling(centre.X + span + 0.5f));

            var row = coverage.Slice((py - area.Top) * area.Width, area.Width);

            for (var px = first; px < last; px++)
            {
                var dx = px + 0.5f - centre.X;
                var distance2 = (dx * dx) + dy2;

                float value;

                if (distance2 <= square)
                {
                    value = strength;
                }
                else
                {
                    var distance = MathF.Sqrt(distance2);

                    // A linear ramp: full at radius - 0.5 and zero at radius + 0.5.
                    value = Math.Clamp(radius + 0.5f - distance, 0f, 1f);

                    if (!hard && distance > feather)
                    {
                        // Only a soft brush reaches this, so Hardness is below 0.999 and radius -
                        // feather is above zero.
                        var t = Math.Clamp((distance - feather) / (radius - feather), 0f, 1f);

                        // Smoothstep fade from the feather radius out to the edge.
                        value *= 1f - (t * t * (3f - (2f * t)));
                    }

                    value *= strength;
                }

                ref var cell = ref row[px - area.Left];

                // Taking the maximum rather than adding stops overlapping dabs within a stroke
                // from building up darker spots.
                if (value > cell)
                {
                    cell = value;
                }
            }
        }
    }
}
