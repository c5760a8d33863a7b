/*
 * Warps an image through an affine matrix. `Resolve` turns the matrix and input size into the
 * forward matrix and output size that get used. With a fixed output size the matrix is used as is;
 * without one, the canvas is the bounding box of the mapped image, shifted to the origin.
 * `GetOutputSize`, `GetTransform` and `Apply` all go through `Resolve`, so size, transform and
 * pixels agree. `ForScale` rebuilds the operation for a scaled copy of the image.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Maps the image through an affine matrix (input to output coordinates). Without an output size
/// the canvas is the bounding box of the mapped image, moved to the origin.
/// </summary>
public sealed class BraretorAffineTransformOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    private readonly string? _name;

    public BraretorAffineTransformOperation(
        Matrix3x2 matrix,
        Size? outputSize = null,
        BraretorRgba32 background = default,
        BraretorWarpSampling sampling = BraretorWarpSampling.Bilinear,
        string? name = null)
    {
        // Refusing singular or non-finite matrices here lets `Apply` invert without checking the
        // result, since the added translation keeps the matrix invertible.
        if (!Matrix3x2.Invert(matrix, out _) || !float.IsFinite(matrix.GetDeterminant()))
            throw new ArgumentException("The matrix cannot be inverted.", nameof(matrix));
        if (outputSize is { } size && (size.Width <= 0 || size.Height <= 0))
            throw new ArgumentOutOfRangeException(nameof(outputSize), "The output size must be positive.");
        Matrix = matrix;
        OutputSize = outputSize;
        Background = background;
        Sampling = sampling;
        _name = name;
    }

    public Matrix3x2 Matrix { get; }

    public Size? OutputSize { get; }

    public BraretorRgba32 Background { get; }

    public BraretorWarpSampling Sampling { get; }

    public override string Name => _name ?? "Transform";

    public override bool IsIdentity => Matrix.IsIdentity && OutputSize is null;

    private (Matrix3x2 Forward, Size Output) Resolve(Size input)
    {
        if (OutputSize is { } size) return (Matrix, size);
        var bounds = BraretorAffineParts.MapBounds(new RectangleF(0, 0, input.Width, input.Height), Matrix);
        // Rounding absorbs float noise, so a quarter turn of 100×50 stays 50×100.
        var left = MathF.Floor(bounds.Left + 1e-3F);
        // A quarter turn can map a left edge to -50.00001. Adding 0.001 before flooring gives -50,
        // not -51, and the right edge is treated the same way.
        var top = MathF.Floor(bounds.Top + 1e-3F);
        var right = MathF.Ceiling(bounds.Right - 1e-3F);
        var bottom = MathF.Ceiling(bounds.Bottom - 1e-3F);
        // A degenerate mapping still yields a canvas of at least 1×1.
        var output = new Size(Math.Max(1, (int)(right - left)), Math.Max(1, (int)(bottom - top)));
        // The translation is applied after the matrix. A box spanning x from -50 to 0 is shifted
        // by +50 so it starts at 0.
        return (Matrix * Matrix3x2.CreateTranslation(-left, -top), output);
    }

    public override Size GetOutputSize(Size inputSize) => Resolve(inputSize).Output;

    public Matrix3x2? GetTransform(Size inputSize) => Resolve(inputSize).Forward;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var (forward, output) = Resolve(source.Size);
        // The warp visits target pixels, so the inverse maps each one back to a source position
        // for sampling.
        Matrix3x2.Invert(forward, out var inverse);
        return BraretorWarp.Into(source, output, context, target => BraretorWarp.RunAffine(source, target, inverse, Sampling, Background, context));
    }

    public override IBraretorImageOperation ForScale(double scale)
    {
        // A scale of 1 returns the same instance.
        if (scale == 1) return this;
        // Conjugating by the scale keeps the linear part and scales the translation.
        var m = Matrix;
        m.Translation *= (float)scale;
        // A fixed output size is scaled and rounded, with a minimum of 1. At scale 0.5, 200×100
        // becomes 100×50.
        Size? size = OutputSize is { } s ? new Size(Math.Max(1, (int)Math.Round(s.Width * scale)), Math.Max(1, (int)Math.Round(s.Height * scale))) : null;
        return new BraretorAffineTransformOperation(m, size, Background, Sampling, _name);
    }
}
