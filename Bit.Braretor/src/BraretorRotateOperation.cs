using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Rotates an image clockwise by an arbitrary number of degrees.</summary>
public sealed class BraretorRotateOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    /// <summary>Rotates clockwise by <paramref name="degrees"/>. When the canvas is expanded the exposed corners are filled with
    /// <paramref name="background"/>; otherwise the original dimensions are kept and the rotation is cropped to them.</summary>
    public BraretorRotateOperation(double degrees, BraretorRgba32 background = default, bool expandCanvas = true,
                                BraretorWarpSampling sampling = BraretorWarpSampling.Bicubic)
    {
        // NaN and infinities are rejected because the modulo below would turn them into NaN.
        if (double.IsNaN(degrees) || double.IsInfinity(degrees)) { throw new ArgumentOutOfRangeException(nameof(degrees)); }

        // C# remainder keeps the dividend's sign, so the second pass folds negatives in: -450
        // gives -90, then 270; 720 gives 0, which counts as identity.
        Degrees = ((degrees % 360d) + 360d) % 360d;
        Background = background;
        ExpandCanvas = expandCanvas;
        Sampling = sampling;
    }

    /// <summary>Clockwise rotation, normalized into <c>[0, 360)</c>.</summary>
    public double Degrees { get; }

    /// <summary>Fill colour for any region the rotation exposes.</summary>
    public BraretorRgba32 Background { get; }

    /// <summary>Whether the canvas grows to fit the rotated image.</summary>
    public bool ExpandCanvas { get; }

    /// <summary>Interpolation used when the transform is not a lossless orientation.</summary>
    public BraretorWarpSampling Sampling { get; }

    public override string Name => "Rotate";

    /// <inheritdoc />
    public override bool IsIdentity => Degrees == 0d;

    /// <summary>Quarter turns cost nothing: no colour is computed, only pixels are relocated.</summary>
    private BraretorOrientationOperation? Lossless(Size input)
    {
        if (Degrees % 90d != 0d) { return null; }
        // Unexpanded, a 90° or 270° turn of a non-square image would swap width and height, so it
        // takes the affine path cropped to the input size.
        if (!ExpandCanvas && Degrees % 180d != 0d && input.Width != input.Height) { return null; }

        // Degrees is exactly 0, 90, 180 or 270 here, so the cast loses nothing.
        return BraretorOrientationOperation.FromRotation((int)Degrees);
    }

    private BraretorAffineTransformOperation BuildAffine(Size input)
    {
        var radians = (float)(Degrees * Math.PI / 180d);
        var centre = new Vector2(input.Width / 2f, input.Height / 2f);
        var matrix = Matrix3x2.CreateRotation(radians, centre);

        return ExpandCanvas
            ? new BraretorAffineTransformOperation(matrix, null, Background, Sampling, Name)
            : new BraretorAffineTransformOperation(matrix, input, Background, Sampling, Name);
    }

    /// <inheritdoc />
    public override Size GetOutputSize(Size inputSize)
    {
        // Size, transform and pixels repeat the same lossless-or-affine choice, so they agree.
        var lossless = Lossless(inputSize);
        return lossless?.GetOutputSize(inputSize) ?? BuildAffine(inputSize).GetOutputSize(inputSize);
    }

    /// <inheritdoc />
    public Matrix3x2? GetTransform(Size inputSize)
    {
        var lossless = Lossless(inputSize);
        return lossless is not null ? lossless.GetTransform(inputSize) : BuildAffine(inputSize).GetTransform(inputSize);
    }

    /// <inheritdoc />
    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var lossless = Lossless(source.Size);
        return lossless is not null
            ? lossless.Apply(source, context)
            : BuildAffine(source.Size).Apply(source, context);
    }

    public override string ToString() => $"Rotate({Degrees:0.##}°)";
}
