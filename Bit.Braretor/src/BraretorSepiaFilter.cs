namespace Bit.Braretor;

/// <summary>Applies the classic sepia tone, blended at <paramref name="amount"/>.</summary>
public sealed class BraretorSepiaFilter : BraretorColorMatrixOperation
{
    /// <summary>
    /// The sepia matrix is built once from amount, which is stored unchanged.
    /// </summary>
    public BraretorSepiaFilter(float amount = 1) : base(BraretorColorMatrix.Sepia(amount), "Sepia") => Amount = amount;

    public float Amount { get; }
}
