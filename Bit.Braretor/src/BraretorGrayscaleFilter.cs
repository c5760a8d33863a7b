namespace Bit.Braretor;

/// <summary>Converts to greyscale using Rec.709 luminance weights, blended at <paramref name="amount"/>.</summary>
public sealed class BraretorGrayscaleFilter : BraretorColorMatrixOperation
{
    /// <summary>
    /// Amount is stored as passed. Only the matrix builder uses it.
    /// </summary>
    public BraretorGrayscaleFilter(float amount = 1) : base(BraretorColorMatrix.Grayscale(amount), "Grayscale") => Amount = amount;

    public float Amount { get; }
}
