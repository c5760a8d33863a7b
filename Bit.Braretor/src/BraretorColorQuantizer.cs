namespace Bit.Braretor;

/// <summary>
/// Reduces an image to a bounded palette. The optimised GIF and PNG-8 encoders
/// need this, since both formats carry a palette of at most 256 entries. When
/// any pixel is fully transparent, one entry is reserved for it.
/// </summary>
internal static class BraretorColorQuantizer
{
    /// <summary>
    /// Quantizes with at most <paramref name="maxColors" /> colours and, when
    /// asked, Floyd–Steinberg error diffusion. When the image already fits, it
    /// maps exactly instead.
    /// </summary>
    public static BraretorQuantizedImage Quantize(BraretorImageBuffer image, int maxColors, bool dither, int alphaLevels = 256, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Below two there is nothing to choose between; above 256 the byte indices in the result
        // could not address every entry.
        if (maxColors is < 2 or > 256)
            throw new ArgumentOutOfRangeException(nameof(maxColors), maxColors, "The palette holds between 2 and 256 colours.");
        // Any other value keeps alpha graded; only exactly two levels switch to the opaque-or-hole
        // treatment.
        var binaryAlpha = alphaLevels == 2;

        // An image that already fits keeps its colours exactly and skips the histogram entirely.
        if (TryExact(image, maxColors, binaryAlpha, cancellationToken) is { } exact)
            return exact;

        // A 32x32x32x8 RGBA histogram (18-bit keys) with per-cell channel sums.
        var counts = new int[32 * 32 * 32 * 8];
        var sums = new long[32 * 32 * 32 * 8 * 4];
        var anyTransparent = false;
        for (var y = 0; y < image.Height; y++)
        {
            if ((y & 63) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var row = image.GetRow(y);
            for (var x = 0; x < row.Length; x++)
            {
                var pixel = row[x];
                if (binaryAlpha)
                    pixel = Binarize(pixel);
                // Transparent pixels stay out of the histogram so their arbitrary colour channels
                // cannot pull a box average.
                if (pixel.A == 0)
                {
                    anyTransparent = true;
                    continue;
                }
                // For example (255, 128, 0, 255) gives (31 << 13) | (16 << 8) | (0 << 3) | 7 =
                // 258055.
                var key = Key(pixel);
                counts[key]++;
                var cell = key * 4;
                sums[cell] += pixel.R;
                sums[cell + 1] += pixel.G;
                sums[cell + 2] += pixel.B;
                sums[cell + 3] += pixel.A;
            }
        }

        // One slot goes to the transparent colour whenever any pixel is transparent
        var budget = maxColors - (anyTransparent ? 1 : 0);
        var palette = MedianCut(counts, sums, Math.Max(1, budget));
        if (anyTransparent)
            palette.Insert(0, BraretorRgba32.Transparent);
        var ordered = Order(palette);

        return new BraretorQuantizedImage(ordered, Map(image, ordered, dither, binaryAlpha, cancellationToken), IsExact: false);
    }

    /// <summary>
    /// When the distinct colours fit there is nothing to quantize, and the
    /// round trip is then also exact when the encoder later sorts the palette
    /// itself, as the GIF one always does.
    /// </summary>
    private static BraretorQuantizedImage? TryExact(BraretorImageBuffer image, int maxColors, bool binaryAlpha, CancellationToken cancellationToken)
    {
        var distinct = new Dictionary<uint, int>(maxColors + 1);
        for (var y = 0; y < image.Height; y++)
        {
            if ((y & 63) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var row = image.GetRow(y);
            for (var x = 0; x < row.Length; x++)
            {
                var pixel = Normalize(binaryAlpha ? Binarize(row[x]) : row[x]);
                // Stops at the first colour beyond the limit, so an image with many colours costs
                // only a partial scan.
                if (distinct.TryAdd(pixel.PackedValue, 0) && distinct.Count > maxColors)
                    return null;
            }
        }

        var palette = Order(distinct.Keys.Select(BraretorRgba32.FromPacked).ToList());
        var index = new Dictionary<uint, byte>(palette.Length);
        for (var k = 0; k < palette.Length; k++)
            index[palette[k].PackedValue] = (byte)k;

        // Indices are one byte each, which holds because the palette never exceeds 256 entries.
        var indices = new byte[image.PixelCount];
        for (var y = 0; y < image.Height; y++)
        {
            var row = image.GetRow(y);
            var destination = indices.AsSpan(y * image.Width, image.Width);
            for (var x = 0; x < row.Length; x++)
                destination[x] = index[Normalize(binaryAlpha ? Binarize(row[x]) : row[x]).PackedValue];
        }
        return new BraretorQuantizedImage(palette, indices, IsExact: true);
    }

    /// <summary>
    /// A transparent pixel is one colour however its other channels read. Left
    /// as they are, those channels would survive every encoder that keeps full
    /// alpha, and a PNG palette pairs its entries one to one with its alpha
    /// table, so a different combination would mint a slot of its own.
    /// </summary>
    private static BraretorRgba32 Normalize(BraretorRgba32 pixel)
        => pixel.A == 0 ? BraretorRgba32.Transparent : pixel;

    /// <summary>
    /// At palette sizes this small any translucency reads as a hole, and the
    /// colour of a nearly invisible pixel is noise on which the palette is
    /// then wasted.
    /// </summary>
    private static BraretorRgba32 Binarize(BraretorRgba32 pixel)
        => pixel.A >= 128 ? pixel.WithAlpha(255) : BraretorRgba32.Transparent;

    /// <summary>18 bits: 5 per colour channel and 3 for alpha, matching the histogram cells.</summary>
    private static int Key(BraretorRgba32 pixel)
        => ((pixel.R >> 3) << 13) | ((pixel.G >> 3) << 8) | ((pixel.B >> 3) << 3) | (pixel.A >> 5);

    /// <summary>
    /// Partially transparent entries first. GIF only ever has one transparent
    /// entry, and where several share a colour deeper in the palette it keeps
    /// the earliest; graphics express their translucency through antialiasing,
    /// so they come out nearly exact either way. PNG pairs entries with its
    /// alpha table up to the last transparent one and pads the rest as opaque,
    /// so ordering by alpha keeps its table as short as it can be.
    /// </summary>
    private static BraretorRgba32[] Order(List<BraretorRgba32> palette)
    {
        var indices = new List<BraretorRgba32>();
        indices.AddRange(palette.Where(c => c.A < 255));
        indices.AddRange(palette.Where(c => c.A == 255));
        return [.. indices];
    }

    private sealed class Box
    {
        public required int[] Keys;
        public long Count;
        public int Channel; // 0 R, 1 G, 2 B, 3 A
        public long Score;
    }

    private static List<BraretorRgba32> MedianCut(int[] counts, long[] sums, int colours)
    {
        var keys = new List<int>();
        for (var k = 0; k < counts.Length; k++)
            if (counts[k] > 0)
                keys.Add(k);

        var boxes = new List<Box> { Measure(keys.ToArray(), counts) };
        // The box with the highest score is split next. The score is the weighted widest range
        // times the pixel count, so large, spread-out boxes go first.
        while (boxes.Count < colours)
        {
            var candidate = -1;
            for (var k = 0; k < boxes.Count; k++)
                if (boxes[k].Keys.Length > 1 && (candidate < 0 || boxes[k].Score > boxes[candidate].Score))
                    candidate = k;
            if (candidate < 0)
                break; // every box is a single colour: the image has fewer colours than asked
            var box = boxes[candidate];
            var channel = box.Channel;
            // The tie-break on the key keeps the order, and with it the palette, deterministic for
            // equal components.
            var ordered = box.Keys.OrderBy(k => Component(k, channel)).ThenBy(k => k).ToArray();

            var half = box.Count / 2;
            long running = 0;
            var split = 1;
            // The loop never reaches the last key, so the split lies between 1 and Length - 1 and
            // both halves are non-empty.
            for (var k = 0; k < ordered.Length - 1; k++)
            {
                running += counts[ordered[k]];
                split = k + 1;
                if (running >= half)
                    break;
            }
            boxes[candidate] = Measure(ordered[..split], counts);
            boxes.Add(Measure(ordered[split..], counts));
        }

        var palette = new List<BraretorRgba32>(boxes.Count);
        foreach (var box in boxes)
        {
            long r = 0, g = 0, b = 0, a = 0, total = 0;
            foreach (var key in box.Keys)
            {
                var weight = counts[key];
                var cell = key * 4;
                r += sums[cell];
                g += sums[cell + 1];
                b += sums[cell + 2];
                a += sums[cell + 3];
                total += weight;
            }
            // Rounded mean over the box's pixels: r = 1000 over total = 3 gives (1000 + 1) / 3 =
            // 333. Total is never zero, because only keys with a count enter a box.
            palette.Add(new((byte)((r + total / 2) / total), (byte)((g + total / 2) / total), (byte)((b + total / 2) / total), (byte)((a + total / 2) / total)));
        }
        // Boxes can average to the same colour, and duplicates would waste palette slots.
        return palette.Distinct().ToList();
    }

    private static int Component(int key, int channel) => channel switch
    {
        0 => (key >> 13) & 31,
        1 => (key >> 8) & 31,
        2 => (key >> 3) & 31,
        _ => ((key & 7) * 31) / 7,
    };

    private static Box Measure(int[] keys, int[] counts)
    {
        Span<int> min = [31, 31, 31, 31];
        Span<int> max = [0, 0, 0, 0];
        var total = 0L;
        foreach (var key in keys)
        {
            total += counts[key];
            for (var channel = 0; channel < 4; channel++)
            {
                var value = Component(key, channel);
                if (value < min[channel])
                    min[channel] = value;
                if (value > max[channel])
                    max[channel] = value;
            }
        }
        // The same per-channel weights as the distance in Nearest, so the cut and the mapping
        // agree on which channel matters most.
        Span<int> weight = [3, 4, 2, 3];
        var widest = 0;
        var score = -1;
        for (var channel = 0; channel < 4; channel++)
        {
            var value = (max[channel] - min[channel]) * weight[channel];
            if (value > score)
            {
                widest = channel;
                score = value;
            }
        }
        return new() { Keys = keys, Count = total, Channel = widest, Score = score * total };
    }

    private static byte[] Map(BraretorImageBuffer image, BraretorRgba32[] palette, bool dither, bool binaryAlpha, CancellationToken cancellationToken)
    {
        // The distinct source colours are few, so the search is memoized per
        // 18-bit key. -1: not searched yet
        var memo = new short[32 * 32 * 32 * 8];
        // A short is used instead of a byte so that -1 can mark an unsearched key while all 256
        // indices stay representable.
        Array.Fill(memo, (short)-1);

        // -1 when the palette holds no transparent entry
        var transparent = Array.FindIndex(palette, c => c.A == 0);

        var width = image.Width;
        var height = image.Height;
        var indices = new byte[image.PixelCount];
        var carried = dither ? new float[(width + 2) * 3] : [];
        var next = dither ? new float[(width + 2) * 3] : []; // two padding cells keep the spread in range

        for (var y = 0; y < height; y++)
        {
            if ((y & 31) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var row = image.GetRow(y);
            var destination = indices.AsSpan(y * width, width);
            if (dither)
                Array.Clear(next);
            // Error flows boustrophedon, alternating the scan direction per row
            var reverse = dither && (y & 1) == 1;

            for (var step = 0; step < width; step++)
            {
                var x = reverse ? width - 1 - step : step;
                var source = binaryAlpha ? Binarize(row[x]) : row[x];
                // Transparent source pixels map straight to the transparent entry and carry no
                // error into their neighbours.
                if (source.A == 0 && transparent >= 0)
                {
                    destination[x] = (byte)transparent;
                    continue;
                }

                var pixel = source;
                if (dither)
                {
                    // Column x sits at cell x + 1, so the padding cells absorb the spread from
                    // column 0 leftwards and from the last column rightwards.
                    var offset = (x + 1) * 3;
                    pixel = new(
                        BraretorRgba32.ClampToByte(pixel.R + carried[offset]),
                        BraretorRgba32.ClampToByte(pixel.G + carried[offset + 1]),
                        BraretorRgba32.ClampToByte(pixel.B + carried[offset + 2]),
                        pixel.A);
                }

                var key = Key(pixel);
                // Pixels whose dithered colour shares a key share the chosen entry, which bounds
                // the number of searches at 2^18.
                var index = memo[key];
                if (index < 0)
                    memo[key] = index = (short)Nearest(palette, pixel, binaryAlpha);
                destination[x] = (byte)index;

                if (dither)
                {
                    var chosen = palette[index];
                    // Only the colour error is diffused; alpha is left as the source has it.
                    float dr = pixel.R - chosen.R;
                    float dg = pixel.G - chosen.G;
                    float db = pixel.B - chosen.B;
                    // Forward follows the scan direction, so on reversed rows the 7/16 share still
                    // goes to the next pixel to be visited.
                    var ahead = reverse ? -1 : 1;
                    Spread(carried, x + 1 + ahead, dr, dg, db, 7f / 16);
                    Spread(next, x + 1 - ahead, dr, dg, db, 3f / 16);
                    Spread(next, x + 1, dr, dg, db, 5f / 16);
                    Spread(next, x + 1 + ahead, dr, dg, db, 1f / 16);
                }
            }
            if (dither)
                (carried, next) = (next, carried);
        }
        return indices;
    }

    private static void Spread(float[] errors, int column, float dr, float dg, float db, float share)
    {
        var offset = column * 3;
        errors[offset] += dr * share;
        errors[offset + 1] += dg * share;
        errors[offset + 2] += db * share;
    }

    private static int Nearest(BraretorRgba32[] palette, BraretorRgba32 pixel, bool opaqueOnly)
    {
        var best = 0;
        var bestDistance = long.MaxValue;
        for (var k = 0; k < palette.Length; k++)
        {
            var entry = palette[k];
            // With binarized alpha a pixel reaches the search only when it is
            // opaque, so the transparent entry is never a candidate
            if (opaqueOnly && entry.A == 0)
                continue;
            var dr = pixel.R - entry.R;
            var dg = pixel.G - entry.G;
            var db = pixel.B - entry.B;
            var da = pixel.A - entry.A;
            var distance = 3L * dr * dr + 4L * dg * dg + 2L * db * db + 4L * da * da;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = k;
            }
        }
        return best;
    }
}
