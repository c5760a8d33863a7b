using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Straightens an image by rotating it and cropping to the largest rectangle that lies entirely within both the
/// original and the rotated image. Useful for fixing small tilts without exposing background around the edges.</summary>
public sealed class BraretorStraightenOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    /// <summary>Straightens by <paramref name="degrees"/> (clockwise, at most 45 either way).</summary>
    public BraretorStraightenOperation(double degrees, BraretorWarpSampling sampling = BraretorWarpSampling.Bicubic)
    {
        if (!double.IsFinite(degrees) || Math.Abs(degrees) > 45d)
        {
            throw new ArgumentOutOfRangeException(nameof(degrees), degrees, $"A straighten turns by at most {45d} degrees either way.");
        }

        Degrees = degrees;
        Sampling = sampling;
    }

    /// <summary>Clockwise angle in degrees.</summary>
    public double Degrees { get; }

    /// <summary>Interpolation used to resample.</summary>
    public BraretorWarpSampling Sampling { get; }

    public override string Name => "Straighten";

    /// <inheritdoc />
    public override bool IsIdentity => Degrees == 0d;

    /// <summary>The uniform scale factor that lets a rotated image be cropped back to the original rectangle without any
    /// exposed background. Tightest where the image is both long and rotated.</summary>
    public static double GetCropScale(Size inputSize, double degrees)
    {
        if (inputSize.Width <= 0 || inputSize.Height <= 0) { throw new ArgumentOutOfRangeException(nameof(inputSize)); }

        // The crop scale depends only on the size of the tilt, not its direction.
        var radians = Math.Abs(degrees) * Math.PI / 180d;
        var c = Math.Cos(radians);
        var s = Math.Sin(radians);

        // Standard "largest inscribed axis-aligned rectangle of a rotated rectangle" result.
        var w = (double)inputSize.Width;
        var h = (double)inputSize.Height;
        // Largest uniform scale at which the scaled rectangle, turned by the angle, still fits
        // inside the original. Example: 200×100 at 10° gives min(0.933, 0.751) = 0.751, so the
        // output is 150×75; a square at 45° gives 0.707.
        var sinAlpha = Math.Min(w / (w * c + h * s), h / (w * s + h * c));
        return Math.Min(1d, sinAlpha);
    }

    /// <inheritdoc />
    public override Size GetOutputSize(Size inputSize)
    {
        if (IsIdentity) { return inputSize; }

        var scale = GetCropScale(inputSize, Degrees);
        // The 1e-6 keeps a product like 74.9999999 from flooring a pixel short; at least one pixel
        // is kept on each axis.
        return new Size(Math.Max(1, (int)Math.Floor((inputSize.Width * scale) + 1e-6)),
                        Math.Max(1, (int)Math.Floor((inputSize.Height * scale) + 1e-6)));
    }

    /// <inheritdoc />
    public Matrix3x2? GetTransform(Size inputSize) => IsIdentity ? Matrix3x2.Identity : Forward(inputSize, GetOutputSize(inputSize));

    private Matrix3x2 Forward(Size input, Size output)
    {
        var inputCentre = new Vector2(input.Width / 2f, input.Height / 2f);
        // Row-vector order: rotate about the input centre, then shift that centre onto the output
        // centre, so the crop is centred.
        return Matrix3x2.CreateRotation((float)(Degrees * Math.PI / 180d), inputCentre)
             * Matrix3x2.CreateTranslation((output.Width / 2f) - inputCentre.X, (output.Height / 2f) - inputCentre.Y);
    }

    /// <inheritdoc />
    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        if (IsIdentity) { return context.CanMutateSource ? source : source.Clone(context.Allocator); }

        var output = GetOutputSize(source.Size);
        Matrix3x2.Invert(Forward(source.Size, output), out var inverse);

        var target = context.Allocate(output.Width, output.Height, initialize: false);
        target.Metadata = source.Metadata;
        // The target is disposed if the warp fails; on success it passes to the caller.
        try
        {
            BraretorWarp.RunAffine(source, target, inverse, Sampling, default, context);
            return target;
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    public override string ToString() => $"Straighten({Degrees:0.##}°)";
}
