using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Crops to a <see cref="BraretorAspectRatio"/>, anchored to one of the nine points of the image. Unlike
/// <see cref="BraretorResizeOperation"/> no pixels are distorted — the result is cut out of the source.</summary>
public sealed class BraretorAspectCropOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    public BraretorAspectCropOperation(BraretorAspectRatio ratio, BraretorAnchor anchor = BraretorAnchor.Center)
    {
        // Zero or negative ratio parts are rejected before any crop is computed.
        if (ratio.Width <= 0d || ratio.Height <= 0d) { throw new ArgumentOutOfRangeException(nameof(ratio)); }

        Ratio = ratio;
        Anchor = anchor;
    }

    /// <summary>Target aspect ratio.</summary>
    public BraretorAspectRatio Ratio { get; }

    /// <summary>The point of the image that the crop stays attached to when it must slide.</summary>
    public BraretorAnchor Anchor { get; }

    public override string Name => "Crop to aspect";

    /// <summary>
    /// The crop rectangle is derived afresh from each input size, so one operation serves images of
    /// any size, and size, transform and pixels always use the same rectangle.
    /// </summary>
    private BraretorCropOperation Resolve(Size input)
        => new(Ratio.FitInside(new Rectangle(Point.Empty, input), Anchor));

    /// <inheritdoc />
    public override Size GetOutputSize(Size inputSize) => Resolve(inputSize).GetOutputSize(inputSize);

    /// <inheritdoc />
    public Matrix3x2? GetTransform(Size inputSize) => Resolve(inputSize).GetTransform(inputSize);

    /// <inheritdoc />
    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context) => Resolve(source.Size).Apply(source, context);

    public override string ToString() => $"CropToAspect({Ratio})";
}
