/*
 * Stretches the tonal range using histograms measured from the source. Each table maps the clipped
 * low and high percentiles to 0 and 1, blended toward the identity by `Strength`. Per-channel mode
 * builds one table for each of red, green and blue; otherwise one luminance table serves all
 * three. The work is then handed to a curve operation.
 */
namespace Bit.Braretor;

/// <summary>
/// Stretches the tonal range so the darkest and lightest pixels (ignoring a clipped fraction at
/// each end) reach black and white, jointly or per channel.
/// </summary>
public sealed class BraretorAutoLevelsOperation : BraretorImageOperation
{
    public BraretorAutoLevelsOperation(double clipFraction = 0.005, bool perChannel = false, float strength = 1)
    {
        // NaN becomes 0, and the fraction is capped at 0.25, so the low percentile's fraction
        // never passes the high one's.
        ClipFraction = Math.Clamp(double.IsNaN(clipFraction) ? 0 : clipFraction, 0, 0.25);
        PerChannel = perChannel;
        Strength = Math.Clamp(float.IsNaN(strength) ? 0 : strength, 0, 1);
    }

    public double ClipFraction { get; }

    public bool PerChannel { get; }

    public float Strength { get; }

    public override string Name => "Auto levels";

    public override bool IsIdentity => Strength <= 0;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        // Even with nothing to do, the caller still gets a mutable copy.
        if (IsIdentity) return GetMutableCopy(source, context);
        var stats = BraretorImageStatistics.Measure(source);
        context.ThrowIfCancellationRequested();

        float[]? Table(BraretorHistogram histogram)
        {
            // With low 20 and high 220, a value of 0.5 (127.5) stretches to 0.5375. At strength
            // 0.5 that gives 0.51875.
            var low = histogram.GetPercentile(ClipFraction);
            var high = histogram.GetPercentile(1 - ClipFraction);
            // A flat histogram leaves no range to stretch, so that table is null.
            if (high <= low) return null;
            // Strength blends the stretched curve with the identity.
            return BraretorCurveOperation.BuildTable(v =>
            {
                var stretched = Math.Clamp((v * 255F - low) / (high - low), 0F, 1F);
                return v + (stretched - v) * Strength;
            });
        }

        BraretorCurveOperation curve;
        if (PerChannel)
        {
            curve = new BraretorCurveOperation(Table(stats.Red), Table(stats.Green), Table(stats.Blue), null, Name);
        }
        else
        {
            // One table built from luminance is applied to all three channels alike.
            var shared = Table(stats.Luminance);
            curve = new BraretorCurveOperation(shared, shared, shared, null, Name);
        }

        return curve.Apply(source, context);
    }
}
