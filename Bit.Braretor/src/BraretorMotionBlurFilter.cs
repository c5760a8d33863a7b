using System.Buffers;
using System.Drawing;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

/// <summary>
/// Smears a picture along a line — the look of the shutter being open while
/// the camera moves.
/// </summary>
public sealed class BraretorMotionBlurFilter : BraretorRegionOperation
{
    private const float MaximumDistance = 1000;

    private static ArrayPool<Vector4> Pool => ArrayPool<Vector4>.Shared;

    /// <param name="distance">How far a mark travels, along the line, in pixels; between 0 and 1000.</param>
    /// <param name="angle">
    /// The direction of travel, in degrees, measured anticlockwise from the
    /// horizontal as it appears on screen, where the vertical axis grows
    /// downwards.
    /// </param>
    /// <param name="region">The pixels that are smeared; nothing for all of them.</param>
    public BraretorMotionBlurFilter(float distance, float angle = 0, Rectangle? region = null) : base(region)
    {
        if (!float.IsFinite(distance) || distance < 0 || distance > MaximumDistance)
            throw new ArgumentOutOfRangeException(
                nameof(distance), distance, $"The distance must be between 0 and {MaximumDistance} pixels.");
        if (!float.IsFinite(angle))
            throw new ArgumentOutOfRangeException(nameof(angle), "The angle must be a finite number of degrees.");
        Distance = distance;
        // The taps are symmetric, so a direction and its opposite smear alike; angles fold into
        // (-90, 90]. 270 becomes 90, and -100 becomes 80.
        var wrapped = angle % 180;
        if (wrapped <= -90)
            wrapped += 180;
        else if (wrapped > 90)
            wrapped -= 180;
        Angle = wrapped;
    }

    /// <summary>How far along the travel line an original pixel influences the picture.</summary>
    public float Distance { get; }

    /// <summary>The travel direction, in degrees, normalised to the range above −90 up to 90.</summary>
    public float Angle { get; }

    public override string Name => "Motion blur";

    /// <summary>
    /// A distance below one pixel leaves the picture unchanged.
    /// </summary>
    public override bool IsIdentity => Distance < 1;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);

        // Untouched pixels must stay exactly as they were, which a copy of
        // the source is.
        if (region.IsEmptyArea() || IsIdentity)
            return GetMutableCopy(source, context);

        var kernel = new Kernel(Distance, Angle);
        var target = context.Allocate(source.Width, source.Height);
        target.Metadata = source.Metadata;
        // On failure the new buffer is disposed here; on success it passes to the caller.
        try
        {
            // Pixels outside the region stay as they are, so start from a
            // full copy.
            source.CopyTo(target);

            // Work proceeds in vertical stripes, each narrow enough for the
            // source rows it caches to stay in the processor's cache.
            const int stripWidth = 256;
            // This rounds up, so a region 600 wide gives three stripes of 256, 256 and 88 columns.
            var stripes = (region.Width + stripWidth - 1) / stripWidth;
            BraretorParallelRows.For(
                context, 0, stripes, checked((long)stripWidth * region.Height * kernel.Taps),
                (start, end, band) =>
            {
                for (var strip = start; strip < end; strip++)
                {
                    var x0 = region.X + (strip * stripWidth);
                    BlurStripe(source, target, kernel, x0, Math.Min(region.Right, x0 + stripWidth), region.Top, region.Bottom, band);
                    band.ReportProgress((double)(strip + 1) / stripes);
                }
            });
            context.ReportProgress(1);
            return target;
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    public override IBraretorImageOperation ForScale(double scale)
        => scale == 1
            ? this
            : new BraretorMotionBlurFilter((float)Math.Min(MaximumDistance, Distance * scale), Angle, ScaleRegion(Region, scale));

    public override string ToString() => $"MotionBlur({Distance:0.##}px, {Angle:0.##}°)";

    /// <summary>
    /// Smears the columns <c>[x0, x1)</c> of the rows <c>[top, bottom)</c>.
    /// </summary>
    private static void BlurStripe(
        BraretorImageBuffer source,
        BraretorImageBuffer target,
        Kernel kernel,
        int x0,
        int x1,
        int top,
        int bottom,
        BraretorOperationContext context)
    {
        var width = source.Width;
        // The cached columns extend past the stripe by the taps' sideways reach, plus one more on
        // the right for the interpolation neighbour, clipped to the image.
        var c0 = Math.Max(0, x0 - kernel.ColumnReach);
        var c1 = Math.Min(width, x1 + kernel.ColumnReach + 1);
        var columns = c1 - c0;
        var stripeWidth = x1 - x0;

        // A rolling window of converted source rows, enough to hold every
        // row the taps of one output row can reach.
        var rowReach = kernel.RowReach;
        // The rows one output row reads are consecutive, and there are at most cacheRows of them.
        // Because slots are picked by y modulo cacheRows, no two of them share a slot, and a fetch
        // never evicts a row still in use for that output row.
        var cacheRows = 2 * rowReach + 1;
        var cache = Pool.Rent(cacheRows * columns);
        var rowBuffer = Pool.Rent(stripeWidth);
        // Which source row each cache slot holds; -1 for none yet.
        var held = ArrayPool<int>.Shared.Rent(cacheRows);
        // Rented arrays may hold old contents, so the slots in use are marked empty. -1 never
        // matches, because fetched rows are clamped to 0 or above.
        held.AsSpan(0, cacheRows).Fill(-1);
        try
        {
            var weights = kernel.Weights;
            var reach = kernel.Reach;
            var slope = kernel.Slope;

            for (var y = top; y < bottom; y++)
            {
                if (((y - top) & 15) == 0)
                    context.ThrowIfCancellationRequested();

                var out_ = rowBuffer.AsSpan(0, stripeWidth);
                // The pooled row buffer still holds the previous row's sums.
                out_.Clear();

                for (var i = -reach; i <= reach; i++)
                {
                    var weight = weights[i + reach];

                    // In this mode RowReach is Across, which is at least 1, so there are at least
                    // three slots. Fetching r0 + 1 therefore never overwrites the r0 span still
                    // being read.
                    if (kernel.Horizontal)
                    {
                        // The tap lies i columns along and i·slope rows
                        // across, between two source rows that are blended
                        // by the fractional part.
                        var offset = y + (i * slope);
                        var r0 = (int)MathF.Floor(offset);
                        var frac = offset - r0;
                        var here = Fetch(r0, source, c0, columns, cacheRows, held, cache);
                        var there = Fetch(r0 + 1, source, c0, columns, cacheRows, held, cache);
                        var wHere = new Vector4(weight * (1 - frac));
                        var wThere = new Vector4(weight * frac);
                        for (var j = 0; j < stripeWidth; j++)
                        {
                            // Columns past the image edge repeat the edge pixel.
                            var column = Math.Clamp(x0 + j + i, 0, width - 1) - c0;
                            out_[j] += (here[column] * wHere) + (there[column] * wThere);
                        }
                    }
                    else
                    {
                        var offset = i * slope;
                        var shift = (int)MathF.Floor(offset);
                        var frac = offset - shift;
                        var span = Fetch(y + i, source, c0, columns, cacheRows, held, cache);
                        var wStay = new Vector4(weight * (1 - frac));
                        var wBend = new Vector4(weight * frac);
                        for (var j = 0; j < stripeWidth; j++)
                        {
                            // The source is clamped before both looks, so a
                            // tap that strays past an edge repeats the
                            // nearest pixel instead of showing through.
                            var a = Math.Clamp(x0 + j + shift, 0, width - 1) - c0;
                            var b = Math.Clamp(x0 + j + shift + 1, 0, width - 1) - c0;
                            out_[j] += (span[a] * wStay) + (span[b] * wBend);
                        }
                    }
                }

                var destination = target.GetRow(y).Slice(x0, stripeWidth);
                // The sums are made in premultiplied form, so transparent pixels add no colour to
                // the smear.
                BraretorPixelRows.StoreUnpremultiplied(out_, destination);
            }
        }
        finally
        {
            Pool.Return(cache);
            Pool.Return(rowBuffer);
            ArrayPool<int>.Shared.Return(held);
        }
    }

    /// <summary>
    /// The source row <paramref name="y"/>, clamped to the image, out of a
    /// rolling cache; converted to premultiplied form the first time it is
    /// asked for.
    /// </summary>
    private static Span<Vector4> Fetch(
        int y,
        BraretorImageBuffer source,
        int c0,
        int columns,
        int cacheRows,
        int[] held,
        Vector4[] cache)
    {
        // Rows past the top or bottom repeat the edge row.
        y = Math.Clamp(y, 0, source.Height - 1);
        var slot = y % cacheRows;
        var span = cache.AsSpan(slot * columns, columns);
        if (held[slot] != y)
        {
            BraretorPixelRows.LoadPremultiplied(
                source.GetRow(y).Slice(c0, columns),
                span);
            held[slot] = y;
        }
        return span;
    }

    /// <summary>
    /// The taps along the line. All carry the same weight except the two
    /// outermost, which carry the fractional part of the reach; the weights
    /// are normalised to sum to one.
    /// </summary>
    private sealed class Kernel
    {
        public Kernel(float distance, float angle)
        {
            var radians = angle * MathF.PI / 180;
            var cos = MathF.Cos(radians);
            var sin = -MathF.Sin(radians); // Y grows downwards on screen.
            // The taps step along the axis the line runs closer to, so the absolute Slope never
            // exceeds 1; at exactly 45° they step along rows.
            Horizontal = MathF.Abs(cos) >= MathF.Abs(sin);
            Slope = Horizontal ? sin / cos : cos / sin;

            // Half the distance, projected onto the axis the taps step
            // along, less the half pixel the centre tap covers, gives the
            // reach on either side.
            var half = (distance / 2) * (Horizontal ? MathF.Abs(cos) : MathF.Abs(sin));
            var exactReach = half - 0.5f;
            // For distances up to 1, exactReach is zero or below, leaving a single tap of weight
            // 1.
            var whole = Math.Max(0, (int)MathF.Floor(exactReach));
            var fraction = exactReach > 0 ? exactReach - MathF.Floor(exactReach) : 0;
            // A fraction this small would only add a tap with almost no weight.
            Reach = fraction > 0.0001f ? whole + 1 : whole;
            Weights = new float[(2 * Reach) + 1];
            for (var i = -Reach; i <= Reach; i++)
            {
                var magnitude = Math.Abs(i);
                Weights[i + Reach] = magnitude <= whole ? 1 : fraction;
            }
            var total = Weights.Sum();
            for (var i = 0; i < Weights.Length; i++)
                Weights[i] /= total;

            // How far the outermost tap strays across the axis it steps
            // along, with a pixel to spare for interpolation.
            Across = (int)MathF.Ceiling(Reach * MathF.Abs(Slope)) + 1;
        }

        /// <summary>Whether the taps step along a row; otherwise along a column.</summary>
        public bool Horizontal { get; }

        /// <summary>Run along the shallow axis for every step along the steep one.</summary>
        public float Slope { get; }

        /// <summary>How many taps lie on either side of the centre one.</summary>
        public int Reach { get; }

        /// <summary>One weight per tap, ordered from the most negative offset to the most positive.</summary>
        public float[] Weights { get; }

        /// <summary>How far a tap strays across the line, in pixels.</summary>
        public int Across { get; }

        public int Taps => Weights.Length;

        /// <summary>Rows either side of an output row that its taps may read.</summary>
        public int RowReach => Horizontal ? Across : Reach;

        /// <summary>Columns either side of a stripe that its taps may read.</summary>
        public int ColumnReach => Horizontal ? Reach : Across;
    }
}
