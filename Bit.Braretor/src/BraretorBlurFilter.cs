namespace Bit.Braretor;

/// <summary>
/// BrareTor's ordinary smoothing operation: a Gaussian blur of the given radius,
/// applied to the whole image or to a region of it.
/// </summary>
public sealed class BraretorBlurFilter(float radius, Rectangle? region = null)
    : BraretorRegionOperation(region)
{
    public float Radius { get; } = radius is >= 0 && float.IsFinite(radius)
        ? radius : throw new ArgumentOutOfRangeException(nameof(radius));
    public override string Name => "Blur";
    /// <summary>
    /// Radii under 0.05 are treated as having no visible effect, so Apply returns the copy
    /// unchanged.
    /// </summary>
    public override bool IsIdentity => Radius < .05f;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source,
        BraretorOperationContext context)
    {
        var output = GetMutableCopy(source, context);
        var region = GetRegion(source.Size);
        if (region.IsEmptyArea() || IsIdentity) return output;
        BraretorBoxBlur.GaussianInPlace(output, region, Radius, context);
        return output;
    }

    /// <inheritdoc />
    public override IBraretorImageOperation ForScale(double scale) => scale == 1
        ? this : new BraretorBlurFilter((float)Math.Min(Radius * scale, float.MaxValue),
            ScaleRegion(Region, scale));
}
