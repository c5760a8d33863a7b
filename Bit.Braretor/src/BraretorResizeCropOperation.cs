/*
 * Combines a resize and a crop of its result. The output size and transform chain the two steps.
 * Apply runs the resize, then the crop, and disposes the intermediate buffer when it is neither
 * the caller's source nor the result.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A resize followed by a crop of the resized image, kept as one step.</summary>
public sealed class BraretorResizeCropOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    public BraretorResizeCropOperation(BraretorResizeOperation resize, Rectangle crop)
    {
        Resize = resize ?? throw new ArgumentNullException(nameof(resize));
        if (crop.Width <= 0 || crop.Height <= 0) throw new ArgumentOutOfRangeException(nameof(crop));
        Crop = crop;
    }

    public BraretorResizeOperation Resize { get; }

    public Rectangle Crop { get; }

    public override string Name => "Resize and crop";

    private BraretorCropOperation CropOperation => new(Crop);

    public override Size GetOutputSize(Size inputSize) => CropOperation.GetOutputSize(Resize.GetOutputSize(inputSize));

    /// <summary>
    /// The resize matrix comes first, and the crop's transform is taken at the resized size. The
    /// product is of nullable matrices, so it is null if either side is null.
    /// </summary>
    public Matrix3x2? GetTransform(Size inputSize) =>
        Resize.GetTransform(inputSize) * CropOperation.GetTransform(Resize.GetOutputSize(inputSize));

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var resized = Resize.Apply(source, context);
        try
        {
            var cropped = CropOperation.Apply(resized, context.WithMutation(true));
            // resized is freed only when the crop returned a different buffer and resized is not
            // the caller's source.
            if (!ReferenceEquals(cropped, resized) && !ReferenceEquals(resized, source)) resized.Dispose();
            return cropped;
        }
        catch
        {
            // On failure the intermediate buffer is freed unless it is the source.
            if (!ReferenceEquals(resized, source)) resized.Dispose();
            throw;
        }
    }

    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1 ? this : new BraretorResizeCropOperation((BraretorResizeOperation)Resize.ForScale(scale), ((BraretorCropOperation)CropOperation.ForScale(scale)).Rectangle);
}
