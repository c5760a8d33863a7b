using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bit.Braretor;

/// <summary>An oval of coverage inside a rectangle.</summary>
/// <param name="Rectangle">The occupied rectangle; the ellipse inscribes it.</param>
public sealed record BraretorEllipseMask(RectangleF Rectangle) : BraretorMask
{
    /// <inheritdoc />
    public override string Kind => "Ellipse";

    /// <inheritdoc />
    private protected override bool DrawsWindows => true;

    /// <inheritdoc />
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var path = new BraretorPathBuilder().AddEllipse(BraretorMaskRasterizer.Transform(Rectangle, context.ToPixels)).Build();
        // A fill value of 1 gives full coverage inside the ellipse.
        BraretorMaskRasterizer.Fill(target, context.Window, path, BraretorFillRule.NonZero, 1);
    }

    /// <inheritdoc />
    public override RectangleF? GetCoverageBounds(Size size) =>
        BraretorMaskRasterizer.Transform(Rectangle, BraretorMaskRasterizer.ToPixels(Units, size));

    /// <inheritdoc />
    protected override BraretorMask ScaleGeometry(double scale) => this with { Rectangle = BraretorRectangleAnnotation.Scale(Rectangle, scale) };

    /// <inheritdoc />
    protected override BraretorMask TransformGeometry(Matrix3x2 matrix)
    {
        // A rotation or shear cannot be expressed as a transformed bounding rectangle, so the
        // ellipse becomes a transformed path instead.
        if (!BraretorAffineParts.PreservesAxes(matrix)) return Inherit(new BraretorPathMask(new BraretorPathBuilder().AddEllipse(Rectangle).Build().Transform(matrix)));
        return this with { Rectangle = BraretorAffineParts.MapRectangle(Rectangle, matrix) };
    }
}

/// <summary>A flood selection: everything connected to a set of seed points that falls within a tolerance of the seeds' colours.</summary>
public sealed record BraretorFloodMask : BraretorMask
{
    readonly Vector2[] _seeds = Array.Empty<Vector2>();

    /// <summary>Creates a flood from its seeds.</summary>
    /// <param name="seeds">The flood's origins, in image pixels.</param>
    public BraretorFloodMask(IReadOnlyList<Vector2> seeds)
    {
        Seeds = seeds;
    }

    /// <summary>The flood's origins, in image pixels.</summary>
    public IReadOnlyList<Vector2> Seeds
    {
        get => _seeds;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            if (value.Count == 0) throw new ArgumentException("A flood needs at least one seed.", nameof(value));
            if (value.Any(static p => !float.IsFinite(p.X) || !float.IsFinite(p.Y))) throw new ArgumentException("Seeds must be finite points.", nameof(value));
            // The seeds are copied, so later changes to the caller's list do not alter the mask.
            _seeds = value.ToArray();
        }
    }

    readonly float tolerance = 0.12f;

    /// <summary>How far a pixel colour may stray from the seed's. 0 is one shade; the top end is most of the range.</summary>
    public float Tolerance
    {
        get => tolerance;
        // NaN is mapped to 0 first because Math.Clamp would pass NaN straight through.
        init => tolerance = Math.Clamp(float.IsNaN(value) ? 0 : value, 0, 1);
    }

    readonly float softness = 0.04f;

    /// <summary>A feathered band past the tolerance, where coverage falls off rather than stopping.</summary>
    public float Softness
    {
        get => softness;
        init => softness = Math.Clamp(float.IsNaN(value) ? 0 : value, 0, 1);
    }

    readonly bool contiguous = true;

    /// <summary>Whether the flood is confined to the connected region. Off selects every matching pixel regardless of position, so a logo's every red.</summary>
    public bool Contiguous
    {
        get => contiguous;
        init => contiguous = value;
    }

    /// <inheritdoc />
    public override string Kind => "Flood";

    /// <inheritdoc />
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var source = context.RequireSource("flood");
        var width = source.Width;
        var height = source.Height;
        // Colours are compared premultiplied, so fully transparent pixels match each other
        // whatever RGB they carry.
        var seeds = new (int X, int Y, Vector4 Colour)[_seeds.Length];
        for (var i = 0; i < seeds.Length; i++)
        {
            var point = Vector2.Transform(_seeds[i], context.ToPixels);
            // Seeds that map outside the image are pulled to the nearest edge pixel, so indexing
            // stays in range.
            var x = Math.Clamp((int)MathF.Floor(point.X), 0, width - 1);
            var y = Math.Clamp((int)MathF.Floor(point.Y), 0, height - 1);
            seeds[i] = (x, y, Premultiplied(source[x, y]));
        }
        var tolerance = Tolerance;
        var softness = Softness;

        if (!Contiguous)
        {
            // A global test is independent per pixel, so it splits into bands.
            BraretorParallelRows.For(context.Operation, 0, height, width * 2L * seeds.Length, (first, last, band) =>
            {
                for (var y = first; y < last; y++)
                {
                    // Each band checks for cancellation every 32 rows, counted from its own first
                    // row.
                    if ((y - first & 31) == 0) band.ThrowIfCancellationRequested();
                    var row = source.GetRow(y);
                    var coverageRow = target.GetRow(y);
                    for (var x = 0; x < width; x++)
                    {
                        var colour = Premultiplied(row[x]);
                        var best = 0;
                        foreach (var seed in seeds) best = Math.Max(best, Coverage(Distance(colour, seed.Colour), tolerance, softness));
                        coverageRow[x] = (byte)best;
                    }
                }
            });
            return;
        }

        // The region fill is a serial scanline flood: it reads the target's coverage to know what it has already
        // visited, so it is not split into bands.
        foreach (var seed in seeds) Fill(source, target, seed.X, seed.Y, seed.Colour, tolerance, context.Operation);
        // This runs after every seed's fill, so the rim follows the union of all the floods.
        if (softness > 0) SoftenEdge(source, target, seeds, tolerance, softness, context.Operation);
    }

    static void Fill(BraretorImageBuffer source, BraretorMaskBuffer target, int x, int y, Vector4 colour, float tolerance, BraretorOperationContext context)
    {
        bool Matches(int px, int py) => Distance(Premultiplied(source[px, py]), colour) <= tolerance;

        var coverage = target.GetRow(y);
        if (coverage[x] == 255) return; // the seed is already inside an earlier seed's flood
        if (!Matches(x, y)) return;
        var width = source.Width;
        var height = source.Height;
        var stack = new Stack<(int X, int Y)>();
        stack.Push((x, y));
        var visited = 0;
        while (stack.TryPop(out var point))
        {
            // Cancellation is checked once every 1024 pops, which keeps the check cheap in the
            // inner loop.
            if (((++visited) & 1023) == 0) context.ThrowIfCancellationRequested();
            var row = target.GetRow(point.Y);
            // A value of 255 in the target doubles as the visited mark, so the flood needs no
            // separate visited set.
            if (row[point.X] == 255) continue; // two branches converged on one pixel
            // Widen to this row's matching extent, then seed the rows above and below at the runs found there.
            var left = point.X;
            while (left > 0 && row[left - 1] != 255 && Matches(left - 1, point.Y)) left--;
            var right = point.X;
            while (right < width - 1 && row[right + 1] != 255 && Matches(right + 1, point.Y)) right++;
            // The run is marked before its neighbours are scanned, so they never push pixels back
            // into it.
            row.Slice(left, right - left + 1).Fill(255);
            Span<int> neighbours = [point.Y - 1, point.Y + 1];

            foreach (var neighbour in neighbours)
            {
                // The unsigned cast rejects -1 and height with a single comparison.
                if ((uint)neighbour >= (uint)height) continue;
                var neighbourRow = target.GetRow(neighbour);
                var inRun = false; // seed once per run, not once per pixel
                for (var nx = left; nx <= right; nx++)
                {
                    var match = neighbourRow[nx] != 255 && Matches(nx, neighbour);
                    // Only the first pixel of each matching run is pushed. The run is widened when
                    // it is popped, which keeps the stack small.
                    if (match && !inRun) stack.Push((nx, neighbour));
                    inRun = match;
                }
            }
        }
    }

    static void SoftenEdge(BraretorImageBuffer source, BraretorMaskBuffer target, (int X, int Y, Vector4 Colour)[] seeds, float tolerance, float softness, BraretorOperationContext context)
    {
        // Feather the hard fill's rim: uncovered pixels next to it get partial coverage from their distance to the
        // seeds. Only pixels outside the fill change, so the selection itself is never eaten.
        var width = source.Width;
        var height = source.Height;
        for (var y = 0; y < height; y++)
        {
            if ((y & 31) == 0) context.ThrowIfCancellationRequested();
            var coverageRow = target.GetRow(y);
            var above = y > 0 ? target.GetRow(y - 1) : default;
            var below = y < height - 1 ? target.GetRow(y + 1) : default;
            var sourceRow = source.GetRow(y);

            for (var x = 0; x < width; x++)
            {
                // Only untouched pixels are feathered. Rim pixels written earlier in the row hold
                // at most 254, so they never count as fill neighbours.
                if (coverageRow[x] != 0) continue;
                var isRim = (x > 0 && coverageRow[x - 1] == 255) || (x < width - 1 && coverageRow[x + 1] == 255) ||
                    (!above.IsEmpty && above[x] == 255) || (!below.IsEmpty && below[x] == 255);
                if (!isRim) continue;
                var colour = Premultiplied(sourceRow[x]);
                var best = 0;
                foreach (var seed in seeds) best = Math.Max(best, Coverage(Distance(colour, seed.Colour), tolerance, softness));
                // Rim pixels stay below 255, so Fill and the rim test never mistake them for
                // filled pixels, and feathering never spreads a second ring outward.
                coverageRow[x] = (byte)Math.Min(best, 254);
            }
        }
    }

    static int Coverage(float distance, float tolerance, float softness)
    {
        if (distance <= tolerance) return 255;
        if (softness <= 0) return 0;
        // With tolerance 0.12 and softness 0.04, a distance of 0.14 lies halfway into the band: 1
        // - 0.02/0.04 = 0.5, which rounds to 128.
        return (int)MathF.Round(Math.Max(0, 1 - (distance - tolerance) / softness) * 255);
    }

    static Vector4 Premultiplied(BraretorRgba32 p)
    {
        var a = p.A / 255f;
        return new Vector4(p.R / 255f * a, p.G / 255f * a, p.B / 255f * a, a);
    }

    static float Distance(Vector4 a, Vector4 b)
    {
        // A red-weighted RGB distance scaled to 0..1, or the alpha difference where that is larger.
        var red = (a.X + b.X) * 0.5f;
        var d = a - b;
        // The channel weights always total 9 ((2+r) + 4 + (3-r)), so a full difference in every
        // channel gives sqrt(9)/3 = 1, keeping the result in 0..1 to match Tolerance.
        return MathF.Max(MathF.Sqrt((2 + red) * d.X * d.X + 4 * d.Y * d.Y + (3 - red) * d.Z * d.Z) / 3, MathF.Abs(d.W));
    }

    /// <inheritdoc />
    protected override BraretorMask ScaleGeometry(double scale) => this with { Seeds = Seeds.Select(p => p * (float)scale).ToArray() };

    /// <inheritdoc />
    protected override BraretorMask TransformGeometry(Matrix3x2 matrix) => this with
    {
        Seeds = Seeds.Select(p => Vector2.Transform(p, matrix)).ToArray()
    };
}

/// <summary>A gradient across the mask window, fully covered at the start and fading to nothing at the end.</summary>
/// <param name="Start">Where coverage begins, in unit space.</param>
/// <param name="End">Where it ends, in unit space.</param>
public sealed record BraretorLinearGradientMask(Vector2 Start, Vector2 End) : BraretorMask
{
    /// <inheritdoc />
    public override string Kind => "Linear gradient";

    /// <inheritdoc />
    private protected override bool DrawsWindows => true;

    /// <inheritdoc />
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var toPixels = context.ToPixels;
        var start = Vector2.Transform(Start, toPixels);
        var delta = Vector2.Transform(End, toPixels) - start;
        var lengthSquared = delta.LengthSquared();
        // The negated comparison also catches NaN, so a zero-length or non-finite gradient covers
        // the whole window instead of dividing by nothing.
        if (!(lengthSquared > 1e-6f))
        {
            target.Fill(255);
            return;
        }

        // Dividing by the squared length makes the dot product with step 0 at Start and 1 at End.
        // For Start (0,0) and End (10,0), step is (0.1,0), so the pixel centre at x 5.5 gives
        // 0.55, about 45% coverage.
        var step = delta / lengthSquared;
        var window = context.Window;

        // Each pixel's value depends only on its own position, so the rows split into bands without changing the result.
        BraretorParallelRows.For(context.Operation, window.Top, window.Bottom, window.Width, (first, last, band) =>
        {
            for (var y = first; y < last; y++)
            {
                if ((y - first & 63) == 0) band.ThrowIfCancellationRequested();
                var row = target.GetRow(y - window.Top);
                // This is the projection of the row's first pixel centre (x 0.5). Each column then
                // adds x * step.X, which spares a full dot product per pixel.
                var offset = (Vector2.Dot(new Vector2(0.5f, y + 0.5f) - start, step));
                for (var x = window.Left; x < window.Right; x++)
                {
                    var scalar = offset + x * step.X;
                    row[x - window.Left] = scalar <= 0 ? (byte)255 :
                        scalar >= 1 ? (byte)0 : BraretorRgba32.ClampToByte((1 - scalar) * 255);
                }
            }
        });
    }

    /// <inheritdoc />
    protected override BraretorMask ScaleGeometry(double scale) => this with { Start = Start * (float)scale, End = End * (float)scale };

    /// <inheritdoc />
    protected override BraretorMask TransformGeometry(Matrix3x2 matrix) =>
        this with { Start = Vector2.Transform(Start, matrix), End = Vector2.Transform(End, matrix) };
}

/// <summary>Coverage wherever the page falls inside a luminance band, feathered at its edge.</summary>
public sealed record BraretorLuminanceRangeMask : BraretorMask
{
    /// <summary>Creates a band, clamped to the unit range.</summary>
    /// <param name="Low">The band's bottom, from 0 to 1.</param>
    /// <param name="High">Its top.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="High"/> is below <paramref name="Low"/>.</exception>
    public BraretorLuminanceRangeMask(float Low, float High)
    {
        this.Low = Math.Clamp(Low, 0, 1);
        // High is checked against the raw Low before either value is clamped.
        if (High < Low) throw new ArgumentOutOfRangeException(nameof(High), "The range's top must not be below its bottom.");
        this.High = Math.Clamp(High, 0, 1);
        // This default can still be replaced by an initializer, which clamps it to 0..1.
        Softness = 0.1f;
    }

    /// <summary>Where full coverage begins.</summary>
    public float Low { get; }

    /// <summary>Where full coverage ends.</summary>
    public float High { get; }

    readonly float softness;

    /// <summary>How far outside the band the coverage fades to nothing.</summary>
    public float Softness
    {
        get => softness;
        init => softness = Math.Clamp(float.IsNaN(value) ? 0 : value, 0, 1);
    }

    /// <inheritdoc />
    public override string Kind => "Luminance range";

    /// <inheritdoc />
    private protected override bool DrawsWindows => true;

    /// <inheritdoc />
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var source = context.RequireSource("luminance range");

        // The grey ramp is computed once per render instead of per pixel.
        var table = new byte[256];
        for (var level = 0; level < 256; level++)
        {
            var luminance = level / 255f;
            // over is the distance outside [Low, High] and is 0 inside the band.
            var over = luminance < Low ? Low - luminance : luminance > High ? luminance - High : 0;
            // With Low 0.2 and Softness 0.1, level 38 (luminance about 0.149) is 0.051 outside the
            // band, which gives roughly half coverage.
            table[level] = over <= 0 ? (byte)255 :
                Softness <= 0 ? (byte)0 : BraretorRgba32.ClampToByte(Math.Max(0, 1 - over / Softness) * 255);
        }
        var window = context.Window;
        BraretorParallelRows.For(context.Operation, window.Top, window.Bottom, window.Width / 2, (first, last, band) =>
        {
            for (var y = first; y < last; y++)
            {
                if ((y - first & 63) == 0) band.ThrowIfCancellationRequested();
                // The source is read in image coordinates while the target row is window-relative,
                // so both the row and column offsets are applied here.
                var row = source.GetRow(y).Slice(window.Left, window.Width);
                var coverageRow = target.GetRow(y - window.Top);
                for (var x = 0; x < coverageRow.Length; x++) coverageRow[x] = table[BraretorMaskBuffer.Luma(row[x])];
            }
        });
    }
}
