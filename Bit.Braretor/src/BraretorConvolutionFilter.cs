/*
 * Replaces the colour channels inside a region with a weighted sum of their neighbours. Apply
 * reads from a clone of the source and writes into a mutable copy, so pixels already written never
 * feed later sums. Rows of the region are split into bands by BraretorParallelRows; pixels outside
 * the region and every alpha value keep their input values.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Convolves the colour channels with a kernel (row by row, centred), divides by the divisor and
/// adds the bias (0..1). Edges repeat the outermost pixels; alpha is kept.
/// </summary>
public sealed class BraretorConvolutionFilter : BraretorRegionOperation
{
    private readonly string? _name;

    public BraretorConvolutionFilter(float[] kernel, int kernelWidth, int kernelHeight, float divisor = 1, float bias = 0, Rectangle? region = null, string? name = null)
        : base(region)
    {
        ArgumentNullException.ThrowIfNull(kernel);
        if (kernelWidth <= 0 || kernelHeight <= 0 || kernel.Length != kernelWidth * kernelHeight)
            throw new ArgumentException("The kernel must hold width × height values.", nameof(kernel));
        // The divisor is turned into a reciprocal in Apply, so zero and non-finite values are
        // refused here.
        if (divisor == 0 || !float.IsFinite(divisor)) throw new ArgumentOutOfRangeException(nameof(divisor), "The divisor must be a non-zero number.");
        // The kernel is cloned so that later changes to the caller's array cannot alter the
        // filter.
        Kernel = (float[])kernel.Clone();
        KernelWidth = kernelWidth;
        KernelHeight = kernelHeight;
        Divisor = divisor;
        Bias = bias;
        _name = name;
    }

    public float[] Kernel { get; }

    public int KernelWidth { get; }

    public int KernelHeight { get; }

    public float Divisor { get; }

    public float Bias { get; }

    public override string Name => _name ?? "Convolution";

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);
        // An empty region has nothing to filter, so the result is an unchanged copy.
        if (region.IsEmptyArea()) return GetMutableCopy(source, context);
        using var copy = source.Clone(context.Allocator);
        var target = GetMutableCopy(source, context);
        var kw = KernelWidth;
        var kh = KernelHeight;
        var kernel = Kernel;
        var scale = 1F / Divisor;
        var bias = new Vector3(Bias);
        // The work figure passed along is one multiply per kernel entry for each pixel in a row.
        BraretorParallelRows.For(context, region.Top, region.Bottom, (long)region.Width * kernel.Length, (top, bottom, band) =>
        {
            for (var y = top; y < bottom; y++)
            {
                if (((y - top) & 15) == 0) band.ThrowIfCancellationRequested();
                var row = target.GetRow(y);
                for (var x = region.Left; x < region.Right; x++)
                {
                    var sum = Vector3.Zero;
                    for (var j = 0; j < kh; j++)
                    {
                        // The kernel is centred at kh / 2, so a height of 3 reads rows -1..1 and a
                        // height of 4 reads -2..1. Indices are clamped to the image rather than
                        // the region, so region edges still read real neighbours.
                        var sourceRow = copy.GetRow(Math.Clamp(y + j - kh / 2, 0, copy.Height - 1));
                        for (var i = 0; i < kw; i++)
                        {
                            var w = kernel[j * kw + i];
                            // Zero weights are skipped so sparse kernels cost less.
                            if (w == 0) continue;
                            var p = sourceRow[Math.Clamp(x + i - kw / 2, 0, copy.Width - 1)];
                            sum += new Vector3(p.R, p.G, p.B) * w;
                        }
                    }

                    // The bias is in 0..1 and is scaled to byte units, so a bias of 0.5 adds 127.5
                    // after the division.
                    var v = sum * scale + bias * 255F;
                    row[x] = new BraretorRgba32(BraretorRgba32.ClampToByte(v.X), BraretorRgba32.ClampToByte(v.Y), BraretorRgba32.ClampToByte(v.Z), row[x].A);
                }
            }
        });
        return target;
    }

    /// <summary>
    /// Only the region scales; the kernel and its weights stay as given.
    /// </summary>
    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1 ? this : new BraretorConvolutionFilter(Kernel, KernelWidth, KernelHeight, Divisor, Bias, ScaleRegion(Region, scale), _name);
}
