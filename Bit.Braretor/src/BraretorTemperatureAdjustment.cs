namespace Bit.Braretor;

/// <summary>
/// Warms or cools the image by pushing red up and blue down (or the reverse), a common white-balance control paired visually with <see cref="BraretorTintAdjustment"/>.
/// </summary>
public sealed class BraretorTemperatureAdjustment : BraretorColorMatrixOperation
{
    /// <summary>
    /// Amount 1 gives red ×1.25 and blue ×0.75, with green unchanged. Negative amounts reverse
    /// this.
    /// </summary>
    public BraretorTemperatureAdjustment(float amount) : base(BraretorColorMatrix.Scale(1 + .25f * amount, 1, 1 - .25f * amount, 1), "Temperature") => Amount = amount;

    public float Amount { get; }
}
