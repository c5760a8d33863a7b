using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Skews an image along the X and/or Y axis by the given number of degrees.</summary>
public sealed class BraretorSkewOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    /// <summary>Skews by <paramref name="degreesX"/> and <paramref name="degreesY"/>. Uncovered area is filled with
    /// <paramref name="background"/>.</summary>
    public BraretorSkewOperation(double degreesX, double degreesY, BraretorRgba32 background = default, BraretorWarpSampling sampling = BraretorWarpSampling.Bilinear)
    {
        static double Validate(double d, string name)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) { throw new ArgumentOutOfRangeException(name, "Skew angle must be a finite number."); }

            // A skew of 90°+k·180° is not representable: tan() is unbounded and the matrix has no inverse.
            var reduced = ((d % 180d) + 180d) % 180d;
            // Angles are reduced modulo 180 first, so 270 and -90 are also caught; the tolerance
            // is one millionth of a degree.
            if (Math.Abs(reduced - 90d) < 1e-6) { throw new ArgumentOutOfRangeException(name, $"A skew of {d} degrees is singular and cannot be inverted."); }
            return d;
        }

        // Angles are stored as given, not normalized; 190° and 10° skew identically since tan
        // repeats every 180°.
        DegreesX = Validate(degreesX, nameof(degreesX));
        DegreesY = Validate(degreesY, nameof(degreesY));

        // Each angle may be valid alone yet the pair singular: the determinant is 1 − tanX·tanY,
        // which is zero for 45° with 45°, or 30° with 60°.
        var det = 1d - Math.Tan(degreesX * Math.PI / 180d) * Math.Tan(degreesY * Math.PI / 180d);
        if (Math.Abs(det) < 1e-6 || double.IsNaN(det)) { throw new ArgumentOutOfRangeException(nameof(degreesX), $"A skew of ({degreesX}, {degreesY}) degrees is singular and cannot be inverted."); }

        Background = background;
        Sampling = sampling;
    }

    /// <summary>Skew along the X axis in degrees.</summary>
    public double DegreesX { get; }

    /// <summary>Skew along the Y axis in degrees.</summary>
    public double DegreesY { get; }

    /// <summary>Fill colour for uncovered areas.</summary>
    public BraretorRgba32 Background { get; }

    /// <summary>Interpolation used to resample.</summary>
    public BraretorWarpSampling Sampling { get; }

    public override string Name => "Skew";

    /// <inheritdoc />
    public override bool IsIdentity => DegreesX == 0d && DegreesY == 0d;

    /// <summary>
    /// Skews about the origin; no output size is passed, unlike the non-expanding rotate.
    /// </summary>
    private BraretorAffineTransformOperation Build() => new(
        Matrix3x2.CreateSkew((float)(DegreesX * Math.PI / 180d), (float)(DegreesY * Math.PI / 180d)),
        null, Background, Sampling, Name);

    /// <inheritdoc />
    public override Size GetOutputSize(Size inputSize) => Build().GetOutputSize(inputSize);

    /// <inheritdoc />
    public Matrix3x2? GetTransform(Size inputSize) => Build().GetTransform(inputSize);

    /// <inheritdoc />
    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context) => Build().Apply(source, context);
}
