/*
 * Builds a levels adjustment as per-channel lookup curves for BraretorCurveOperation. Each
 * selected colour channel gets the same table, built from the black points, white points and
 * gamma; unselected channels and the fourth slot get null.
 */
namespace Bit.Braretor;

/// <summary>
/// Levels: input black and white points, a midtone gamma and output black and white points, on
/// the chosen colour channels.
/// </summary>
public sealed class BraretorLevelsAdjustment : BraretorCurveOperation
{
    public BraretorLevelsAdjustment(
        float inputBlack = 0,
        float inputWhite = 1,
        float gamma = 1,
        float outputBlack = 0,
        float outputWhite = 1,
        BraretorColorChannels channels = BraretorColorChannels.Rgb)
        : base(
            (channels & BraretorColorChannels.Red) != 0 ? Table(inputBlack, inputWhite, gamma, outputBlack, outputWhite) : null,
            (channels & BraretorColorChannels.Green) != 0 ? Table(inputBlack, inputWhite, gamma, outputBlack, outputWhite) : null,
            (channels & BraretorColorChannels.Blue) != 0 ? Table(inputBlack, inputWhite, gamma, outputBlack, outputWhite) : null,
            null,
            "Levels")
    {
        InputBlack = inputBlack;
        InputWhite = inputWhite;
        Gamma = gamma;
        OutputBlack = outputBlack;
        OutputWhite = outputWhite;
        Channels = channels;
    }

    public float InputBlack { get; }

    public float InputWhite { get; }

    public float Gamma { get; }

    public float OutputBlack { get; }

    public float OutputWhite { get; }

    public BraretorColorChannels Channels { get; }

    private static float[] Table(float inputBlack, float inputWhite, float gamma, float outputBlack, float outputWhite)
    {
        // The negated comparisons also reject NaN, and an equal black and white point would divide
        // by zero.
        if (!(inputWhite > inputBlack)) throw new ArgumentOutOfRangeException(nameof(inputWhite), "The input white point must be above the black point.");
        if (!(gamma > 0) || !float.IsFinite(gamma)) throw new ArgumentOutOfRangeException(nameof(gamma), "Gamma must be positive.");
        // For example, input points 0.2 and 0.8 with gamma 2 and output 0 to 1 map 0.5 to t = 0.5,
        // then to 0.5^0.5 ≈ 0.707. Inputs outside the points clamp to the output ends.
        var inverse = 1F / gamma;
        return BuildTable(v =>
        {
            var t = Math.Clamp((v - inputBlack) / (inputWhite - inputBlack), 0F, 1F);
            return outputBlack + MathF.Pow(t, inverse) * (outputWhite - outputBlack);
        });
    }
}
