/*
 * Crops an image to a fixed aspect ratio at the position that scores highest. FindCrop fits the
 * largest window of the ratio, then downsamples the source so its longer side is at most
 * AnalysisSize. It scores each pixel of that copy for detail, saturation and skin tone, tries
 * evenly spaced offsets along the axis with slack, and keeps the best total. Apply hands the
 * chosen rectangle to a crop operation, and GetOutputSize reports the fitted window's size without
 * any scanning.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Crops to an aspect ratio at the most interesting place: the largest window of the ratio slides
/// along the free axis and the position whose detail, saturation and skin tones score best wins.
/// </summary>
public sealed class BraretorSmartCropOperation : BraretorImageOperation
{
    public BraretorSmartCropOperation(BraretorAspectRatio ratio, BraretorSmartCropOptions? options = null)
    {
        // A zero or negative side is rejected here.
        if (ratio.Width <= 0d || ratio.Height <= 0d) throw new ArgumentOutOfRangeException(nameof(ratio));
        Ratio = ratio;
        Options = options ?? BraretorSmartCropOptions.Default;
    }

    public BraretorAspectRatio Ratio { get; }

    public BraretorSmartCropOptions Options { get; }

    public override string Name => "Smart crop";

    public override Size GetOutputSize(Size inputSize) => Ratio.FitInside(new Rectangle(Point.Empty, inputSize)).Size;

    /// <summary>The window chosen for <paramref name="source"/>.</summary>
    public Rectangle FindCrop(BraretorImageBuffer source, BraretorOperationContext? context = null)
    {
        context ??= BraretorOperationContext.Default;
        var window = Ratio.FitInside(source.Bounds);
        // A fitted window narrower than the source means the slack is horizontal. Otherwise only
        // vertical offsets are searched.
        var horizontal = window.Width < source.Width;
        var slack = horizontal ? source.Width - window.Width : source.Height - window.Height;
        // When the ratio already matches the image, there is no position to choose and no analysis
        // runs.
        if (slack <= 0) return window;

        // Score a small copy; window positions are mapped to it.
        var scale = Math.Min(1d, Options.AnalysisSize / (double)Math.Max(source.Width, source.Height));
        // Example: a 4000×3000 source with AnalysisSize 256 gives scale 0.064 and a 256×192 copy.
        // Max(1, …) keeps a very thin image at least one pixel on each side.
        var analysisSize = new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
        // A source already at analysis size is cloned, so disposing the copy never touches the
        // caller's buffer. Otherwise a bilinear resample runs with progress reporting turned off.
        using var small = analysisSize == source.Size
            ? source.Clone(context.Allocator)
            : BraretorResizeOperation.Resample(source, analysisSize, BraretorResamplingFilter.Bilinear, context.WithProgress(null));
        var scores = Score(small);
        context.ThrowIfCancellationRequested();

        var steps = Math.Max(1, Options.SearchSteps);
        var best = window;
        var bestScore = double.NegativeInfinity;
        for (var step = 0; step <= steps; step++)
        {
            // Example: slack 100 with 16 steps tries offsets 0, 6, 12, 19, …, 100, so both
            // extremes are always tested. The strict greater-than below keeps the earliest of
            // equal scores.
            var offset = (int)Math.Round(slack * (double)step / steps);
            var candidate = horizontal ? window with { X = offset } : window with { Y = offset };
            var value = Evaluate(scores, small.Width, small.Height, candidate, scale);
            if (value > bestScore)
            {
                bestScore = value;
                best = candidate;
            }
        }

        return best;
    }

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context) =>
        new BraretorCropOperation(FindCrop(source, context)).Apply(source, context);

    private float[] Score(BraretorImageBuffer image)
    {
        var width = image.Width;
        var height = image.Height;
        var result = new float[width * height];
        for (var y = 0; y < height; y++)
        {
            var row = image.GetRow(y);
            for (var x = 0; x < width; x++)
            {
                var p = row[x];
                // Rec. 709 luma weights, normalised to 0..1.
                var luma = (0.2126F * p.R + 0.7152F * p.G + 0.0722F * p.B) / 255F;
                // Detail: the Laplacian of luma against the four neighbours.
                float Luma(int xx, int yy)
                {
                    var q = image.GetRow(Math.Clamp(yy, 0, height - 1))[Math.Clamp(xx, 0, width - 1)];
                    return (0.2126F * q.R + 0.7152F * q.G + 0.0722F * q.B) / 255F;
                }

                // The clamped lookup makes border pixels stand in for their missing neighbours, so
                // edges never read out of range.
                var detail = MathF.Abs(4 * luma - Luma(x - 1, y) - Luma(x + 1, y) - Luma(x, y - 1) - Luma(x, y + 1));
                var max = Math.Max(p.R, Math.Max(p.G, p.B)) / 255F;
                var min = Math.Min(p.R, Math.Min(p.G, p.B)) / 255F;
                var saturation = max <= 0 ? 0 : (max - min) / max;
                // Skin: closeness of the normalised colour to a typical skin chromaticity.
                var length = MathF.Sqrt(p.R * p.R + p.G * p.G + p.B * p.B);
                var skin = 0F;
                if (length > 0)
                {
                    var distance = Vector3.Distance(new Vector3(p.R, p.G, p.B) / length, new Vector3(0.78F, 0.57F, 0.44F));
                    // Skin is 1 at the reference chromaticity and falls to 0 at a distance of
                    // 0.25. Very dark and near-white pixels are excluded by the luma range.
                    skin = Math.Max(0, 1 - distance / 0.25F) * (luma is > 0.2F and < 0.95F ? 1 : 0);
                }

                // Alpha scales the score, so a fully transparent pixel scores 0 and Evaluate skips
                // it.
                result[y * width + x] = (float)(detail * Options.DetailWeight + saturation * Options.SaturationWeight + skin * Options.SkinWeight) * (p.A / 255F);
            }
        }

        return result;
    }

    private double Evaluate(float[] scores, int width, int height, Rectangle window, double scale)
    {
        // The window edges are mapped into analysis coordinates by the same scale used to shrink
        // the copy.
        var left = window.Left * scale;
        var top = window.Top * scale;
        var right = window.Right * scale;
        var bottom = window.Bottom * scale;
        double total = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var score = scores[y * width + x];
                if (score == 0) continue;
                var cx = x + 0.5;
                var cy = y + 0.5;
                // Every scored pixel outside the window counts against it in proportion to
                // EdgePenalty, so a window that leaves more interest out scores lower.
                if (cx < left || cx >= right || cy < top || cy >= bottom)
                {
                    total -= score * Options.EdgePenalty;
                    continue;
                }

                // Composition favours the thirds and shuns the rim.
                var u = (cx - left) / (right - left);
                var v = (cy - top) / (bottom - top);
                // Each factor is 1 on a third line and falls linearly to 0 a third of the window
                // away. At the centre, u = 0.5 gives 0.5 per axis, 0.25 in all.
                var thirds = Math.Max(0, 1 - Math.Min(Math.Abs(u - 1d / 3), Math.Abs(u - 2d / 3)) * 3) * Math.Max(0, 1 - Math.Min(Math.Abs(v - 1d / 3), Math.Abs(v - 2d / 3)) * 3);
                // Example: with CompositionWeight 0.5, a pixel on a thirds intersection counts
                // 1.25 times its score, and one at a corner (thirds 0) counts 0.75 times.
                total += score * (1 + Options.CompositionWeight * (thirds - 0.5));
            }
        }

        return total;
    }

    public override string ToString() => $"SmartCrop({Ratio})";
}
