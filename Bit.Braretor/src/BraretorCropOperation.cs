/*
 * Copies the part of a rectangle that overlaps the image into a new buffer. GetOutputSize,
 * GetTransform and Apply all go through Clip, so the reported size, the coordinate mapping and the
 * pixels agree, and all three throw when nothing overlaps. GetTransform shifts input coordinates
 * by the clipped corner into output coordinates.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Cuts a rectangle out of the image; the part outside the image is dropped.</summary>
public sealed class BraretorCropOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    public BraretorCropOperation(Rectangle rectangle)
    {
        if (rectangle.Width <= 0 || rectangle.Height <= 0) throw new ArgumentOutOfRangeException(nameof(rectangle), "A crop needs a positive size.");
        Rectangle = rectangle;
    }

    public Rectangle Rectangle { get; }

    public override string Name => "Crop";

    private Rectangle Clip(Size inputSize)
    {
        var area = Rectangle;
        // A crop of (8, 8, 10×10) on a 12×12 image becomes (8, 8, 4×4).
        area.Intersect(new Rectangle(Point.Empty, inputSize));
        if (area.Width <= 0 || area.Height <= 0)
            throw new ArgumentException($"The crop {Rectangle} lies outside the {inputSize.Width}x{inputSize.Height} image.");
        return area;
    }

    public override Size GetOutputSize(Size inputSize) => Clip(inputSize).Size;

    public Matrix3x2? GetTransform(Size inputSize)
    {
        var area = Clip(inputSize);
        return Matrix3x2.CreateTranslation(-area.X, -area.Y);
    }

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var area = Clip(source.Size);
        // A crop covering the whole image needs no pixel copying.
        if (area == source.Bounds) return GetMutableCopy(source, context);
        var result = context.Allocate(area.Width, area.Height);
        result.Metadata = source.Metadata;
        for (var y = 0; y < area.Height; y++)
        {
            // Each output row is one contiguous slice of a source row.
            source.GetRow(area.Y + y).Slice(area.X, area.Width).CopyTo(result.GetRow(y));
        }

        context.ReportProgress(1);
        return result;
    }

    public override IBraretorImageOperation ForScale(double scale)
    {
        if (scale == 1) return this;
        // Each edge is rounded on its own so neighbouring crops stay aligned. The Max calls keep
        // at least one pixel: (1, 1, 1×1) at 0.25 rounds both left and right to 0, and right is
        // then raised to 1.
        var left = (int)Math.Round(Rectangle.Left * scale);
        var top = (int)Math.Round(Rectangle.Top * scale);
        var right = (int)Math.Round(Rectangle.Right * scale);
        var bottom = (int)Math.Round(Rectangle.Bottom * scale);
        return new BraretorCropOperation(Rectangle.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom)));
    }

    public override string ToString() => $"Crop({Rectangle.X},{Rectangle.Y},{Rectangle.Width}x{Rectangle.Height})";
}
