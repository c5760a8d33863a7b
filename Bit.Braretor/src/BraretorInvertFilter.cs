namespace Bit.Braretor;

/// <summary>Inverts the RGB channels, blended at <paramref name="amount"/>.</summary>
public sealed class BraretorInvertFilter : BraretorColorMatrixOperation
{
    /// <summary>
    /// The matrix is built once from amount, which is stored unchanged.
    /// </summary>
    public BraretorInvertFilter(float amount = 1) : base(BraretorColorMatrix.Invert(amount), "Invert") => Amount = amount;

    public float Amount { get; }
}
