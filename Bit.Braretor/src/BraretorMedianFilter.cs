/*
 * Replaces each pixel of the region with the per-channel median of a square window clipped to that
 * region, reading from a clone of the source and writing into a separate target.
 * BraretorParallelRows.For hands out bands of rows, and each band slides four 256-bin histograms
 * along a row by adding and removing whole columns.
 */
namespace Bit.Braretor;

/// <summary>Replaces each channel by its median over a square window, removing speckle noise.</summary>
public sealed class BraretorMedianFilter : BraretorRegionOperation
{
    public BraretorMedianFilter(int radius = 1, Rectangle? region = null) : base(region)
    {
        if (radius < 0 || radius > 64) throw new ArgumentOutOfRangeException(nameof(radius), "The radius must be between 0 and 64 pixels.");
        Radius = radius;
    }

    public int Radius { get; }

    public override string Name => "Median";

    public override bool IsIdentity => Radius == 0;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);
        // An empty region or a radius of 0 returns the mutable copy unchanged.
        if (region.IsEmptyArea() || IsIdentity) return GetMutableCopy(source, context);
        // Windows read the unchanged source, so the result goes to a separate buffer.
        using var copy = source.Clone(context.Allocator);
        var target = GetMutableCopy(source, context);
        var radius = Radius;
        // Histograms are allocated per band call, so no two bands share them.
        BraretorParallelRows.For(context, region.Top, region.Bottom, region.Width * (2L * radius + 1) * 4, (top, bottom, band) =>
        {
            // One 256-bin histogram per channel, slid along the row.
            var histograms = new int[4, 256];
            for (var y = top; y < bottom; y++)
            {
                band.ThrowIfCancellationRequested();
                // The window is clipped to the region, not just the image, so pixels outside the
                // region never enter a median, and count holds the clipped sample total.
                var y0 = Math.Max(region.Top, y - radius);
                var y1 = Math.Min(region.Bottom - 1, y + radius);
                Array.Clear(histograms);
                var count = 0;
                void Column(int x, int delta)
                {
                    for (var yy = y0; yy <= y1; yy++)
                    {
                        var p = copy.GetRow(yy)[x];
                        histograms[0, p.R] += delta;
                        histograms[1, p.G] += delta;
                        histograms[2, p.B] += delta;
                        histograms[3, p.A] += delta;
                    }

                    count += delta * (y1 - y0 + 1);
                }

                // Columns Left to Left + radius - 1 are preloaded; then at each x column x +
                // radius enters and x - radius - 1 leaves. With radius 1 and Left 0 the window
                // spans columns 0–1 at x = 0, 0–2 at x = 1 and 1–3 at x = 2.
                for (var x = region.Left; x < Math.Min(region.Right, region.Left + radius); x++) Column(x, 1);
                var row = target.GetRow(y);
                for (var x = region.Left; x < region.Right; x++)
                {
                    if (x + radius < region.Right) Column(x + radius, 1);
                    if (x - radius - 1 >= region.Left) Column(x - radius - 1, -1);
                    row[x] = new BraretorRgba32(Median(histograms, 0, count), Median(histograms, 1, count), Median(histograms, 2, count), Median(histograms, 3, count));
                }
            }
        });
        return target;
    }

    private static byte Median(int[,] histograms, int channel, int count)
    {
        // Returns the first value whose running count passes half the total: with 9 samples the
        // fifth smallest, with 6 in a clipped corner the fourth, the upper of the two middle
        // values.
        var half = count / 2;
        var seen = 0;
        for (var value = 0; value < 256; value++)
        {
            seen += histograms[channel, value];
            if (seen > half) return (byte)value;
        }

        return 255;
    }

    /// <summary>
    /// Radius 3 at scale 0.25 rounds to 1; radius 1 at 0.1 rounds to 0 but is clamped back to 1, so
    /// a filter that did something never becomes an identity.
    /// </summary>
    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1 ? this : new BraretorMedianFilter(Math.Clamp((int)Math.Round(Radius * scale), Radius > 0 ? 1 : 0, 64), ScaleRegion(Region, scale));
}
