/*
 * Turns each pixel inside the region black or white by comparing its luma with a threshold taken
 * from a square window around it, and keeps its alpha. Apply first writes an 8-bit luma plane for
 * the whole image into one pooled buffer. It then runs ThresholdRows over the region's rows in
 * parallel bands. Each band keeps running per-column sums and squared sums over its window rows,
 * and prefix sums over those columns give each pixel's window mean and variance in constant time.
 */
namespace Bit.Braretor;

/// <summary>
/// Binarises a document using the mean of a sliding window and, optionally,
/// Sauvola's standard-deviation bias. Inside the region each pixel becomes black
/// or white; its alpha is kept.
/// </summary>
public sealed class BraretorAdaptiveThresholdFilter : BraretorRegionOperation
{
    /// <summary>
    /// Rejects a radius outside 1 to 500, a bias outside 0 to 1, NaN or infinite values, and
    /// undefined methods, so Apply can rely on these ranges.
    /// </summary>
    public BraretorAdaptiveThresholdFilter(float radius = 16f, float bias = .2f,
        BraretorAdaptiveThresholdMethod method = BraretorAdaptiveThresholdMethod.Sauvola,
        Rectangle? region = null) : base(region)
    {
        if (!float.IsFinite(radius) || radius < 1 || radius > 500f)
            throw new ArgumentOutOfRangeException(nameof(radius),
                radius, "The radius must be between 1 and 500 pixels.");
        if (!float.IsFinite(bias) || bias is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(bias),
                bias, "The bias must be between 0 and 1.");
        if (!Enum.IsDefined(typeof(BraretorAdaptiveThresholdMethod), method))
            throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown method.");
        Radius = radius;
        Bias = bias;
        Method = method;
    }

    public float Radius { get; }
    public float Bias { get; }
    public BraretorAdaptiveThresholdMethod Method { get; }
    public override string Name => "Adaptive threshold";

    /// <summary>
    /// The scaled radius is clamped back into the constructor's range: radius 16 at scale 0.05
    /// gives 0.8, which is raised to 1.
    /// </summary>
    public override IBraretorImageOperation ForScale(double scale) => scale == 1 ? this : new BraretorAdaptiveThresholdFilter(
        Math.Clamp((float)(Radius * scale), 1f, 500f), Bias, Method,
        ScaleRegion(Region, scale));

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);
        if (region.Width <= 0 || region.Height <= 0) return GetMutableCopy(source, context);
        var width = source.Width;
        var height = source.Height;
        var radius = (int)MathF.Round(Radius);
        // The luma plane covers the whole image, not just the region, because windows around
        // region pixels reach up to the radius beyond it and are clamped only at the image edges.
        var luma = System.Buffers.ArrayPool<byte>.Shared.Rent(width * height);
        BraretorImageBuffer? output = null;
        try
        {
            output = GetMutableCopy(source, context);
            BraretorParallelRows.For(context, 0, height, width, (start, end, band) =>
            {
                for (var y = start; y < end; y++)
                {
                    if ((y & 31) == 0) band.ThrowIfCancellationRequested();
                    var row = source.GetRow(y);
                    var target = luma.AsSpan(y * width, width);
                    for (var x = 0; x < row.Length; x++)
                    {
                        var color = row[x];
                        // The weights sum to 256, and 128 rounds the shift: white 255 gives
                        // (255*256+128)>>8 = 255, so the result stays in byte range.
                        target[x] = (byte)((color.R * 54 + color.G * 183 +
                            color.B * 19 + 128) >> 8);
                    }
                }
            });
            var target = output;
            // This pass starts only after the luma pass returns, because any band's window can
            // read luma rows written by another band.
            BraretorParallelRows.For(context, region.Top, region.Bottom,
                region.Width * 4L, (start, end, band) =>
            {
                ThresholdRows(luma, target, width, height, region, radius, start, end, band);
            });
            context.ReportProgress(1);
            return output;
        }
        catch
        {
            if (output is not null && !ReferenceEquals(output, source)) output.Dispose();
            throw;
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(luma); }
    }

    /// <summary>
    /// Each band rents its own column arrays, so bands share only the read-only luma plane and
    /// write disjoint output rows.
    /// </summary>
    private void ThresholdRows(byte[] luma, BraretorImageBuffer output, int width,
        int height, Rectangle region, int radius, int start, int end,
        BraretorOperationContext band)
    {
        var columns = System.Buffers.ArrayPool<int>.Shared.Rent(width);
        var squares = System.Buffers.ArrayPool<long>.Shared.Rent(width);
        var columnPrefix = System.Buffers.ArrayPool<long>.Shared.Rent(width + 1);
        var squarePrefix = System.Buffers.ArrayPool<long>.Shared.Rent(width + 1);
        try
        {
            Array.Clear(columns, 0, width);
            Array.Clear(squares, 0, width);
            // Seeds the window for the band's first row, clamped to the image: with radius 16 and
            // start 0 it sums rows 0 to 16.
            var nextTop = Math.Max(0, start - radius);
            var nextBottom = Math.Min(height - 1, start + radius);
            for (var y = nextTop; y <= nextBottom; y++) AddRow(luma.AsSpan(y * width, width), columns, squares, 1);
            var sauvola = Method == BraretorAdaptiveThresholdMethod.Sauvola;
            var biasValue = Bias;
            var fixedThreshold = biasValue * 255f;
            var scanned = (double)(end - start);
            for (var y = start; y < end; y++)
            {
                if ((y & 15) == 0) band.ThrowIfCancellationRequested();
                // Top and bottom only grow with y, so the two loops below keep the window exact by
                // removing rows that left at the top and adding rows that entered at the bottom.
                var top = Math.Max(0, y - radius);
                var bottom = Math.Min(height - 1, y + radius);
                while (nextTop < top) AddRow(luma.AsSpan(nextTop++ * width, width), columns, squares, -1);
                while (nextBottom < bottom) AddRow(luma.AsSpan(++nextBottom * width, width), columns, squares, 1);
                var rows = bottom - top + 1;
                // Entry x+1 holds the total of columns 0 to x, so any horizontal span's window sum
                // is one subtraction.
                columnPrefix[0] = 0L;
                squarePrefix[0] = 0L;
                for (var x = 0; x < width; x++)
                {
                    columnPrefix[x + 1] = columnPrefix[x] + columns[x];
                    squarePrefix[x + 1] = squarePrefix[x] + squares[x];
                }

                var sourceRow = luma.AsSpan(y * width, width);
                var outputRow = output.GetRow(y);
                for (var x = region.Left; x < region.Right; x++)
                {
                    var left = Math.Max(0, x - radius);
                    var right = Math.Min(width - 1, x + radius);
                    // Windows are clamped at the edges: with radius 16 an interior pixel averages
                    // 33 × 33 = 1089 values, a corner pixel 17 × 17 = 289.
                    var area = (double)(right - left + 1) * rows;
                    var mean = (columnPrefix[right + 1] - columnPrefix[left]) / area;
                    // In mean mode the bias is a fixed offset on the 0 to 255 scale: mean 200 with
                    // bias 0.2 gives 200 − 51 = 149.
                    double threshold;
                    if (sauvola)
                    {
                        // Variance is the mean of squares minus the squared mean, and rounding can
                        // push it below zero, hence the guard. With bias 0.2 and mean 200,
                        // deviation 0 gives 200 × 0.8 = 160, and deviation 128 leaves the
                        // threshold at the mean.
                        var variance = (squarePrefix[right + 1] - squarePrefix[left]) / area - mean * mean;
                        var standardDeviation = variance > 0 ? Math.Sqrt(variance) : 0;
                        threshold = mean * (1 + biasValue * (standardDeviation / 128.0 - 1));
                    }
                    else threshold = mean - fixedThreshold;
                    // The alpha comes from the output row, which already holds a copy of the
                    // source.
                    var black = sourceRow[x] <= threshold ? (byte)0 : (byte)255;
                    outputRow[x] = new BraretorRgba32(black, black, black, outputRow[x].A);
                }
                // Progress is the fraction of this band's rows that are done.
                band.ReportProgress((y - start + 1) / scanned);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<int>.Shared.Return(columns);
            System.Buffers.ArrayPool<long>.Shared.Return(squares);
            System.Buffers.ArrayPool<long>.Shared.Return(columnPrefix);
            System.Buffers.ArrayPool<long>.Shared.Return(squarePrefix);
        }
    }

    /// <summary>
    /// Sign −1 removes a row. The int product is at most 255² = 65025, and a column total over at
    /// most 1001 window rows fits in an int.
    /// </summary>
    private static void AddRow(ReadOnlySpan<byte> row, int[] columns,
        long[] squares, int sign)
    {
        for (var x = 0; x < row.Length; x++)
        {
            var value = row[x];
            columns[x] += sign * value;
            squares[x] += sign * value * value;
        }
    }
}
