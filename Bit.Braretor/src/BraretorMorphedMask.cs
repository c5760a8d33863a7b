using System;
using System.Buffers;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// A mask grown or shrunk by a distance in pixels, and optionally cut down to an outline.
/// </summary>
public sealed record BraretorMorphedMask : BraretorMask
{
    public BraretorMorphedMask(BraretorMask source, BraretorMaskMorphology morphology, float distance)
    {
        Source = source;
        Morphology = morphology;
        Distance = distance;
    }

    /// <summary>
    /// The mask that gets grown or shrunk.
    /// </summary>
    public BraretorMask Source
    {
        get;
        init => field = value ?? throw new ArgumentNullException(nameof(Source));
    }

    /// <summary>
    /// Whether the mask grows, shrinks or is cut down to an outline.
    /// </summary>
    public BraretorMaskMorphology Morphology { get; init; }

    /// <summary>
    /// The distance it shrinks or grows by, in pixels.
    /// </summary>
    public float Distance
    {
        get;
        init
        {
            // The upper limit of 250 keeps distances below the 255 ceiling of the byte distance
            // field, which Morph caps at 254.
            if (!float.IsFinite(value) || value < 0 || value > 250)
            {
                throw new ArgumentOutOfRangeException(nameof(Distance),
                    value, "The distance must be between 0 and 250 pixels.");
            }

            field = value;
        }
    }

    public override string Kind => "Morphed";

    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var operation = context.Operation;

        // The source is rendered at full size, not just for the window, because growing or
        // shrinking pulls in pixels from outside the window.
        using var original = Source.RenderWindow(context.Size,
            new Rectangle(Point.Empty, context.Size), context.Source, operation);

        var distance = Distance;

        //A distance this small changes nothing: the original coverage is the result, and a border that thin is
        //empty.
        if (distance < 0.01f)
        {
            if (Morphology != BraretorMaskMorphology.Border)
            {
                original.Values.CopyTo(target.Values);
            }

            return;
        }

        switch (Morphology)
        {
            case BraretorMaskMorphology.Expand:
                Grow(original, target, distance, operation);
                break;
            case BraretorMaskMorphology.Contract:
                Shrink(original, target, distance, operation);
                break;

            default:
                //Growing by half and shrinking by half keeps the boundary in place, 50% of it inside and 50%
                //outside of the mask.
                Grow(original, target, distance / 2, operation);

                // The border is the grown mask minus the shrunk mask; a second buffer is needed
                // because both start from the original.
                using (var shrunk = BraretorMaskBuffer.Create(original.Width, original.Height, 0, operation.Allocator, operation.Limits))
                {
                    Shrink(original, shrunk, distance / 2, operation);

                    for (var y = 0; y < target.Height; y++)
                    {
                        var row = target.GetRow(y);
                        var inner = shrunk.GetRow(y);

                        for (var x = 0; x < row.Length; x++)
                        {
                            // Keeps what is grown but not inside the shrunk core.
                            row[x] = (byte)Math.Min(row[x], 255 - inner[x]);
                        }
                    }
                }
                break;
        }
    }

    // --- Distance transforms ---
    //This follows Felzenszwalb and Huttenlocher's two-pass algorithm: first, per column, the distance to the nearest
    //seed pixel; then, per row, the lower envelope of the squared distances.

    //Growing seeds from the pixels inside the mask, shrinking from those outside it. Column distances past the cap
    //count as never reached.

    private static void Grow(BraretorMaskBuffer source, BraretorMaskBuffer target, float distance, BraretorOperationContext context) =>
        Morph(source, target, distance,
            inside: static v => v >= 128,
            combine: static (original, reached) => Math.Max(original, reached),
            context);

    private static void Shrink(BraretorMaskBuffer source, BraretorMaskBuffer target, float distance, BraretorOperationContext context) =>
        Morph(source, target, distance,
            inside: static v => v < 128,
            combine: static (original, reached) => (byte)Math.Min(original, 255 - reached),
            context);

    private static void Morph(
        BraretorMaskBuffer source,
        BraretorMaskBuffer target,
        float distance,
        Func<byte, bool> inside,
        Func<byte, byte, byte> combine,
        BraretorOperationContext context)
    {
        var width = source.Width;
        var height = source.Height;
        //The feather past the core never exceeds the distance by more than a pixel, and anything further away than
        //that is fully out of reach.
        var cap = Math.Min(254, (int)MathF.Ceiling(distance) + 2);

        using var vertical = BraretorMaskBuffer.Create(width, height, 0, context.Allocator, context.Limits);

        //Pass one, per column: the distance to the nearest seed pixel, first downwards, then upwards.
        for (var y = 0; y < height; y++)
        {
            if ((y & 63) == 0)
            {
                context.ThrowIfCancellationRequested();
            }

            var sourceRow = source.GetRow(y);
            var row = vertical.GetRow(y);
            var above = y > 0 ? vertical.GetRow(y - 1) : default;

            for (var x = 0; x < width; x++)
            {
                // 255 marks no seed found yet; adding stops at 255 so the byte cannot overflow.
                row[x] = inside(sourceRow[x]) ? (byte)0 : above.IsEmpty ? (byte)255 : (byte)Math.Min(255, above[x] + 1);
            }
        }

        // The upward pass starts from the second-to-last row, because the last row has nothing
        // below it.
        for (var y = height - 2; y >= 0; y--)
        {
            if ((y & 63) == 0)
            {
                context.ThrowIfCancellationRequested();
            }

            var row = vertical.GetRow(y);
            var below = vertical.GetRow(y + 1);

            for (var x = 0; x < width; x++)
            {
                row[x] = (byte)Math.Min(row[x], below[x] + 1);
            }
        }

        //Pass two, per row: the squared distance to the nearest seed, and through it how far the morphed mask
        //reaches.
        BraretorParallelRows.For(context, 0, height, width * 4L, (first, last, band) =>
        {
            var pool = ArrayPool<float>.Shared;
            var along = pool.Rent(width);
            var minimum = pool.Rent(width);
            var boundaries = pool.Rent(width + 1);
            var sites = ArrayPool<int>.Shared.Rent(width);

            try
            {
                for (var y = first; y < last; y++)
                {
                    if (((y - first) & 31) == 0)
                    {
                        band.ThrowIfCancellationRequested();
                    }

                    var distances = vertical.GetRow(y);

                    for (var x = 0; x < width; x++)
                    {
                        // Distances past the cap become infinite, so those pixels cannot become
                        // parabola centres in LowerEnvelope.
                        along[x] = distances[x] > cap ? float.PositiveInfinity : (float)distances[x] * distances[x];
                    }

                    LowerEnvelope(along, minimum, sites, boundaries, width);

                    var sourceRow = source.GetRow(y);
                    var row = target.GetRow(y);

                    for (var x = 0; x < width; x++)
                    {
                        //How much the morphed mask covers at this pixel: all of it within the distance, falling off
                        //over the pixel beyond it.
                        var reached = float.IsPositiveInfinity(minimum[x])
                            ? 0
                            : Math.Clamp(distance - (MathF.Sqrt(minimum[x]) - 1f), 0f, 1f);

                        row[x] = combine(sourceRow[x], (byte)MathF.Round(reached * 255f));
                    }
                }
            }
            finally
            {
                pool.Return(along);
                pool.Return(minimum);
                pool.Return(boundaries);
                ArrayPool<int>.Shared.Return(sites);
            }
        });
    }

    //The lower envelope of the parabolas with these heights: the squared distance from each pixel to the nearest
    //seed.
    private static void LowerEnvelope(float[] f, float[] d, int[] v, float[] z, int n)
    {
        var k = -1;

        for (var q = 0; q < n; q++)
        {
            if (float.IsPositiveInfinity(f[q]))
            {
                continue;
            }

            var s = float.NegativeInfinity;

            while (k >= 0)
            {
                var vk = v[k];
                // s is where the new parabola meets the one at the top of the stack; parabolas
                // this one covers completely are popped.
                s = ((f[q] + (float)q * q) - (f[vk] + (float)vk * vk)) / (2f * (q - vk));

                if (s > z[k])
                {
                    break;
                }

                k--;
            }

            k++;
            v[k] = q;
            z[k] = k == 0 ? float.NegativeInfinity : s;
        }

        // No seed in this row or within the cap: every pixel is out of reach.
        if (k < 0)
        {
            d.AsSpan(0, n).Fill(float.PositiveInfinity);
            return;
        }

        var i = 0;

        for (var q = 0; q < n; q++)
        {
            // z holds the boundaries in ascending order, so one forward walk is enough to find the
            // parabola for each q.
            while (i < k && z[i + 1] < q)
            {
                i++;
            }

            var vi = v[i];
            d[q] = ((float)(q - vi) * (q - vi)) + f[vi];
        }
    }

    /// <summary>
    /// The geometry itself is scaled through ForScale and Transform, which also scale the distance,
    /// so there is nothing more to scale here.
    /// </summary>
    protected override BraretorMask ScaleGeometry(double scale) => this;

    /// <summary>
    /// The scaled distance is capped at 250 so the init check does not throw when the scale is
    /// large.
    /// </summary>
    public override BraretorMask ForScale(double scale) =>
        scale == 1
            ? this
            : this with
            {
                Source = Source.ForScale(scale),
                Distance = (float)Math.Min(250d, Distance * scale),
                Feather = (float)(Feather * scale)
            };

    public override BraretorMask Transform(System.Numerics.Matrix3x2 matrix) =>
        matrix.IsIdentity
            ? this
            : this with
            {
                Source = Source.Transform(matrix),
                Distance = float.Min(250f, Distance * BraretorAffineParts.Of(matrix).Scale),
                Feather = Feather * BraretorAffineParts.Of(matrix).Scale
            };
}
