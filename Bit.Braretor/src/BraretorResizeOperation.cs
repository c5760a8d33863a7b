/*
 * Computes where a scaled copy of the input sits on an output canvas, and builds it. GetPlacement
 * drives GetOutputSize, GetTransform and Apply, so all three agree on sizes. Apply resamples only
 * when the placed size differs from the input. It then either returns a copy or pastes the scaled
 * pixels onto a canvas filled with the background. Resample does a horizontal and then a vertical
 * pass using per-pixel weight tables from Weights.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Scales the image to a box. A missing width or height follows from the other and the aspect
/// ratio. Resampling is separable and premultiplied, so transparent pixels bleed no colour.
/// </summary>
public sealed class BraretorResizeOperation : BraretorImageOperation, IBraretorGeometricOperation
{
    public BraretorResizeOperation(
        int? width,
        int? height,
        BraretorResizeMode mode = BraretorResizeMode.Fit,
        BraretorResamplingFilter filter = BraretorResamplingFilter.Auto,
        BraretorAnchor anchor = BraretorAnchor.Center,
        BraretorRgba32 background = default)
    {
        if (width is null && height is null) throw new ArgumentException("A resize needs a width or a height.");
        if (width is <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height is <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        Width = width;
        Height = height;
        Mode = mode;
        Filter = filter;
        Anchor = anchor;
        Background = background;
    }

    public int? Width { get; }

    public int? Height { get; }

    public BraretorResizeMode Mode { get; }

    public BraretorResamplingFilter Filter { get; }

    public BraretorAnchor Anchor { get; }

    public BraretorRgba32 Background { get; }

    public override string Name => "Resize";

    /// <summary>The scaled image's size and where it lies on the output canvas.</summary>
    public (Rectangle Placement, Size Output) GetPlacement(Size input)
    {
        double w = input.Width, h = input.Height;
        // A missing side keeps the aspect ratio: a 400×300 input given only width 200 gets height
        // round(300 × 200 / 400) = 150, and never less than 1.
        var boxW = Width ?? Math.Max(1, (int)Math.Round(w * Height!.Value / h));
        var boxH = Height ?? Math.Max(1, (int)Math.Round(h * Width!.Value / w));
        var box = new Size(boxW, boxH);
        Size Scaled(double s) => new(Math.Max(1, (int)Math.Round(w * s)), Math.Max(1, (int)Math.Round(h * s)));
        switch (Mode)
        {
            case BraretorResizeMode.Stretch:
                return (new Rectangle(Point.Empty, box), box);
            case BraretorResizeMode.Fill:
            {
                // Fill covers the box: 400×300 into 200×200 uses max(0.5, 0.667) and gives
                // 267×200, which overflows the box and is clipped in Apply.
                var scaled = Scaled(Math.Max(boxW / w, boxH / h));
                return (Anchor.Place(scaled, box), box);
            }
            case BraretorResizeMode.Pad:
            {
                // Pad fits the image inside the box at the smaller factor and leaves the rest as
                // background.
                var scaled = Scaled(Math.Min(boxW / w, boxH / h));
                return (Anchor.Place(scaled, box), box);
            }
            case BraretorResizeMode.Max:
            {
                // Max only shrinks, and the output is the scaled size with no padding.
                var scaled = Scaled(Math.Min(1, Math.Min(boxW / w, boxH / h)));
                return (new Rectangle(Point.Empty, scaled), scaled);
            }
            default:
            {
                // In Fit mode, a box with only one side given already has the input's aspect
                // ratio. Otherwise the image fits inside the box and the output shrinks to the
                // scaled size.
                var scaled = Width is null || Height is null ? box : Scaled(Math.Min(boxW / w, boxH / h));
                return (new Rectangle(Point.Empty, scaled), scaled);
            }
        }
    }

    public override bool IsIdentity => false;

    public override Size GetOutputSize(Size inputSize) => GetPlacement(inputSize).Output;

    public Matrix3x2? GetTransform(Size inputSize)
    {
        var (placement, _) = GetPlacement(inputSize);
        // Maps input coordinates to output coordinates: scale to the placed size, then move to the
        // placement's offset.
        return Matrix3x2.CreateScale(placement.Width / (float)inputSize.Width, placement.Height / (float)inputSize.Height)
            * Matrix3x2.CreateTranslation(placement.X, placement.Y);
    }

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var (placement, output) = GetPlacement(source.Size);
        if (placement.Size == source.Size && output == source.Size) return GetMutableCopy(source, context);
        // Nothing is resampled when only the position changes. The using disposes the resampled
        // buffer on return, which is why the direct path below clones it instead of returning it.
        using var scaled = placement.Size == source.Size ? null : Resample(source, placement.Size, Filter, context);
        var image = scaled ?? source;
        if (placement.Location == Point.Empty && placement.Size == output)
        {
            if (scaled is null) return GetMutableCopy(source, context);
            var copy = image.Clone(context.Allocator);
            copy.Metadata = source.Metadata;
            return copy;
        }

        // Fill crops and Pad letterboxes: place the scaled image on a canvas of the box.
        var result = context.Allocate(output.Width, output.Height, Background.A == 0);
        result.Metadata = source.Metadata;
        if (Background.A != 0) result.Fill(Background);
        // Intersecting clips Fill's overflow. Output row y reads scaled row y − placement.Y,
        // starting at column area.Left − placement.X.
        var area = Rectangle.Intersect(placement, new Rectangle(Point.Empty, output));
        for (var y = area.Top; y < area.Bottom; y++)
        {
            image.GetRow(y - placement.Y).Slice(area.Left - placement.X, area.Width).CopyTo(result.GetRow(y).Slice(area.Left));
        }

        return result;
    }

    public override IBraretorImageOperation ForScale(double scale)
    {
        if (scale == 1) return this;
        // Each given side is scaled and rounded, never below 1, and a missing side stays missing.
        int? Scale(int? v) => v is { } value ? Math.Max(1, (int)Math.Round(value * scale)) : null;
        return new BraretorResizeOperation(Scale(Width), Scale(Height), Mode, Filter, Anchor, Background);
    }

    public override string ToString() => $"Resize({Width?.ToString() ?? "auto"}x{Height?.ToString() ?? "auto"}, {Mode})";

    /// <summary>Resamples the whole image to <paramref name="size"/> with a separable filter.</summary>
    internal static BraretorImageBuffer Resample(BraretorImageBuffer source, Size size, BraretorResamplingFilter filter, BraretorOperationContext context)
    {
        if (filter == BraretorResamplingFilter.Auto)
        {
            // Shrinking on either axis picks Lanczos3; otherwise Bicubic is used.
            filter = size.Width < source.Width || size.Height < source.Height ? BraretorResamplingFilter.Lanczos3 : BraretorResamplingFilter.Bicubic;
        }

        var columns = Weights(source.Width, size.Width, filter);
        var rows = Weights(source.Height, size.Height, filter);
        // Horizontal pass into a float buffer (premultiplied), then the vertical pass into the result.
        var temp = new Vector4[source.Height * size.Width];
        var outWidth = size.Width;
        // Each band allocates its own line buffer, so parallel bands share only temp, where each
        // writes different rows.
        BraretorParallelRows.For(context, 0, source.Height, outWidth * 4L, (top, bottom, band) =>
        {
            var line = new Vector4[source.Width];
            for (var y = top; y < bottom; y++)
            {
                if (((y - top) & 31) == 0) band.ThrowIfCancellationRequested();
                BraretorPixelRows.LoadPremultiplied(source.GetRow(y), line);
                var target = temp.AsSpan(y * outWidth, outWidth);
                for (var x = 0; x < outWidth; x++)
                {
                    var (start, weights) = columns[x];
                    var sum = Vector4.Zero;
                    // The taps begin at start and are already normalised, so the sum is a weighted
                    // mean.
                    for (var i = 0; i < weights.Length; i++) sum += line[start + i] * weights[i];
                    target[x] = sum;
                }
            }
        });

        var result = context.Allocate(size.Width, size.Height);
        result.Metadata = source.Metadata;
        BraretorParallelRows.For(context, 0, size.Height, outWidth * 4L, (top, bottom, band) =>
        {
            var line = new Vector4[outWidth];
            for (var y = top; y < bottom; y++)
            {
                if (((y - top) & 31) == 0) band.ThrowIfCancellationRequested();
                var (start, weights) = rows[y];
                Array.Clear(line);
                for (var i = 0; i < weights.Length; i++)
                {
                    var w = weights[i];
                    var sourceRow = temp.AsSpan((start + i) * outWidth, outWidth);
                    for (var x = 0; x < outWidth; x++) line[x] += sourceRow[x] * w;
                }

                for (var x = 0; x < outWidth; x++)
                {
                    // Negative filter lobes can push values outside 0..1 or colour above alpha.
                    // Clamping colour to alpha keeps the premultiplied pixel valid for
                    // unpremultiplying.
                    var v = Vector4.Clamp(line[x], Vector4.Zero, Vector4.One);
                    line[x] = new Vector4(MathF.Min(v.X, v.W), MathF.Min(v.Y, v.W), MathF.Min(v.Z, v.W), v.W);
                }

                BraretorPixelRows.StoreUnpremultiplied(line, result.GetRow(y));
            }
        });
        context.ReportProgress(1);
        return result;
    }

    private static (int Start, float[] Weights)[] Weights(int sourceLength, int targetLength, BraretorResamplingFilter filter)
    {
        var (radius, kernel) = filter switch
        {
            BraretorResamplingFilter.Nearest => (0.5, (Func<double, double>)(static t => t >= -0.5 && t < 0.5 ? 1 : 0)),
            BraretorResamplingFilter.Bilinear => (1.0, static t => Math.Max(0, 1 - Math.Abs(t))),
            BraretorResamplingFilter.Bicubic => (2.0, static t => BraretorWarp.Cubic((float)t)),
            _ => (3.0, static t => Lanczos(t, 3)),
        };
        var ratio = (double)sourceLength / targetLength;
        // When shrinking, the kernel widens so every source pixel contributes.
        var scale = Math.Max(1, ratio);
        var support = radius * scale;
        var result = new (int, float[])[targetLength];
        for (var i = 0; i < targetLength; i++)
        {
            // The centre of target pixel i in source coordinates; source pixel j is centred at j +
            // 0.5.
            var centre = (i + 0.5) * ratio;
            var start = Math.Max(0, (int)Math.Floor(centre - support));
            // Shrinking 400 to 100 with Lanczos3 gives ratio 4 and support 12, so pixel 0 has
            // centre 2 and taps 0 to 13, cut at the left edge.
            var end = Math.Min(sourceLength, (int)Math.Ceiling(centre + support));
            var weights = new float[Math.Max(1, end - start)];
            double total = 0;
            for (var j = start; j < end; j++)
            {
                var w = kernel((j + 0.5 - centre) / scale);
                weights[j - start] = (float)w;
                total += w;
            }

            if (total == 0)
            {
                // Nearest at an exact half: take the closest pixel.
                start = Math.Clamp((int)centre, 0, sourceLength - 1);
                weights = [1F];
            }
            else
            {
                // Dividing by the total makes the taps sum to 1, even where an edge cut the kernel
                // short.
                for (var k = 0; k < weights.Length; k++) weights[k] = (float)(weights[k] / total);
            }

            result[i] = (start, weights);
        }

        return result;
    }

    /// <summary>
    /// The Lanczos window sinc(t)·sinc(t/a), written as a·sin(πt)·sin(πt/a)/(πt)², which is zero
    /// from |t| = a outward.
    /// </summary>
    private static double Lanczos(double t, int a)
    {
        if (t == 0) return 1;
        if (Math.Abs(t) >= a) return 0;
        var x = Math.PI * t;
        return a * Math.Sin(x) * Math.Sin(x / a) / (x * x);
    }
}
