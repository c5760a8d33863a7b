/*
 * Applies one of the eight EXIF orientations to a buffer by copying each source pixel to the
 * position BraretorOrientationMath.MapPoint gives it, in a buffer sized by the same math. The
 * orientation also supplies the output size and the affine transform that geometric callers ask
 * for.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A lossless quarter turn and/or mirror, as the EXIF orientations describe.</summary>
public sealed class BraretorOrientationOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    public BraretorOrientationOperation(BraretorOrientation orientation)
    {
        // Undefined is stored as Normal, so IsIdentity and Name treat both alike.
        Orientation = orientation == BraretorOrientation.Undefined ? BraretorOrientation.Normal : orientation;
    }

    public static BraretorOrientationOperation FlipHorizontal { get; } = new(BraretorOrientation.FlipHorizontal);

    public static BraretorOrientationOperation FlipVertical { get; } = new(BraretorOrientation.FlipVertical);

    /// <summary>A clockwise rotation by a multiple of 90 degrees.</summary>
    public static BraretorOrientationOperation FromRotation(int degrees)
    {
        // Negative multiples pass too: -90 gets through this check, and the math then turns it
        // into three quarter turns clockwise.
        if (degrees % 90 != 0) throw new ArgumentOutOfRangeException(nameof(degrees), "Only multiples of 90 degrees turn losslessly.");
        return new(BraretorOrientationMath.FromRotation(degrees));
    }

    public BraretorOrientation Orientation { get; }

    public override string Name => Orientation switch
    {
        BraretorOrientation.FlipHorizontal => "Flip horizontal",
        BraretorOrientation.FlipVertical => "Flip vertical",
        BraretorOrientation.Rotate90 or BraretorOrientation.Rotate180 or BraretorOrientation.Rotate270 => "Rotate",
        _ => "Orient",
    };

    public override bool IsIdentity => Orientation == BraretorOrientation.Normal;

    public override Size GetOutputSize(Size inputSize) => BraretorOrientationMath.Transform(Orientation, inputSize);

    public Matrix3x2? GetTransform(Size inputSize) => BraretorOrientationMath.GetTransform(Orientation, inputSize);

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        // An identity orientation skips the pixel loop and returns whatever GetMutableCopy gives
        // for the source.
        if (IsIdentity) return GetMutableCopy(source, context);
        var size = GetOutputSize(source.Size);
        var result = context.Allocate(size.Width, size.Height);
        result.Metadata = source.Metadata;
        var width = source.Width;
        var height = source.Height;
        for (var y = 0; y < height; y++)
        {
            // Cancellation is checked every 64 rows, starting with row 0.
            if ((y & 63) == 0) context.ThrowIfCancellationRequested();
            var row = source.GetRow(y);
            for (var x = 0; x < width; x++)
            {
                // Example: with one quarter turn and no mirror, a 4 × 2 image sends (0, 0) to (1,
                // 0) in the 2 × 4 result, since a quarter turn maps (x, y) to (height - 1 - y, x).
                var p = BraretorOrientationMath.MapPoint(Orientation, x, y, width, height);
                // Writes scatter across output rows, because a quarter turn sends one source row
                // to one output column.
                result.GetRow(p.Y)[p.X] = row[x];
            }
        }

        context.ReportProgress(1);
        return result;
    }

    public override string ToString() => $"Orient({Orientation})";
}
