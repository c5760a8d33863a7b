/*
 * Warps an image by a homography chosen from four corners, in one of two modes set by the private
 * constructor. In the plain mode the corners say where the source's corners go; in straightening
 * mode the same list holds corners inside the source that are pulled out to the whole output
 * rectangle. Apply builds the output-to-source homography and hands it to BraretorWarp.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A projective warp. The image's corners (top-left, top-right, bottom-right, bottom-left) land on
/// <see cref="DestinationCorners"/>; a straightening transform instead pulls the quadrilateral
/// given by the corners in the source out to the whole output.
/// </summary>
public sealed class BraretorPerspectiveTransformOperation : BraretorImageOperation
{
    public BraretorPerspectiveTransformOperation(
        IReadOnlyList<PointF> destinationCorners,
        Size? outputSize = null,
        BraretorRgba32 background = default,
        BraretorWarpSampling sampling = BraretorWarpSampling.Bilinear)
        : this(destinationCorners, outputSize, background, sampling, false)
    {
    }

    private BraretorPerspectiveTransformOperation(IReadOnlyList<PointF> corners, Size? outputSize, BraretorRgba32 background, BraretorWarpSampling sampling, bool straighten)
    {
        ArgumentNullException.ThrowIfNull(corners);
        // Corners are validated here, once, so Straighten, the public constructor and ForScale all
        // share the check.
        if (corners.Count != 4 || corners.Any(static c => !float.IsFinite(c.X) || !float.IsFinite(c.Y)))
            throw new ArgumentException("A perspective transform needs four finite corners.", nameof(corners));
        if (outputSize is { } size && (size.Width <= 0 || size.Height <= 0))
            throw new ArgumentOutOfRangeException(nameof(outputSize));
        DestinationCorners = corners.ToArray();
        OutputSize = outputSize;
        Background = background;
        Sampling = sampling;
        IsStraightening = straighten;
    }

    /// <summary>Maps the quadrilateral <paramref name="sourceCorners"/> of the image onto an upright output.</summary>
    public static BraretorPerspectiveTransformOperation Straighten(
        IReadOnlyList<PointF> sourceCorners,
        Size outputSize,
        BraretorRgba32 background = default,
        BraretorWarpSampling sampling = BraretorWarpSampling.Bilinear) =>
        new(sourceCorners, outputSize, background, sampling, true);

    public IReadOnlyList<PointF> DestinationCorners { get; }

    public Size? OutputSize { get; }

    public BraretorRgba32 Background { get; }

    public BraretorWarpSampling Sampling { get; }

    public bool IsStraightening { get; }

    public override string Name => IsStraightening ? "Straighten perspective" : "Perspective";

    /// <summary>
    /// The corner order matches DestinationCorners (top-left, top-right, bottom-right,
    /// bottom-left), and that order is how the homography pairs them.
    /// </summary>
    private static PointF[] Rectangle(Size size) => [new(0, 0), new(size.Width, 0), new(size.Width, size.Height), new(0, size.Height)];

    public override Size GetOutputSize(Size inputSize)
    {
        if (OutputSize is { } size) return size;
        // Without a fixed size, the output runs from the origin to the furthest corner, rounded up
        // and at least 1: a corner at x = 99.2 gives a width of 100.
        var right = DestinationCorners.Max(static c => c.X);
        var bottom = DestinationCorners.Max(static c => c.Y);
        return new Size(Math.Max(1, (int)MathF.Ceiling(right)), Math.Max(1, (int)MathF.Ceiling(bottom)));
    }

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var output = GetOutputSize(source.Size);
        // The warp needs output-to-source; computing it directly avoids inverting a homography.
        var inverse = IsStraightening
            ? BraretorHomography.Compute(Rectangle(output), DestinationCorners)
            : BraretorHomography.Compute(DestinationCorners, Rectangle(source.Size));
        return BraretorWarp.Into(source, output, context, target => BraretorWarp.RunProjective(source, target, inverse, Sampling, Background, context));
    }

    public override IBraretorImageOperation ForScale(double scale)
    {
        // A scale of exactly 1 returns this instance unchanged.
        if (scale == 1) return this;
        var corners = DestinationCorners.Select(c => new PointF((float)(c.X * scale), (float)(c.Y * scale))).ToArray();
        // A fixed output size scales too, rounded with Math.Round's default round-to-even rule and
        // kept at least 1: 101 × 40 at scale 0.5 becomes 50 × 20.
        Size? size = OutputSize is { } s ? new Size(Math.Max(1, (int)Math.Round(s.Width * scale)), Math.Max(1, (int)Math.Round(s.Height * scale))) : null;
        // The straightening flag carries over, so in that mode the scaled corners still mean
        // source corners.
        return new BraretorPerspectiveTransformOperation(corners, size, Background, Sampling, IsStraightening);
    }
}
