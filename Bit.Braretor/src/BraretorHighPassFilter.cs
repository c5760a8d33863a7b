using System;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// <para>
/// High-pass filter: the input minus a Gaussian blur of itself, plus mid-grey. Colour channels
/// are clamped to the byte range; alpha is kept.
/// </para>
/// <para>
/// The blur is streamed by <see cref="BraretorBoxBlur"/>, so each blurred row is combined with its
/// original row as soon as it is produced.
/// </para>
/// </summary>
public sealed class BraretorHighPassFilter : BraretorRegionOperation
{
    /// <param name="radius">Gaussian radius in pixels. Must be positive and finite.</param>
    public BraretorHighPassFilter(float radius = 3, Rectangle? region = null) : base(region)
    {
        // NaN, infinities and non-positive values are rejected. The value is passed to the blur as
        // its sigma.
        if (!float.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), "The radius must be a positive number of pixels.");
        }

        Radius = radius;
    }

    public float Radius { get; }

    public override string Name => "High pass";

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);
        var target = BraretorImageOperation.GetMutableCopy(source, context);
        if (region.IsEmptyArea())
        {
            return target;
        }

        // Each blurred row arrives after its original has been read, so it can be overwritten.
        BraretorBoxBlur.Gaussian(target, region, Radius, context, (y, blurred) =>
        {
            var row = target.GetRow(region.Y + y).Slice(region.X, region.Width);
            for (var x = 0; x < row.Length; x++)
            {
                var pixel = row[x];
                var b = blurred[x];
                // For example, 200 over a blur of 180 gives 148, and flat areas come out at 128.
                // Alpha comes from the original pixel, not the blur.
                row[x] = new BraretorRgba32(
                    BraretorRgba32.ClampToByte(128 + pixel.R - b.R),
                    BraretorRgba32.ClampToByte(128 + pixel.G - b.G),
                    BraretorRgba32.ClampToByte(128 + pixel.B - b.B),
                    pixel.A);
            }
        });
        return target;
    }

    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1 ? this : new BraretorHighPassFilter((float)Math.Max(0.5, Radius * scale), ScaleRegion(Region, scale));
}
