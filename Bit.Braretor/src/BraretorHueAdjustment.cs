namespace Bit.Braretor;

/// <summary>Rotates the hue of every pixel by a fixed number of degrees.</summary>
public sealed class BraretorHueAdjustment : BraretorColorMatrixOperation
{
    /// <summary>
    /// The rotation matrix is built once, and Degrees is kept for reading back.
    /// </summary>
    public BraretorHueAdjustment(float degrees) : base(BraretorColorMatrix.HueRotate(degrees), "Hue") => Degrees = degrees;

    public float Degrees { get; }
}
