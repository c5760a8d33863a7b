using System;

namespace Bit.Braretor;

/// <summary>
/// Fully automatic levels adjustment.
/// The image's mean luminance is measured, and a gamma curve maps it
/// onto the requested target mean, so photos that are too dark are lifted
/// and photos that are too bright are pulled down.
/// </summary>
public sealed class BraretorAutoContrastOperation : BraretorImageOperation
{
    public BraretorAutoContrastOperation(float targetMean = 0.5f, float strength = 0.7f)
    {
        // Clamping keeps Log(TargetMean) finite and nonzero, so the gamma ratio below always has a
        // usable numerator.
        TargetMean = Math.Clamp(targetMean, 0.1f, 0.9f);
        Strength = Math.Clamp(strength, 0f, 1f);
    }

    public float TargetMean { get; }

    public float Strength { get; }

    public override string Name => "Auto contrast";

    public override bool IsIdentity => Strength <= 0f;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        if (IsIdentity)
        {
            return context.CanMutateSource ? source : source.Clone(context.Allocator);
        }

        var stats = BraretorImageStatistics.Measure(source);
        context.ThrowIfCancellationRequested();

        var mean = (float)(stats.Luminance.Mean / 255.0);
        // Besides the reason below, these cutoffs keep Log(mean) away from zero and negative
        // infinity.
        if (mean is <= 0.001f or >= 0.999f)
        {
            // Pure black or pure white has no exposure to correct.
            return context.CanMutateSource ? source : source.Clone(context.Allocator);
        }

        // mean^gamma = target: gamma < 1 brightens. Strength blends the
        // corrected gamma toward 1, so a strength below 1 never fully
        // reaches the target.
        var gamma = MathF.Log(TargetMean) / MathF.Log(mean);
        // Example: a mean of 0.25 with a target of 0.5 gives gamma 0.5, and strength 0.7 turns
        // that into 0.65.
        gamma = 1f + (gamma - 1f) * Strength;
        // Near the cutoffs the raw ratio can run into the thousands, so the clamp bounds the
        // curve.
        gamma = Math.Clamp(gamma, 0.25f, 4f);

        var curve = BraretorCurveOperation.BuildTable(value => MathF.Pow(value, gamma));
        return new BraretorCurveOperation(curve, curve, curve, name: Name).Apply(source, context);
    }
}
