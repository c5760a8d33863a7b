/*
 * Builds 256-bucket histograms of red, green, blue, Rec. 709 luminance and alpha over an image
 * region, plus an alpha-weighted average colour. Measure walks the region once on a sampling grid
 * and counts every sample's alpha. It leaves fully transparent samples out of the colour and
 * luminance buckets, so those histograms total only the samples with nonzero alpha.
 * BraretorHistogram answers minimum, maximum, mean and percentile queries by scanning its buckets.
 */
using System;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// A 256-bucket histogram with the questions histograms are actually asked,
/// rather than leaving every caller to re-derive minima and percentiles.
/// </summary>
public sealed class BraretorHistogram
{
    /// <summary>
    /// The bucket index is the channel value 0 to 255; the array passed in is stored as is, not
    /// copied.
    /// </summary>
    private readonly int[] _buckets;

    internal BraretorHistogram(int[] buckets, long total)
    {
        _buckets = buckets;
        // Total comes from the caller rather than being summed from the buckets, and Mean and
        // GetPercentile divide or compare against it.
        Total = total;
    }

    public long Total { get; }

    /// <summary>The darkest bucket holding any samples; 0 for an empty histogram.</summary>
    public int Minimum
    {
        get
        {
            for (var i = 0; i < _buckets.Length; i++)
            {
                if (_buckets[i] > 0)
                {
                    return i;
                }
            }

            return 0;
        }
    }

    public int Maximum
    {
        get
        {
            for (var i = _buckets.Length - 1; i >= 0; i--)
            {
                if (_buckets[i] > 0)
                {
                    return i;
                }
            }

            // An empty histogram reports Maximum 255 but Minimum 0.
            return 255;
        }
    }

    public double Mean
    {
        get
        {
            if (Total == 0)
            {
                return 0;
            }

            double sum = 0;
            for (var i = 0; i < _buckets.Length; i++)
            {
                // Each bucket index is weighted by its count; for example, 10 samples at 0 and 10
                // at 255 with Total 20 give a mean of 127.5.
                sum += (double)_buckets[i] * i;
            }

            return sum / Total;
        }
    }

    /// <summary>
    /// The smallest bucket value that accounts for at least
    /// <paramref name="fraction"/> of the samples — 0.5 is the median.
    /// </summary>
    public int GetPercentile(double fraction)
    {
        if (Total == 0)
        {
            return 0;
        }

        // The target is at least 1, so a fraction of 0 returns the lowest non-empty bucket. For
        // example, Total 10 and fraction 0.5 give a target of 5; with 3 samples at 0 and 4 at 1,
        // the running count reaches 7 at bucket 1.
        var target = Math.Max(1, (long)Math.Ceiling(Total * Math.Clamp(fraction, 0, 1)));
        long running = 0;
        for (var i = 0; i < _buckets.Length; i++)
        {
            running += _buckets[i];
            if (running >= target)
            {
                return i;
            }
        }

        // This is reached only when Total is larger than the sum of the buckets.
        return 255;
    }
}

/// <summary>
/// Histograms and summary figures for an image or a region of one.
/// </summary>
public sealed class BraretorImageStatistics
{
    private readonly BraretorHistogram _alpha;
    private readonly BraretorRgba32 _average;
    private readonly long _opaquePixels;
    private readonly long _totalPixels;

    private BraretorImageStatistics(
        BraretorHistogram red,
        BraretorHistogram green,
        BraretorHistogram blue,
        BraretorHistogram luminance,
        BraretorHistogram alpha,
        BraretorRgba32 average,
        long opaquePixels,
        long totalPixels)
    {
        Red = red;
        Green = green;
        Blue = blue;
        Luminance = luminance;
        _alpha = alpha;
        _average = average;
        _opaquePixels = opaquePixels;
        _totalPixels = totalPixels;
    }

    public BraretorHistogram Red { get; }

    public BraretorHistogram Green { get; }

    public BraretorHistogram Blue { get; }

    public BraretorHistogram Luminance { get; }

    /// <summary>
    /// Samples at most <paramref name="maxSamples"/> pixels by striding
    /// over the region in both directions.
    /// </summary>
    public static BraretorImageStatistics Measure(BraretorImageBuffer image, Rectangle? region = null, int maxSamples = 1_000_000)
    {
        ArgumentNullException.ThrowIfNull(image);

        var area = region ?? image.Bounds;
        area.Intersect(image.Bounds);
        if (area.IsEmptyArea())
        {
            throw new ArgumentException("The region does not intersect the image.", nameof(region));
        }

        var pixels = (long)area.Width * area.Height;
        // For example, 4000 by 3000 pixels with a cap of 1,000,000 gives sqrt(12) truncated to 3,
        // plus 1, for a stride of 4. That samples 1000 by 750, or 750,000 pixels. A cap of zero or
        // less samples every pixel.
        var stride = maxSamples > 0 && pixels > maxSamples ? (int)Math.Sqrt((double)pixels / maxSamples) + 1 : 1;

        var red = new int[256];
        var green = new int[256];
        var blue = new int[256];
        var luminance = new int[256];
        var alpha = new int[256];
        long total = 0;
        long opaque = 0;
        double premultipliedR = 0, premultipliedG = 0, premultipliedB = 0, opacity = 0;

        for (var y = area.Top; y < area.Bottom; y += stride)
        {
            var row = image.GetRow(y);
            for (var x = area.Left; x < area.Right; x += stride)
            {
                var pixel = row[x];
                total++;
                alpha[pixel.A]++;
                // Fully transparent samples count only toward total and the alpha histogram.
                if (pixel.A == 0)
                {
                    continue;
                }

                opaque++;
                red[pixel.R]++;
                green[pixel.G]++;
                blue[pixel.B]++;
                // Rec. 709 luminance, from the straight colour.
                var lum = (int)(0.2126 * pixel.R + 0.7152 * pixel.G + 0.0722 * pixel.B + 0.5);
                // Adding 0.5 before truncating rounds to the nearest value; the three weights sum
                // to 1, so lum stays within 0 to 255.
                luminance[Math.Clamp(lum, 0, 255)]++;

                // Weighting by alpha premultiplies, so faint pixels move the average colour less.
                var weight = pixel.A / 255.0;
                premultipliedR += pixel.R * weight;
                premultipliedG += pixel.G * weight;
                premultipliedB += pixel.B * weight;
                opacity += weight;
            }
        }

        // Dividing by opacity un-premultiplies the colour, while alpha is averaged over all
        // samples including transparent ones. For example, one opaque red sample and one
        // transparent sample give (255, 0, 0, 127), since the byte cast truncates 127.5.
        var average = opacity <= 0
            ? BraretorRgba32.Transparent
            : new BraretorRgba32(
                (byte)Math.Clamp(premultipliedR / opacity, 0, 255),
                (byte)Math.Clamp(premultipliedG / opacity, 0, 255),
                (byte)Math.Clamp(premultipliedB / opacity, 0, 255),
                (byte)Math.Clamp(opacity / total * 255.0, 0, 255));

        // The colour and luminance histograms use the opaque count as Total, while alpha uses
        // every sample.
        return new BraretorImageStatistics(
            new BraretorHistogram(red, opaque),
            new BraretorHistogram(green, opaque),
            new BraretorHistogram(blue, opaque),
            new BraretorHistogram(luminance, opaque),
            new BraretorHistogram(alpha, total),
            average,
            opaque,
            total);
    }
}
