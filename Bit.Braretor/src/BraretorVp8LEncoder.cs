namespace Bit.Braretor;

/// <summary>
/// Writes the VP8L bit stream that sits inside a WebP file chunk, and the
/// headerless VP8L payload of an alpha chunk.  Bits are written least
/// significant first, and the transforms, predictors and distance codes
/// are the ones BraretorVp8LDecoder reads back.
/// </summary>
internal static partial class BraretorVp8LEncoder
{
    /// <summary>
    /// Encodes the image as a VP8L bit stream, header included.
    /// </summary>
    public static byte[] Encode(BraretorImageBuffer image, bool hasAlpha, CancellationToken ct)
    {
        var width = image.Width;
        var height = image.Height;
        // The long cast keeps width times height from overflowing int before the array is sized;
        // indexing below still uses int.
        var argb = new uint[(long)width * height];
        for (var y = 0; y < height; y++)
        {
            var row = image.GetRow(y);
            for (var x = 0; x < width; x++)
            {
                var p = row[x];
                // Packed as ARGB with alpha in the top byte, which is the order every later step
                // and the channel split in Walk rely on.
                argb[y * width + x] = ((uint)p.A << 24) | ((uint)p.R << 16) | ((uint)p.G << 8) | p.B;
            }
        }

        var bw = new BitWriter(Math.Max(1024, argb.Length));
        bw.Write(0x2f, 8);                          // signature
        // Width and height are stored minus one in 14 bits each, so each side must be 1..16384.
        bw.Write((uint)(width - 1), 14);
        bw.Write((uint)(height - 1), 14);
        bw.Write(hasAlpha ? 1u : 0u, 1);            // alpha_is_used, only a hint
        bw.Write(0, 3);                             // version

        EncodeImageStream(bw, argb, width, height, isAlpha: false, ct);
        return bw.Finish();
    }

    /// <summary>
    /// Encodes an alpha plane as a VP8L stream without header.  The alpha
    /// values are carried in the green channel, and no subtract green or
    /// predictor transform is applied to them.
    /// </summary>
    public static byte[] EncodeAlpha(ReadOnlySpan<byte> alpha, int width, int height, CancellationToken ct)
    {
        var argb = new uint[(long)width * height];
        for (var i = 0; i < argb.Length; i++)
        {
            argb[i] = (uint)alpha[i] << 8;          // alpha where green was
        }

        // Alpha planes usually compress well, so the first buffer guess is an eighth of the pixel
        // count; the writer grows if needed.
        var bw = new BitWriter(Math.Max(256, argb.Length / 8));
        EncodeImageStream(bw, argb, width, height, isAlpha: true, ct);
        return bw.Finish();
    }

    private static void EncodeImageStream(BitWriter bw, uint[] argb, int width, int height, bool isAlpha, CancellationToken ct)
    {
        // An image with few enough colours is written as palette indices
        // and ends here.
        var palette = FindPalette(argb, isAlpha ? 16 : 256);
        if (palette != null)
        {
            var (indexed, packedWidth) = ApplyPalette(bw, argb, width, height, palette, ct);
            bw.Write(0, 1);                         // none: the end of the transforms
            WriteEntropyCodedImage(bw, indexed, packedWidth, height, isMain: true, ct);
            return;
        }

        // Alpha planes skip subtract green and the predictor, so only the palette or the plain
        // entropy image applies to them.
        if (!isAlpha)
        {
            bw.Write(1, 1);                         // a transform follows
            bw.Write(2, 2);                         // subtract green
            SubtractGreen(argb);
            bw.Write(1, 1);                         // a transform follows
            bw.Write(0, 2);                         // predictor
            bw.Write(2, 3);                         // 16x16 blocks
            var modes = ApplyPredictor(argb, width, height, ct);
            // The predictor sub-image has one mode pixel per 16x16 block, so its size is the image
            // size rounded up by 4 bits; 33 by 20 gives 3 by 2.
            WriteEntropyCodedImage(bw, modes, DivRoundUp(width, 4), DivRoundUp(height, 4), isMain: false, ct);
        }

        bw.Write(0, 1);                             // none: the end of the transforms
        WriteEntropyCodedImage(bw, argb, width, height, isMain: true, ct);
    }

    /// <summary>
    /// Divides by 2^bits, rounding up: DivRoundUp(33, 4) is 3.
    /// </summary>
    private static int DivRoundUp(int value, int bits) => (value + (1 << bits) - 1) >> bits;

    /// <summary>
    /// The colours in the image, sorted, or null if there are more than the
    /// limit.  The search stops as soon as the limit is passed.
    /// </summary>
    private static uint[]? FindPalette(uint[] argb, int limit)
    {
        var colours = new HashSet<uint>();
        // Starts as the bitwise complement of the first pixel so it differs from it and the first
        // pixel is never skipped; an empty array would throw here.
        var previous = ~argb[0];
        foreach (var p in argb)
        {
            // Runs of the same colour skip the hash set lookup.
            if (p == previous)
            {
                continue;
            }
            previous = p;
            if (colours.Add(p) && colours.Count > limit)
            {
                return null;
            }
        }
        var palette = colours.ToArray();
        Array.Sort(palette);
        return palette;
    }

    /// <summary>
    /// The palette transform: the colours as deltas in a (count x 1)
    /// sub-image, and an index per pixel in green.  Returns the indexed
    /// image and its width once the pixels have been packed, which is what
    /// the transform specifies rather than the image width.
    /// </summary>
    private static (uint[] Indexed, int Width) ApplyPalette(BitWriter bw, uint[] argb, int width, int height, uint[] palette, CancellationToken ct)
    {
        bw.Write(1, 1);                             // a transform follows
        bw.Write(3, 2);                             // colour indexing
        // The count minus one must fit in 8 bits, which the limit of 256 colours in FindPalette
        // keeps.
        bw.Write((uint)(palette.Length - 1), 8);

        var deltas = new uint[palette.Length];
        // The first entry is stored as is and each later one as the difference from the one
        // before, which sorting keeps small.
        deltas[0] = palette[0];
        for (var i = 1; i < palette.Length; i++)
        {
            // As the decoder reads them: AddPixels is mod 256 per channel.
            deltas[i] = BraretorVp8LDecoder.SubtractPixels(palette[i], palette[i - 1]);
        }
        WriteEntropyCodedImage(bw, deltas, palette.Length, 1, isMain: false, ct);

        var index = new Dictionary<uint, int>(palette.Length);
        for (var i = 0; i < palette.Length; i++)
        {
            index[palette[i]] = i;
        }

        // With at most 16, 4 or 2 colours, two, four or eight indices are
        // packed into one pixel, and the packed width is what the entropy
        // stream then has to carry.
        var pack = palette.Length > 16 ? 0 : palette.Length > 4 ? 1 : palette.Length > 2 ? 2 : 3;
        // Eight pixels of a two-colour image go into one packed pixel, so a width of 10 becomes 2.
        var packedWidth = DivRoundUp(width, pack);
        var packed = new uint[(long)packedWidth * height];
        var bits = 8 >> pack;                       // bits per index: 8, 4, 2 or 1
        var perPixel = 1 << pack;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var ix = (uint)index[argb[y * width + x]];
                // Indices are packed low bits first into the green byte; with four bits each, x =
                // 3 lands in bits 4..7 of pixel 1.
                packed[y * packedWidth + x / perPixel] |= ix << ((x % perPixel) * bits) << 8;
            }
        }
        for (var i = 0; i < packed.Length; i++)
        {
            packed[i] |= 0xff000000;                // alpha opaque, red zero
        }
        return (packed, packedWidth);
    }

    /// <summary>
    /// Subtract green in place: red and blue take green off themselves,
    /// and green and alpha are untouched.  The decoder adds it back.
    /// </summary>
    private static void SubtractGreen(uint[] argb)
    {
        // Runs before the predictor, so the predictor and its decoder inverse both see the
        // green-subtracted values.
        for (var i = 0; i < argb.Length; i++)
        {
            var p = argb[i];
            var g = (p >> 8) & 0xFF;
            // (A, R - G, G, B - G), each difference reduced mod 256 within
            // its own byte.
            argb[i] = (p & 0xFF00FF00u)
                | (((p | 0xFF00FF00u) - ((g << 16) | g)) & 0x00FF00FFu);
        }
    }

    /// <summary>
    /// Picks a predictor and rewrites the pixels as residuals from it.
    ///
    /// The mode for each 16x16 block is the one of the fourteen whose
    /// residuals in that block need the fewest bits by the Shannon
    /// estimate of each byte lane's histogram.
    /// </summary>
    private static uint[] ApplyPredictor(uint[] argb, int width, int height, CancellationToken ct)
    {
        var w = DivRoundUp(width, 4);
        var h = DivRoundUp(height, 4);
        // Sized by the 4-bit block shift written in EncodeImageStream, so each entry matches one
        // 16-pixel block below.
        var modes = new uint[w * h];

        const int block = 16;                       // per axis
        var counts = new int[256 * 4];              // one histogram per byte lane of the residual

        for (var by = 0; by < h; by++)
        {
            ct.ThrowIfCancellationRequested();
            for (var bx = 0; bx < w; bx++)
            {
                var best = 0;
                var bestBits = double.MaxValue;
                // Each mode is scored on the original pixels, since residuals are only written
                // after every block has a mode.
                for (var mode = 0; mode < 14; mode++)
                {
                    Array.Clear(counts);
                    var y0 = by * block;
                    var x0 = bx * block;
                    for (var y = y0; y < Math.Min(height, y0 + block); y++)
                    {
                        for (var x = x0; x < Math.Min(width, x0 + block); x++)
                        {
                            var residual = BraretorVp8LDecoder.SubtractPixels(
                                argb[y * width + x], Predict(argb, width, x, y, mode));
                            counts[residual >>> 24]++;
                            counts[256 + ((residual >>> 16) & 0xFF)]++;
                            counts[512 + ((residual >>> 8) & 0xFF)]++;
                            counts[768 + (residual & 0xFF)]++;
                        }
                    }
                    var bits = 0.0;
                    for (var lane = 0; lane < 4; lane++)
                    {
                        bits += ShannonBits(counts.AsSpan(lane * 256, 256));
                    }
                    if (bits < bestBits)
                    {
                        bestBits = bits;
                        best = mode;
                    }
                }

                modes[by * w + bx] = 0xFF000000u | ((uint)best << 8);
            }
        }

        // Going backwards means each pixel's left and upper neighbours are still the original
        // values when it is predicted, as the decoder will have them.
        for (var y = height - 1; y >= 0; y--)       // bottom-right back to front, before the pixels change
        {
            for (var x = width - 1; x >= 0; x--)
            {
                // The mode sits in the green byte of the mode pixel; x >> 4 and y >> 4 pick its
                // block.
                var mode = (int)(modes[(y >> 4) * w + (x >> 4)] >> 8) & 0xF;
                var i = y * width + x;
                argb[i] = BraretorVp8LDecoder.SubtractPixels(argb[i], Predict(argb, width, x, y, mode));
            }
        }
        return modes;
    }

    private static uint Predict(uint[] argb, int width, int x, int y, int mode)
    {
        var i = y * width + x;
        // The first row and column ignore the mode: the first pixel predicts opaque black, the
        // rest of row 0 the left pixel, and column 0 the pixel above.
        if (y == 0)
        {
            return x == 0 ? 0xFF000000u : argb[i - 1];
        }
        if (x == 0)
        {
            return argb[i - width];
        }
        // Same left/top/topright/topLeft definitions as the decoder.
        return BraretorVp8LDecoder.Predict(mode, argb[i - 1], argb[i - width],
            argb[i - width + 1], argb[i - width - 1]);
    }

    /// <summary>
    /// The number of bits Shannon's theorem says a histogram needs:
    /// n log2 n - sum n_i log2 n_i.  A histogram with one symbol costs
    /// zero.
    /// </summary>
    private static double ShannonBits(ReadOnlySpan<int> histogram)
    {
        long total = 0;
        foreach (var c in histogram)
        {
            total += c;
        }
        if (total == 0)
        {
            return 0;
        }
        var bits = 0.0;
        var logTotal = Math.Log2(total);
        foreach (var c in histogram)
        {
            if (c > 0)
            {
                // Each occurrence costs log2(total / c) bits; 4 of 8 cost 1 bit each.
                bits += c * (logTotal - Math.Log2(c));
            }
        }
        return bits;
    }

    /// <summary>
    /// Writes the entropy-coded part of a VP8L stream: the colour cache
    /// choice, the meta prefix flag, and the five prefix codes with the
    /// pixels coded under them.  The decoder reads this the same way.
    /// </summary>
    private static void WriteEntropyCodedImage(BitWriter bw, uint[] pixels, int width, int height, bool isMain, CancellationToken ct)
    {
        var tokens = FindBackReferences(pixels, width, ct);
        // The cache size is chosen from the same tokens that are written, so its cost estimate
        // matches the real stream.
        var cacheBits = ChooseCacheBits(tokens, pixels, ct);

        bw.Write(cacheBits > 0 ? 1u : 0u, 1);
        if (cacheBits > 0)
        {
            bw.Write((uint)cacheBits, 4);
        }
        if (isMain)
        {
            bw.Write(0, 1);                         // no meta prefix: one image
        }

        var cacheSize = cacheBits > 0 ? 1 << cacheBits : 0;
        // Green plus 24 length codes plus cache indices, red, blue, alpha, then 40 distance codes.
        var sizes = new[] { 280 + cacheSize, 256, 256, 256, 40 };
        var histograms = new int[5][];
        for (var i = 0; i < 5; i++)
        {
            histograms[i] = new int[sizes[i]];
        }

        var distances = new DistanceCodes(width);
        ct.ThrowIfCancellationRequested();
        // The first pass only counts symbols; the codes built from those counts are then used by
        // the second pass to write the same sequence.
        Walk(tokens, pixels, cacheBits, distances, histograms, codes: null, bw: null);

        var codes = new PrefixCode[5];
        for (var i = 0; i < 5; i++)
        {
            codes[i] = PrefixCode.Build(histograms[i], maxLength: 15);
            codes[i].Write(bw);
        }

        ct.ThrowIfCancellationRequested();
        Walk(tokens, pixels, cacheBits, distances, histograms: null, codes, bw);
    }

    /// <summary>
    /// Replays the image in the same order the decoder decodes it, either
    /// counting symbols into histograms or writing them with their codes.
    /// </summary>
    private static void Walk(List<Token> tokens, uint[] pixels, int cacheBits, DistanceCodes distances,
        int[][]? histograms, PrefixCode[]? codes, BitWriter? bw)
    {
        var cache = cacheBits > 0 ? new uint[1 << cacheBits] : null;
        var shift = 32 - cacheBits;

        void Literals(int from, int to)
        {
            for (var i = from; i < to; i++)
            {
                var p = pixels[i];
                if (cache != null)
                {
                    // Cache key is the top cacheBits bits of the hashed colour, the same hash the
                    // decoder uses to fill its cache.
                    var key = (int)((0x1E35A7BDu * p) >>> shift);
                    if (cache[key] == p)
                    {
                        // A hit is written as one green-alphabet symbol above 280 in place of four
                        // channel symbols.
                        Symbol(0, 280 + key);
                        continue;
                    }
                    cache[key] = p;
                }
                // Channels go out in the order green, red, blue, alpha.
                Symbol(0, (int)((p >> 8) & 0xFF));
                Symbol(1, (int)((p >> 16) & 0xFF));
                Symbol(2, (int)(p & 0xFF));
                Symbol(3, (int)(p >> 24));
            }
        }

        void Symbol(int code, int symbol)
        {
            if (histograms != null)
            {
                histograms[code][symbol]++;
            }
            else
            {
                codes![code].WriteSymbol(bw!, symbol);
            }
        }

        var pos = 0;
        foreach (var token in tokens)
        {
            Literals(pos, pos + token.Literals);
            pos += token.Literals;

            var (lengthSymbol, lengthExtra, lengthValue) = PrefixEncode(token.Length);
            Symbol(0, 256 + lengthSymbol);
            bw?.Write((uint)lengthValue, lengthExtra);
            var (distanceSymbol, distanceExtra, distanceValue) = PrefixEncode(distances.ToCode(token.Distance));
            Symbol(4, distanceSymbol);
            bw?.Write((uint)distanceValue, distanceExtra);

            if (cache != null)
            {
                // Copied pixels also go into the cache so it stays in step with the decoder, which
                // inserts every decoded pixel.
                for (var i = 0; i < token.Length; i++)
                {
                    var p = pixels[pos + i];
                    cache[(int)((0x1E35A7BDu * p) >>> shift)] = p;
                }
            }
            pos += token.Length;
        }
        Literals(pos, pixels.Length);
    }

    /// <summary>
    /// 1, 2, 3 and 4 are symbols 0..3 with no extra bits; beyond that the
    /// symbol names the high bit and the bit below it, and the rest of the
    /// value goes out raw.
    /// </summary>
    private static (int Symbol, int ExtraBits, int ExtraValue) PrefixEncode(int value)
    {
        if (value <= 4)
        {
            // Values 1..4 are symbols 0..3 with no extra bits.
            return (value - 1, 0, 0);
        }
        var v = value - 1;
        var highestBit = 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)v);
        var secondBit = (v >> (highestBit - 1)) & 1;
        var extraBits = highestBit - 1;
        // For 5, v = 4 gives high bit 2 and second bit 0, so symbol 4 and one extra bit with value
        // 0.
        return (2 * highestBit + secondBit, extraBits, v & ((1 << extraBits) - 1));
    }

    /// <summary>
    /// Greedy back-reference search.  At each position the distance of one
    /// pixel and of one row are tried, then up to 48 earlier positions that
    /// start with the same pixel pair, found on a hash chain.  The longest
    /// match of at least three pixels is taken; otherwise the pixel stays a
    /// literal.
    /// </summary>
    private static List<Token> FindBackReferences(uint[] pixels, int width, CancellationToken ct)
    {
        var length = pixels.Length;
        var tokens = new List<Token>();
        if (length < 4)
        {
            return tokens;
        }

        // Hash table bits grow with the pixel count and stop at 18.
        var hashBits = Math.Min(18, System.Numerics.BitOperations.Log2((uint)(length - 1)) + 1);
        var head = new int[1 << hashBits];
        Array.Fill(head, -1);
        // next[p] links each position to the earlier one with the same hash, making a chain that
        // runs back through older positions.
        var next = new int[length];

        // The largest distance the search goes back.
        const int windowSize = (1 << 20) - 120;     // 1048456

        var pos = 0;
        var pendingLiterals = 0;

        while (pos < length)
        {
            if ((pos & 0xFFFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            var bestLength = 0;
            var bestDistance = 0;

            // libwebp's kMaxLength, which also keeps the length's prefix
            // code within the 24 match-length symbols.
            var limit = Math.Min(4096, length - pos);

            void Try(int distance)
            {
                if (distance > pos || distance <= 0)
                {
                    return;
                }
                var start = pos - distance;
                // A longer match must also equal the pixel at the current best length, so this
                // check drops most candidates with one compare.
                if (bestLength > 0 && bestLength < limit && pixels[start + bestLength] != pixels[pos + bestLength])
                {
                    return;                         // cannot beat it without matching the extra pixel
                }
                var l = 0;
                while (l < limit && pixels[start + l] == pixels[pos + l])
                {
                    l++;
                }
                if (l > bestLength)
                {
                    bestLength = l;
                    bestDistance = distance;
                }
            }

            if (limit >= 3)
            {
                Try(1);
                // A distance of one row needs a full row behind the position.
                if (width < pos)
                {
                    // One row up.
                    Try(width);
                }

                if (pos + 1 < length)
                {
                    var chain = head[Hash(pixels[pos], pixels[pos + 1], hashBits)];
                    var checks = 48;
                    while (chain >= 0 && checks-- > 0 && bestLength < limit)
                    {
                        var distance = pos - chain;
                        if (distance > windowSize)
                        {
                            break;
                        }
                        Try(distance);
                        chain = next[chain];
                    }
                }
            }

            // The skip count only applies once a match has been taken: the
            // literal path searches at each position as it is reached.
            var skip = bestLength >= 3 ? bestLength : 1;

            if (bestLength >= 3)
            {
                tokens.Add(new Token(pendingLiterals, bestLength, bestDistance));
                pendingLiterals = 0;
            }
            else
            {
                pendingLiterals++;
            }

            // Every position, skipped or not, is put into the hash chains so later searches can
            // find it.
            for (var i = 0; i < skip; i++, pos++)
            {
                if (pos + 1 < length)
                {
                    var idx = Hash(pixels[pos], pixels[pos + 1], hashBits);
                    next[pos] = head[idx];
                    head[idx] = pos;
                }
            }
        }

        return tokens;
    }

    private static int Hash(uint a, uint b, int bits) =>
        unchecked((int)(((a * 0x9E3779B1u ^ b * 0x85EBCA6Bu) * 0xC2B2AE35u) >> (32 - bits)));

    /// <summary>
    /// Picks the colour cache size, 0 meaning no cache, whose four colour
    /// histograms give the lowest estimated cost.
    /// </summary>
    private static int ChooseCacheBits(List<Token> tokens, uint[] pixels, CancellationToken ct)
    {
        var best = 0;
        var bestCost = double.MaxValue;
        foreach (var bits in new[] { 0, 3, 5, 7, 9, 10, 11 })
        {
            ct.ThrowIfCancellationRequested();
            var cacheSize = bits > 0 ? 1 << bits : 0;
            var histograms = new[]
            {
                new int[280 + cacheSize], new int[256], new int[256], new int[256], new int[40],
            };
            // Distances do not count here: only the four colour histograms are scored, so a
            // one-column map is enough.
            Walk(tokens, pixels, bits, NoDistances, histograms, codes: null, bw: null);
            var cost = 0.0;
            for (var i = 0; i < 4; i++)
            {
                // The quarter bit per alphabet entry stands for the cost of sending the larger
                // code.
                cost += ShannonBits(histograms[i]) + histograms[i].Length / 4.0;
            }
            if (cost < bestCost)
            {
                bestCost = cost;
                best = bits;
            }
        }
        return best;
    }

    private static readonly DistanceCodes NoDistances = new(1);

    private readonly record struct Token(int Literals, int Length, int Distance);

    /// <summary>
    /// The distance map's 120 short codes, found the way the decoder
    /// decodes them, inverted by distance so an encode is a table lookup.
    /// </summary>
    private sealed class DistanceCodes
    {
        private readonly int[] _shortCodes;         // distance -> code 1..120, or 0 if the long coding wins

        public DistanceCodes(int width)
        {
            // Short codes reach at most eight rows plus eight pixels back, so this table covers
            // every distance they can name.
            _shortCodes = new int[8 * width + 9];
            // Going from 120 down to 1, a lower code overwrites a higher one for the same
            // distance.
            for (var code = 120; code >= 1; code--)
            {
                var entry = BraretorVp8LDecoder.DistanceMapEntry(code);
                var distance = (entry >> 4) * width + 8 - (entry & 15);
                // the smallest code wins where several give the same distance
                if (distance >= 1 && distance < _shortCodes.Length)
                {
                    _shortCodes[distance] = code;
                }
            }
        }

        public int ToCode(int distance)
        {
            // Distances with no short code are sent offset by 120 past the short codes.
            return distance < _shortCodes.Length && _shortCodes[distance] != 0 ? _shortCodes[distance] : distance + 120;
        }
    }

    /// <summary>
    /// A prefix code and the way it is written: one symbol, two symbols, or
    /// the general code serialised as a sequence of code lengths that is
    /// itself run-length coded and then written with a code of its own.
    /// </summary>
    private sealed partial class PrefixCode
    {
        // The order the code lengths of the meta code are written in, so
        // that the ones a typical code does not use come last.
        private static ReadOnlySpan<byte> CodeLengthCodeOrder => [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];
        private readonly byte[] _lengths;
        private readonly int[] _codes;
        private readonly int _symbolCount;
        private readonly int _firstSymbol;
        private readonly int _secondSymbol;

        private PrefixCode(byte[] lengths, int symbolCount, int firstSymbol, int secondSymbol)
        {
            _lengths = lengths;
            _symbolCount = symbolCount;
            _firstSymbol = firstSymbol;
            _secondSymbol = secondSymbol;
            _codes = BraretorVp8LHuffmanTable.CanonicalCodes(Array.ConvertAll(lengths, length => (int)length));
        }

        public static PrefixCode Build(int[] histogram, int maxLength)
        {
            var symbols = 0;
            var first = -1;
            var second = -1;
            for (var i = 0; i < histogram.Length; i++)
            {
                if (histogram[i] != 0)
                {
                    if (symbols == 0)
                    {
                        first = i;
                    }
                    else if (symbols == 1)
                    {
                        second = i;
                    }
                    symbols++;
                }
            }

            var lengths = new byte[histogram.Length];
            if (symbols <= 1)
            {
                // A single symbol: it takes no bits, and writing it as a
                // simple code saves the whole tree machinery.
                lengths[Math.Max(first, 0)] = 1;
                return new PrefixCode(lengths, 1, Math.Max(first, 0), -1);
            }

            BuildLengths(histogram, maxLength, lengths);
            return new PrefixCode(lengths, symbols, first, second);
        }

        public void WriteSymbol(BitWriter bw, int symbol)
        {
            if (_symbolCount <= 1)
            {
                return;                             // the symbol is read without any bits at all
            }
            bw.Write((uint)_codes[symbol], _lengths[symbol]);
        }

        public void Write(BitWriter bw)
        {
            // Simple code: one or two symbols, and both fit in eight bits.
            if (_symbolCount <= 2 && _firstSymbol < 256 && _secondSymbol < 256)
            {
                bw.Write(1, 1);
                bw.Write((uint)(_symbolCount - 1), 1);
                if (_firstSymbol <= 1)
                {
                    bw.Write(0, 1);
                    bw.Write((uint)_firstSymbol, 1);
                }
                else
                {
                    bw.Write(1, 1);
                    bw.Write((uint)_firstSymbol, 8);
                }
                if (_symbolCount == 2)
                {
                    bw.Write((uint)_secondSymbol, 8);
                }
                return;
            }

            bw.Write(0, 1);                         // not a simple code

            // The code lengths, run-length coded with a meta code that has
            // symbols of its own: 16 copies the previous code 3..6 times,
            // 17 writes 3..10 zeros and 18 writes 11..138 of them.
            var tokens = RunLengthEncode(_lengths);
            var meta = new int[19];
            foreach (var (symbol, _) in tokens)
            {
                meta[symbol]++;
            }
            var metaCode = Build(meta, 7);
            var trim = 19;
            // At least four meta lengths are always written; trailing zero lengths in the written
            // order are dropped.
            while (trim > 4 && metaCode._lengths[CodeLengthCodeOrder[trim - 1]] == 0)
            {
                trim--;
            }
            bw.Write((uint)(trim - 4), 4);
            for (var i = 0; i < trim; i++)
            {
                bw.Write(metaCode._lengths[CodeLengthCodeOrder[i]], 3);
            }
            // Clearing this flag means the decoder reads a length for every symbol in the
            // alphabet.
            bw.Write(0u, 1);                        // no max symbol: every code length follows

            foreach (var (symbol, extra) in tokens)
            {
                metaCode.WriteSymbol(bw, symbol);
                switch (symbol)
                {
                    case 16: bw.Write((uint)extra, 2); break;
                    case 17: bw.Write((uint)extra, 3); break;
                    case 18: bw.Write((uint)extra, 7); break;
                }
            }
        }

        private static List<(int Symbol, int Extra)> RunLengthEncode(byte[] lengths)
        {
            var tokens = new List<(int, int)>();
            var i = 0;
            while (i < lengths.Length)
            {
                var value = lengths[i];
                var run = 1;
                while (i + run < lengths.Length && lengths[i + run] == value)
                {
                    run++;
                }
                i += run;

                if (value == 0)
                {
                    while (run > 0)
                    {
                        if (run >= 11)
                        {
                            // One symbol 18 covers at most 138 zeros; longer runs take several.
                            var n = Math.Min(run, 138);
                            tokens.Add((18, n - 11));
                            run -= n;
                        }
                        else if (run >= 3)
                        {
                            tokens.Add((17, run - 3));
                            run = 0;
                        }
                        else
                        {
                            tokens.Add((0, 0));
                            run--;
                        }
                    }
                }
                else
                {
                    // A nonzero length is written once before 16 can repeat it, since 16 copies
                    // the previous length.
                    tokens.Add((value, 0));
                    run--;
                    while (run > 0)
                    {
                        if (run >= 3)
                        {
                            var n = Math.Min(run, 6);
                            tokens.Add((16, n - 3));
                            run -= n;
                        }
                        else
                        {
                            tokens.Add((value, 0));
                            run--;
                        }
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Huffman code lengths no longer than maxLength: build a tree from
        /// the histogram and, while it runs deeper than that, raise every
        /// count to a floor that doubles each round and build again.
        /// </summary>
        private static void BuildLengths(int[] histogram, int maxLength, byte[] lengths)
        {
            var floor = 1;

            while (true)
            {
                // The tree as a node list grown by merging two nodes:
                // symbols are negative ids so that child indices stay
                // non-negative and index the list by position.
                var leftNodes = new List<(long Weight, int Left, int Right)>();
                var queue = new PriorityQueue<int, long>();

                for (var i = 0; i < histogram.Length; i++)
                {
                    if (histogram[i] != 0)
                    {
                        var weight = Math.Max(histogram[i], floor);
                        leftNodes.Add((weight, -1 - i, 0));
                        // weight in the high bits, arrival order in the low
                        // ones, so equal weights merge in the order they
                        // were found and the tree is the same on every run.
                        queue.Enqueue(leftNodes.Count - 1, ((long)weight << 20) | (uint)(leftNodes.Count - 1));
                    }
                }

                while (queue.Count > 1)
                {
                    queue.TryDequeue(out var a, out _);
                    queue.TryDequeue(out var b, out _);
                    leftNodes.Add((leftNodes[a].Weight + leftNodes[b].Weight, a, b));
                    queue.Enqueue(leftNodes.Count - 1, (leftNodes[^1].Weight << 20) | (uint)(leftNodes.Count - 1));
                }

                Array.Clear(lengths);
                var deepest = 0;
                var stack = new Stack<(int Index, int Depth)>();
                stack.Push((leftNodes.Count - 1, 0));
                while (stack.Count > 0)
                {
                    var (index, depth) = stack.Pop();
                    var node = leftNodes[index];
                    if (node.Left < 0)
                    {
                        lengths[-1 - node.Left] = (byte)depth;
                        deepest = Math.Max(deepest, depth);
                    }
                    else
                    {
                        stack.Push((node.Left, depth + 1));
                        stack.Push((node.Right, depth + 1));
                    }
                }

                // Raising small counts flattens the tree, so the depth falls as the floor doubles
                // until the limit is met.
                if (deepest <= maxLength)
                {
                    return;
                }
                floor *= 2;                         // raise the floor and build again
            }
        }
    }

    /// <summary>
    /// LSB-first bit writer matching BraretorVp8LBitReader.
    /// </summary>
    internal sealed class BitWriter
    {
        private byte[] _buffer;
        private int _length;
        private ulong _bits;
        private int _used;

        public BitWriter(int capacity)
        {
            _buffer = new byte[capacity];
        }

        public void Write(uint value, int count)
        {
            if (count == 0)
            {
                return;
            }
            // At most 32 bits go in a call, and with fewer than 8 bits pending the 64-bit buffer
            // cannot overflow.
            _bits |= (ulong)(value & ((1uL << count) - 1)) << _used;
            _used += count;
            while (_used >= 8)
            {
                if (_length == _buffer.Length)
                {
                    Array.Resize(ref _buffer, _buffer.Length * 2);
                }
                _buffer[_length++] = (byte)_bits;
                _bits >>= 8;
                _used -= 8;
            }
        }

        public byte[] Finish()
        {
            if (_used > 0)
            {
                // Zero bits pad the last byte so it is written out.
                Write(0, 8 - _used);
            }
            return _buffer.AsSpan(0, _length).ToArray();
        }
    }
}
