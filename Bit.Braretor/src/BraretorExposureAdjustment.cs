/*
 * Two global tone adjustments. Exposure passes a uniform RGB scale to the color-matrix base class,
 * and gamma passes identical per-channel curve tables to the curve base class.
 */
namespace Bit.Braretor;

/// <summary>An exposure adjustment measured in EV stops (gain = 2^EV).</summary>
public sealed class BraretorExposureAdjustment : BraretorColorMatrixOperation
{
    public BraretorExposureAdjustment(float ev)
        : base(BraretorColorMatrix.Scale(MathF.Pow(2f, ev), MathF.Pow(2f, ev), MathF.Pow(2f, ev), 1f), "Exposure")
    {
        Ev = ev;
    }

    public float Ev { get; }
}

/// <summary>A gamma adjustment (gamma greater than one brightens midtones).</summary>
public sealed class BraretorGammaAdjustment : BraretorCurveOperation
{
    public BraretorGammaAdjustment(float gamma)
        : base(Table(gamma), Table(gamma), Table(gamma), null, "Gamma")
    {
        Gamma = gamma;
    }

    public float Gamma { get; }

    private static float[] Table(float gamma)
    {
        if (gamma <= 0f || float.IsNaN(gamma))
        {
            throw new ArgumentOutOfRangeException(nameof(gamma), "Gamma must be positive.");
        }

        // The exponent is 1/gamma, so a gamma of 2 maps 0.25 to 0.5.
        float inverse = 1f / gamma;
        return BuildTable(v => MathF.Pow(v, inverse));
    }
}
