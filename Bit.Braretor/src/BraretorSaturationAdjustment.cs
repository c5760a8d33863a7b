namespace Bit.Braretor;

/// <summary>
/// Scales colour saturation: <c>0</c> leaves the image unchanged, <c>1</c> doubles the distance of each channel from its luminance, <c>-1</c> converts to greyscale.
/// </summary>
public sealed class BraretorSaturationAdjustment : BraretorColorMatrixOperation
{
    /// <summary>
    /// Amounts below -1 act as -1, so the factor is never negative. For example, 0.5 gives a factor
    /// of 1.5.
    /// </summary>
    public BraretorSaturationAdjustment(float amount) : base(BraretorColorMatrix.Saturate(1 + Math.Max(-1, amount)), "Saturation") => Amount = amount;

    public float Amount { get; }
}
