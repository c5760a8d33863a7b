namespace Bit.Braretor;

/// <summary>
/// Multiplies the alpha channel by <paramref name="opacity"/>, so the image becomes more transparent. RGB is untouched because the pipeline stores straight, not pre-multiplied, alpha.
/// </summary>
public sealed class BraretorOpacityAdjustment : BraretorColorMatrixOperation
{
    /// <summary>
    /// Only the matrix sees the clamped value. Opacity keeps the value exactly as passed.
    /// </summary>
    public BraretorOpacityAdjustment(float opacity) : base(BraretorColorMatrix.Scale(1, 1, 1, Math.Clamp(opacity, 0, 1)), "Opacity") => Opacity = opacity;

    public float Opacity { get; }
}
