using System.Buffers;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Blurs a picture around a centre: outwards along the rays from it (zoom)
/// or around circles about it (spin). The blur is built up in a few passes
/// of four samples each, every pass spreading four times as far as the one
/// before, on a premultiplied 16-bit copy of the picture.
/// </summary>
public sealed class BraretorRadialBlurFilter : BraretorRegionOperation
{
    /// <param name="amount">The strength of the blur, between 0 and 1.</param>
    /// <param name="mode">Whether the blur zooms or spins.</param>
    /// <param name="center">The centre as fractions of the image size; the middle by default.</param>
    /// <param name="region">The pixels that are blurred; nothing for all of them.</param>
    public BraretorRadialBlurFilter(
        float amount,
        BraretorRadialBlurMode mode = BraretorRadialBlurMode.Zoom,
        PointF? center = null,
        Rectangle? region = null) : base(region)
    {
        if (!float.IsFinite(amount) || amount < 0 || amount > 1)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "The amount must be between 0 and 1.");
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown mode.");
        var centre = center ?? new PointF(0.5f, 0.5f);
        if (!float.IsFinite(centre.X) || !float.IsFinite(centre.Y)
            || centre.X < -1 || centre.X > 2 || centre.Y < -1 || centre.Y > 2)
            throw new ArgumentOutOfRangeException(
                nameof(center), centre, "The centre must lie within one image size of the image, as fractions between -1 and 2.");
        Amount = amount;
        Mode = mode;
        Center = centre;
    }

    /// <summary>The strength of the blur, between 0 and 1.</summary>
    public float Amount { get; }

    /// <summary>Whether the blur zooms or spins.</summary>
    public BraretorRadialBlurMode Mode { get; }

    /// <summary>The centre of the blur, as fractions of the image size.</summary>
    public PointF Center { get; }

    public override string Name => Mode != BraretorRadialBlurMode.Zoom ? "Spin blur" : "Zoom blur";

    public override bool IsIdentity => Amount <= 0;

    /// <summary>
    /// The centre and the amount are relative to the image, so only a region
    /// needs scaling.
    /// </summary>
    public override IBraretorImageOperation ForScale(double scale)
        => scale != 1 && Region.HasValue
            ? new BraretorRadialBlurFilter(Amount, Mode, Center, ScaleRegion(Region, scale))
            : this;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var region = GetRegion(source.Size);
        if (region.Width <= 0 || region.Height <= 0 || IsIdentity)
            return GetMutableCopy(source, context);

        var width = source.Width;
        var height = source.Height;
        var cx = Center.X * width;
        var cy = Center.Y * height;

        // The corner of the region farthest from the centre decides how far
        // the blur travels at most.
        var farthest = 0f;
        // The centre may lie outside the image, so any corner of the region can be the farthest.
        var corners = new[]
        {
            (region.Left, region.Top),
            (region.Right, region.Top),
            (region.Left, region.Bottom),
            (region.Right, region.Bottom),
        };
        foreach (var (cornerX, cornerY) in corners)
        {
            var ox = cornerX - cx;
            var oy = cornerY - cy;
            farthest = MathF.Max(farthest, MathF.Sqrt((ox * ox) + (oy * oy)));
        }

        var spin = Mode == BraretorRadialBlurMode.Spin;
        // The total spread: an angle of up to 45° for a spin, the logarithm
        // of the shrink factor for a zoom (at most to 5 per cent).
        var total = spin ? Amount * MathF.PI / 4 : -MathF.Log(1 - Math.Min(Amount, 0.95f));
        // This is the distance in pixels the outermost point moves: an arc for a spin, the shrink
        // for a zoom. With farthest at 500 and a zoom amount of 0.5, it is 250.
        var travel = spin ? farthest * total : farthest * (1 - MathF.Exp(-total));
        // Passes are chosen so that 4^passes samples land about a pixel apart. A travel of 250
        // gives log₄ 251 ≈ 3.99, so 4 passes and 256 samples, with at least 1 pass and at most 6.
        var passes = Math.Clamp((int)MathF.Ceiling(MathF.Log(Math.Max(2f, travel + 1)) / MathF.Log(4f)), 1, 6);
        var steps = 1;
        for (var p = 0; p < passes; p++)
            steps *= 4;
        // Pass p samples at k·step·4^p for k from 0 to 3. Combined, the passes reach every
        // multiple of step from 0 to steps − 1 exactly once, an even average whose last sample is
        // total. A spin centres k, so its span is total split evenly either side.
        var step = total / (steps - 1);

        var length = width * height * 4;
        var first = ArrayPool<ushort>.Shared.Rent(length);
        var second = ArrayPool<ushort>.Shared.Rent(length);
        try
        {
            // Premultiplied and widened to 16 bits, so the repeated passes
            // lose no visible precision.
            BraretorParallelRows.For(context, 0, height, width, (start, end, band) =>
            {
                for (var y = start; y < end; y++)
                {
                    if ((y & 31) == 0)
                        band.ThrowIfCancellationRequested();
                    var row = source.GetRow(y);
                    var o = y * width * 4;
                    for (var x = 0; x < row.Length; x++, o += 4)
                    {
                        var pixel = row[x];
                        // Multiplying by 257 maps 255 to 65535. R 200 with A 128 gives alpha 32896
                        // and a premultiplied red of 25801.
                        var alpha = pixel.A * 257;
                        first[o] = (ushort)(((pixel.R * alpha) + 127) / 255);
                        first[o + 1] = (ushort)(((pixel.G * alpha) + 127) / 255);
                        first[o + 2] = (ushort)(((pixel.B * alpha) + 127) / 255);
                        first[o + 3] = (ushort)alpha;
                    }
                }
            });
            // Passes write only region pixels but sample outside it, so both buffers must hold the
            // source everywhere.
            Array.Copy(first, second, length);

            var progressPerPass = 1.0 / passes;
            var spread = step;
            for (var pass = 0; pass < passes; pass++, spread *= 4)
            {
                context.ThrowIfCancellationRequested();

                // Four samples per pass, centred on the pixel for a spin and
                // shrinking towards the centre for a zoom.
                var transforms = new Matrix3x2[4];
                for (var k = 0; k < 4; k++)
                {
                    if (spin)
                    {
                        var (sin, cos) = MathF.SinCos((k - 1.5f) * spread);
                        transforms[k] = new Matrix3x2(cos, sin, -sin, cos, 0, 0);
                    }
                    else
                    {
                        transforms[k] = Matrix3x2.CreateScale(MathF.Exp(-k * spread));
                    }
                }

                // The two buffers alternate; each pass reads what the previous one wrote.
                var read = (pass & 1) == 0 ? first : second;
                var write = (pass & 1) == 0 ? second : first;

                BraretorParallelRows.For(context, region.Top, region.Bottom, region.Width * 4L * 4L, (start, end, band) =>
                {
                    for (var y = start; y < end; y++)
                    {
                        if ((y & 31) == 0)
                            band.ThrowIfCancellationRequested();
                        var dy = y + 0.5f - cy;
                        for (var x = region.Left; x < region.Right; x++)
                        {
                            var dx = x + 0.5f - cx;
                            var o = ((y * width) + x) * 4;
                            // A zoom's first sample is the pixel itself.
                            var sum = spin ? Vector4.Zero : Load(read, o);
                            for (var k = spin ? 0 : 1; k < 4; k++)
                            {
                                var m = transforms[k];
                                sum += Sample(
                                    read,
                                    width,
                                    height,
                                    cx + (dx * m.M11) + (dy * m.M21) - 0.5f,
                                    cy + (dx * m.M12) + (dy * m.M22) - 0.5f);
                            }
                            // This averages the four samples, and the added 0.5 rounds before the
                            // cast truncates.
                            write[o] = (ushort)((sum.X * 0.25f) + 0.5f);
                            write[o + 1] = (ushort)((sum.Y * 0.25f) + 0.5f);
                            write[o + 2] = (ushort)((sum.Z * 0.25f) + 0.5f);
                            write[o + 3] = (ushort)((sum.W * 0.25f) + 0.5f);
                        }
                    }
                });
                // The last 5% is left for the write-back, which reports completion.
                context.ReportProgress((pass + 1) * progressPerPass * 0.95);
            }

            // An odd number of passes ends in second, an even number in first.
            var result = (passes & 1) == 0 ? first : second;
            var target = GetMutableCopy(source, context);
            try
            {
                WriteBack(target, result, width, region, context);
                return target;
            }
            catch
            {
                // Only a buffer other than the source is disposed.
                if (!ReferenceEquals(target, source))
                    target.Dispose();
                throw;
            }
        }
        finally
        {
            ArrayPool<ushort>.Shared.Return(first);
            ArrayPool<ushort>.Shared.Return(second);
        }
    }

    /// <summary>Converts the region of the 16-bit premultiplied result back into the image.</summary>
    private static void WriteBack(BraretorImageBuffer target, ushort[] result, int width, Rectangle region, BraretorOperationContext context)
    {
        BraretorParallelRows.For(context, region.Top, region.Bottom, region.Width, (start, end, band) =>
        {
            for (var y = start; y < end; y++)
            {
                var row = target.GetRow(y);
                for (var x = region.Left; x < region.Right; x++)
                {
                    var o = ((y * width) + x) * 4;
                    int alpha = result[o + 3];
                    // A zero alpha maps to transparent, which also avoids dividing by zero.
                    row[x] = alpha == 0
                        ? BraretorRgba32.Transparent
                        : new BraretorRgba32(
                            Unpremultiply(result[o], alpha),
                            Unpremultiply(result[o + 1], alpha),
                            Unpremultiply(result[o + 2], alpha),
                            (byte)((alpha + 128) / 257));
                }
            }
        });
        context.ReportProgress(1);
    }

    private static byte Unpremultiply(int value, int alpha)
        => (byte)Math.Min(255, ((value * 255) + (alpha / 2)) / alpha);

    private static Vector4 Load(ushort[] pixels, int offset)
        => new(pixels[offset], pixels[offset + 1], pixels[offset + 2], pixels[offset + 3]);

    /// <summary>A bilinear sample, with the position clamped to the image.</summary>
    private static Vector4 Sample(ushort[] pixels, int width, int height, float x, float y)
    {
        // Positions outside the image read the nearest edge pixel.
        x = Math.Clamp(x, 0, width - 1);
        y = Math.Clamp(y, 0, height - 1);
        var left = (int)x;
        var top = (int)y;
        var right = Math.Min(left + 1, width - 1);
        var bottom = Math.Min(top + 1, height - 1);
        var fx = x - left;
        var fy = y - top;
        var topRow = top * width;
        var bottomRow = bottom * width;
        var upper = Vector4.Lerp(Load(pixels, (topRow + left) * 4), Load(pixels, (topRow + right) * 4), fx);
        var lower = Vector4.Lerp(Load(pixels, (bottomRow + left) * 4), Load(pixels, (bottomRow + right) * 4), fx);
        return Vector4.Lerp(upper, lower, fy);
    }
}
