namespace Bit.Braretor;

/// <summary>Pushes the image toward magenta (positive) or green (negative), a common companion to <see cref="BraretorTemperatureAdjustment"/>.</summary>
public sealed class BraretorTintAdjustment : BraretorColorMatrixOperation
{
    /// <summary>
    /// Amount 1 gives green ×0.75, which reads as magenta. Amount -1 gives green ×1.25.
    /// </summary>
    public BraretorTintAdjustment(float amount) : base(BraretorColorMatrix.Scale(1, 1 - .25f * amount, 1, 1), "Tint") => Amount = amount;

    public float Amount { get; }
}
