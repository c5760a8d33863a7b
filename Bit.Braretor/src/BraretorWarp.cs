using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Inverse-mapping warps: every target pixel centre is mapped back into the source and sampled
/// there, premultiplied so transparent neighbours add no colour. Points outside the source take
/// the background.
/// </summary>
internal static class BraretorWarp
{
    public static void RunAffine(
        BraretorImageBuffer source,
        BraretorImageBuffer target,
        Matrix3x2 inverse,
        BraretorWarpSampling sampling,
        BraretorRgba32 background,
        BraretorOperationContext context) =>
        Run(source, target, p => Vector2.Transform(p, inverse), sampling, background, context);

    public static void RunProjective(
        BraretorImageBuffer source,
        BraretorImageBuffer target,
        BraretorHomography inverse,
        BraretorWarpSampling sampling,
        BraretorRgba32 background,
        BraretorOperationContext context) =>
        Run(source, target, inverse.Transform, sampling, background, context);

    /// <summary>
    /// A new image of <paramref name="output"/> size, with the source's metadata, filled by
    /// <paramref name="run"/>; it is disposed if the warp fails and passes to the caller otherwise.
    /// </summary>
    public static BraretorImageBuffer Into(BraretorImageBuffer source, System.Drawing.Size output, BraretorOperationContext context, Action<BraretorImageBuffer> run)
    {
        var target = context.Allocate(output.Width, output.Height);
        target.Metadata = source.Metadata;
        try
        {
            run(target);
            return target;
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    private static void Run(
        BraretorImageBuffer source,
        BraretorImageBuffer target,
        Func<Vector2, Vector2> map,
        BraretorWarpSampling sampling,
        BraretorRgba32 background,
        BraretorOperationContext context)
    {
        var fill = Premultiply(background);
        var width = target.Width;
        BraretorParallelRows.For(context, 0, target.Height, width * (sampling == BraretorWarpSampling.Bicubic ? 16L : 4L), (top, bottom, band) =>
        {
            var row = new Vector4[width];
            for (var y = top; y < bottom; y++)
            {
                if (((y - top) & 15) == 0) band.ThrowIfCancellationRequested();
                for (var x = 0; x < width; x++)
                {
                    // The source position of the target pixel centre, in pixel-index space.
                    var p = map(new Vector2(x + 0.5F, y + 0.5F)) - new Vector2(0.5F);
                    row[x] = Sample(source, p.X, p.Y, sampling, fill);
                }

                BraretorPixelRows.StoreUnpremultiplied(row, target.GetRow(y));
            }
        });
        context.ReportProgress(1);
    }

    internal static Vector4 Premultiply(BraretorRgba32 c)
    {
        var a = c.A / 255F;
        return new Vector4(c.R / 255F * a, c.G / 255F * a, c.B / 255F * a, a);
    }

    /// <summary>Samples at a fractional pixel index; outside the image the fill colour is blended in.</summary>
    internal static Vector4 Sample(BraretorImageBuffer source, float x, float y, BraretorWarpSampling sampling, Vector4 fill)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || x < -1 || y < -1 || x > source.Width || y > source.Height)
        {
            return fill;
        }

        switch (sampling)
        {
            case BraretorWarpSampling.Nearest:
                return Pixel(source, (int)MathF.Round(x), (int)MathF.Round(y), fill);
            case BraretorWarpSampling.Bicubic:
            {
                var x0 = (int)MathF.Floor(x);
                var y0 = (int)MathF.Floor(y);
                var fx = x - x0;
                var fy = y - y0;
                Span<float> wx = stackalloc float[4];
                Span<float> wy = stackalloc float[4];
                for (var i = 0; i < 4; i++)
                {
                    wx[i] = Cubic(fx - (i - 1));
                    wy[i] = Cubic(fy - (i - 1));
                }

                var sum = Vector4.Zero;
                for (var j = 0; j < 4; j++)
                {
                    var line = Vector4.Zero;
                    for (var i = 0; i < 4; i++) line += wx[i] * Pixel(source, x0 - 1 + i, y0 - 1 + j, fill);
                    sum += wy[j] * line;
                }

                // Cubic overshoot may leave the colour above its alpha; premultiplied values stay consistent.
                sum = Vector4.Clamp(sum, Vector4.Zero, Vector4.One);
                return new Vector4(MathF.Min(sum.X, sum.W), MathF.Min(sum.Y, sum.W), MathF.Min(sum.Z, sum.W), sum.W);
            }
            default:
            {
                var x0 = (int)MathF.Floor(x);
                var y0 = (int)MathF.Floor(y);
                var fx = x - x0;
                var fy = y - y0;
                var top = Vector4.Lerp(Pixel(source, x0, y0, fill), Pixel(source, x0 + 1, y0, fill), fx);
                var bottom = Vector4.Lerp(Pixel(source, x0, y0 + 1, fill), Pixel(source, x0 + 1, y0 + 1, fill), fx);
                return Vector4.Lerp(top, bottom, fy);
            }
        }
    }

    private static Vector4 Pixel(BraretorImageBuffer source, int x, int y, Vector4 fill) =>
        (uint)x < (uint)source.Width && (uint)y < (uint)source.Height ? Premultiply(source.GetRow(y)[x]) : fill;

    // Catmull-Rom (a = -0.5) kernel.
    internal static float Cubic(float t)
    {
        t = MathF.Abs(t);
        return t < 1 ? (1.5F * t - 2.5F) * t * t + 1
            : t < 2 ? ((-0.5F * t + 2.5F) * t - 4) * t + 2
            : 0;
    }
}
