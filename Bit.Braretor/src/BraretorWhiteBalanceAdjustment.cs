namespace Bit.Braretor;

using System.Numerics;

/// <summary>
/// Multiplies the red, green and blue channels by independent gains, for manual white balance. Where <see cref="BraretorTemperatureAdjustment"/> and <see cref="BraretorTintAdjustment"/> move all midtones along two axes, this is three unconstrained sliders — or a neutral pick via <see cref="FromNeutral"/>.
/// </summary>
public sealed class BraretorWhiteBalanceAdjustment : BraretorColorMatrixOperation
{
    /// <summary>
    /// Each gain must be finite, otherwise it throws. Gains are clamped to 0.25–4.
    /// </summary>
    public BraretorWhiteBalanceAdjustment(float redGain, float greenGain, float blueGain) : this(new(Gain(redGain), Gain(greenGain), Gain(blueGain))) { }

    private BraretorWhiteBalanceAdjustment(Vector3 gains) : base(BraretorColorMatrix.Scale(gains.X, gains.Y, gains.Z, 1), "White balance")
    {
        RedGain = gains.X;
        GreenGain = gains.Y;
        BlueGain = gains.Z;
    }

    /// <summary>
    /// Builds an adjustment that renders <paramref name="neutral"/> as pure grey, using Rec.709 luminance as the notion of brightness. <paramref name="strength"/> blends from leaving the image alone (<c>0</c>) to a full correction (<c>1</c>).
    /// </summary>
    public static BraretorWhiteBalanceAdjustment FromNeutral(BraretorRgba32 neutral, float strength = 1)
    {
        var rgb = new Vector3(neutral.R, neutral.G, neutral.B) / 255f;
        // The 1/255 floor keeps the division below from hitting zero.
        rgb = Vector3.Max(rgb, new(1f / 255));               // a black pixel has no colour to read
        var grey = new Vector3(Vector3.Dot(rgb, BraretorColorMath.Rec709));
        // Worked example: neutral (0.5, 0.4, 0.3) has grey ≈ 0.414, which gives gains ≈ 0.83, 1.04
        // and 1.38.
        var gains = grey / rgb;
        var amount = Math.Clamp(float.IsNaN(strength) ? 0 : strength, 0, 1);
        // Strength scales each gain's distance from 1. For example, 1.38 at strength 0.5 becomes
        // 1.19.
        gains = Vector3.One + (gains - Vector3.One) * amount;
        // Goes through the public constructor, so these gains are also clamped to 0.25–4.
        return new(gains.X, gains.Y, gains.Z);
    }

    public float RedGain { get; }
    public float GreenGain { get; }
    public float BlueGain { get; }

    private static float Gain(float gain)
        => float.IsFinite(gain) ? Math.Clamp(gain, .25f, 4) : throw new ArgumentOutOfRangeException(nameof(gain), "A gain must be a finite number.");
}
