/*
 * Sharpens a region by unsharp masking. The constructor validates and normalises the settings, and
 * Apply works on a mutable copy of the source. BraretorBoxBlur.Gaussian supplies blurred rows of
 * the region, and the row callback pushes each colour channel away from its blurred value by
 * Amount times the difference, leaving alpha alone. ForScale rebuilds the filter for a resized
 * image.
 */
namespace Bit.Braretor;

/// <summary>Unsharp mask: adds the difference from a Gaussian blur where it exceeds the threshold.</summary>
public sealed class BraretorSharpenFilter : BraretorRegionOperation
{
    public BraretorSharpenFilter(float amount = 0.5f, float radius = 1, float threshold = 0, Rectangle? region = null) : base(region)
    {
        if (!float.IsFinite(amount) || amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        if (!float.IsFinite(radius) || radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius), "The radius must be a positive number of pixels.");
        Amount = amount;
        Radius = radius;
        // Amount and radius throw on bad input, but a NaN threshold becomes 0 and any other value
        // is clamped to 0..1.
        Threshold = Math.Clamp(float.IsNaN(threshold) ? 0 : threshold, 0, 1);
    }

    public float Amount { get; }

    public float Radius { get; }

    /// <summary>The smallest difference (0..1) that is sharpened, sparing flat areas and noise.</summary>
    public float Threshold { get; }

    public override string Name => "Sharpen";

    public override bool IsIdentity => Amount == 0;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);
        var target = GetMutableCopy(source, context);
        if (region.IsEmptyArea() || IsIdentity) return target;
        // The threshold is scaled to the 0..255 channel range, so 0.1 spares differences below
        // 25.5.
        var threshold = Threshold * 255F;
        var amount = Amount;
        BraretorBoxBlur.Gaussian(target, region, Radius, context, (y, blurred) =>
        {
            var row = target.GetRow(region.Y + y).Slice(region.X, region.Width);
            for (var x = 0; x < row.Length; x++)
            {
                var p = row[x];
                var b = blurred[x];
                row[x] = new BraretorRgba32(Channel(p.R, b.R), Channel(p.G, b.G), Channel(p.B, b.B), p.A);
            }
        });
        return target;

        // Example: value 120, blurred 100 and amount 0.5 give 120 + 0.5 × 20 = 130. With a scaled
        // threshold of 25.5, that difference of 20 returns 120 unchanged.
        byte Channel(byte value, byte blurred)
        {
            var difference = value - blurred;
            return Math.Abs(difference) < threshold ? value : BraretorRgba32.ClampToByte(value + amount * difference);
        }
    }

    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1 ? this : new BraretorSharpenFilter(Amount, (float)Math.Max(0.5, Radius * scale), Threshold, ScaleRegion(Region, scale));
}
