/*
 * Decodes WebP lossless bit streams into ARGB words, then into an image buffer or an alpha plane.
 * Decode and DecodeAlpha both enter DecodeImageStream with isLevel0 set, and only that level may
 * read the transform list and the meta prefix image. It recurses without the flag for each
 * sub-image: transform data, palette and meta image. Each stream reads its prefix-code groups with
 * ReadCode, and DecodePixels expands literals, back references and colour-cache hits through them.
 * Inverse then undoes the transforms in the reverse of the order they were read.
 */
namespace Bit.Braretor;

/// <summary>
/// Lossless VP8L decoder (the WebP lossless bitstream): transforms (predictor, colour,
/// subtract green, colour indexing), the colour cache, meta prefix codes (Huffman groups) and
/// LZ77 backward references.  Pixels are ARGB in a uint, alpha in the top byte.
/// </summary>
internal static class BraretorVp8LDecoder
{
    /// <summary>
    /// Code-length code lengths arrive in this order, so a stream that stops after its first n
    /// entries leaves the remaining positions at zero.
    /// </summary>
    private static ReadOnlySpan<byte> CodeLengthCodeOrder => [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    /// <summary>The 120 short distance codes: the row offset in the high nibble and 8 minus the
    /// column offset in the low one.</summary>
    private static ReadOnlySpan<byte> CodeToPlane =>
    [
        0x18, 0x07, 0x17, 0x19, 0x28, 0x06, 0x27, 0x29, 0x16, 0x1a,
        0x26, 0x2a, 0x38, 0x05, 0x37, 0x39, 0x15, 0x1b, 0x36, 0x3a,
        0x25, 0x2b, 0x48, 0x04, 0x47, 0x49, 0x14, 0x1c, 0x35, 0x3b,
        0x46, 0x4a, 0x24, 0x2c, 0x58, 0x45, 0x4b, 0x34, 0x3c, 0x03,
        0x57, 0x59, 0x13, 0x1d, 0x56, 0x5a, 0x23, 0x2d, 0x44, 0x4c,
        0x55, 0x5b, 0x33, 0x3d, 0x68, 0x02, 0x67, 0x69, 0x12, 0x1e,
        0x66, 0x6a, 0x22, 0x2e, 0x54, 0x5c, 0x43, 0x4d, 0x65, 0x6b,
        0x32, 0x3e, 0x78, 0x01, 0x77, 0x79, 0x53, 0x5d, 0x11, 0x1f,
        0x64, 0x6c, 0x42, 0x4e, 0x76, 0x7a, 0x21, 0x2f, 0x75, 0x7b,
        0x31, 0x3f, 0x63, 0x6d, 0x52, 0x5e, 0x00, 0x74, 0x7c, 0x41,
        0x4f, 0x10, 0x20, 0x62, 0x6e, 0x30, 0x73, 0x7d, 0x51, 0x5f,
        0x40, 0x72, 0x7e, 0x61, 0x6f, 0x50, 0x71, 0x7f, 0x60, 0x70,
    ];

    /// <summary>The distance map entry of a short distance code, 1 to 120.</summary>
    public static int DistanceMapEntry(int code) => CodeToPlane[code - 1];

    /// <summary>Width, height and the alpha hint of a VP8L header, or null when it is none.</summary>
    public static (int Width, int Height, bool HasAlpha)? ReadHeader(ReadOnlySpan<byte> data)
    {
        // The header is the byte 0x2f followed by a 32-bit little-endian word.
        if (data.Length < 5 || data[0] != 0x2f)
        {
            return null;
        }

        var bits = (uint)(data[1] | data[2] << 8 | data[3] << 16 | data[4] << 24);
        // The version (top three bits) must be 0.
        if (bits >> 29 != 0)
        {
            return null;
        }

        // Width minus one sits in bits 0-13 and height minus one in bits 14-27, so each ranges
        // from 1 to 16384; bit 28 is the alpha hint.
        return ((int)(bits & 0x3fff) + 1, (int)((bits >> 14) & 0x3fff) + 1, ((bits >> 28) & 1) != 0);
    }

    /// <summary>Decodes a VP8L bit stream, header included, into a new buffer.</summary>
    public static BraretorImageBuffer Decode(ReadOnlyMemory<byte> data, IBraretorPixelAllocator allocator, BraretorImageLimits limits, CancellationToken ct)
    {
        // A null header fails this positional pattern, so a wrong signature or nonzero version
        // becomes a decode exception.
        if (ReadHeader(data.Span) is not var (width, height, _))
        {
            throw new BraretorImageDecodeException("Invalid WebP lossless header.");
        }

        limits.Validate(width, height);
        // The bit reader starts after the five header bytes.
        var br = new BraretorVp8LBitReader(data[5..]);
        var argb = DecodeImageStream(br, width, height, isLevel0: true, ct);
        var image = BraretorImageBuffer.Create(width, height, allocator, clear: false, limits);
        var pixels = image.Pixels;
        for (var i = 0; i < argb.Length; i++)
        {
            var p = argb[i];
            // Splits the ARGB word: red from bits 16-23, green from 8-15, blue from 0-7 and alpha
            // from the top byte.
            pixels[i] = new BraretorRgba32((byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24));
        }

        return image;
    }

    /// <summary>Decodes the headerless stream of an alpha chunk: the alpha values are the green
    /// channel.</summary>
    public static byte[] DecodeAlpha(ReadOnlyMemory<byte> data, int width, int height, CancellationToken ct)
    {
        // Alpha streams carry no header but still decode as level 0, so they may use transforms
        // and meta prefix codes.
        var argb = DecodeImageStream(new BraretorVp8LBitReader(data), width, height, isLevel0: true, ct);
        var alpha = new byte[argb.Length];
        for (var i = 0; i < argb.Length; i++)
        {
            // Green is bits 8-15 of each ARGB word.
            alpha[i] = (byte)(argb[i] >> 8);
        }

        return alpha;
    }

    private readonly record struct Transform(int Type, int Bits, int Width, int Height, uint[] Data);

    private static uint[] DecodeImageStream(BraretorVp8LBitReader br, int width, int height, bool isLevel0, CancellationToken ct)
    {
        var transforms = new List<Transform>();
        var xsize = width;
        // Only the main image reads transforms; sub-images go straight to the colour cache flag.
        if (isLevel0)
        {
            var seen = 0;
            while (br.ReadBits(1) != 0)
            {
                var type = (int)br.ReadBits(2);
                // seen is a bitmask over the four transform types, so each type may appear at most
                // once.
                if ((seen & (1 << type)) != 0)
                {
                    throw new BraretorImageDecodeException("Invalid WebP lossless data: a transform is repeated.");
                }

                seen |= 1 << type;
                switch (type)
                {
                    case 0:
                    case 1:
                    {
                        // Predictor and colour transforms work in square blocks of 2^bits pixels,
                        // with bits from 2 to 9, and keep one sub-image pixel per block. Example:
                        // a 100-wide image with bits 4 has a sub-image (100+15)>>4 = 7 wide.
                        var bits = (int)br.ReadBits(3) + 2;
                        var data = DecodeImageStream(br, DivRoundUp(xsize, bits), DivRoundUp(height, bits), false, ct);
                        // Width is recorded as xsize at this point, which is already narrowed if
                        // colour indexing came earlier in the list.
                        transforms.Add(new Transform(type, bits, xsize, height, data));
                        break;
                    }
                    // Subtract green carries no data.
                    case 2:
                        transforms.Add(new Transform(type, 0, xsize, height, []));
                        break;
                    default:
                    {
                        var count = (int)br.ReadBits(8) + 1;
                        // Small palettes pack several indices into one green byte. Up to 2 entries
                        // give bits 3 (8 pixels per byte), up to 4 give 2, up to 16 give 1, and
                        // larger palettes give 0, one index per pixel.
                        var bits = count > 16 ? 0 : count > 4 ? 1 : count > 2 ? 2 : 3;
                        var palette = DecodeImageStream(br, count, 1, false, ct);
                        for (var i = 1; i < count; i++)
                        {
                            // Palette entries are delta coded: each one is added, channel by
                            // channel, to the entry before it.
                            palette[i] = AddPixels(palette[i], palette[i - 1]);
                        }

                        // Indices past the palette give transparent black.
                        var padded = new uint[256];
                        palette.CopyTo(padded, 0);
                        transforms.Add(new Transform(type, bits, xsize, height, padded));
                        // Everything decoded after this works on the packed width. Example: 3
                        // entries (bits 2) pack a 10-wide row into (10+3)>>2 = 3 words.
                        xsize = DivRoundUp(xsize, bits);
                        break;
                    }
                }
            }
        }

        var cacheBits = 0;
        if (br.ReadBits(1) != 0)
        {
            cacheBits = (int)br.ReadBits(4);
            // The cache holds 2^bits entries, with bits from 1 to 11.
            if (cacheBits is < 1 or > 11)
            {
                throw new BraretorImageDecodeException("Invalid WebP lossless data: bad colour cache size.");
            }
        }

        var metaBits = 0;
        uint[]? meta = null;
        var metaWidth = 0;
        var groupCount = 1;
        // Meta prefix codes are read only for the main image; sub-images always use a single
        // group.
        if (isLevel0 && br.ReadBits(1) != 0)
        {
            metaBits = (int)br.ReadBits(3) + 2;
            metaWidth = DivRoundUp(xsize, metaBits);
            meta = DecodeImageStream(br, metaWidth, DivRoundUp(height, metaBits), false, ct);
            for (var i = 0; i < meta.Length; i++)
            {
                // The group index is the red and green bytes of the meta pixel, with red as the
                // high byte; the largest index seen sets the number of groups.
                meta[i] = (meta[i] >> 8) & 0xffff;
                groupCount = Math.Max(groupCount, (int)meta[i] + 1);
            }
        }

        var cacheSize = cacheBits > 0 ? 1 << cacheBits : 0;
        var groups = new BraretorVp8LHuffmanTable[groupCount][];
        for (var g = 0; g < groupCount; g++)
        {
            // Each group holds five codes, in the order DecodePixels indexes them. The first
            // covers green, 24 length prefixes and the cache indices; then come red, blue, alpha
            // and 40 distance prefixes.
            groups[g] =
            [
                ReadCode(br, 256 + 24 + cacheSize),
                ReadCode(br, 256),
                ReadCode(br, 256),
                ReadCode(br, 256),
                ReadCode(br, 40),
            ];
        }

        var pixels = DecodePixels(br, xsize, height, groups, meta, metaBits, metaWidth, cacheBits, ct);

        // Transforms are undone with the last one read going first.
        for (var t = transforms.Count - 1; t >= 0; t--)
        {
            pixels = Inverse(transforms[t], pixels);
        }

        return pixels;
    }

    private static uint[] DecodePixels(BraretorVp8LBitReader br, int width, int height, BraretorVp8LHuffmanTable[][] groups,
        uint[]? meta, int metaBits, int metaWidth, int cacheBits, CancellationToken ct)
    {
        var total = width * height;
        var pixels = new uint[total];
        var cache = cacheBits > 0 ? new uint[1 << cacheBits] : null;
        // The hash keeps the top cacheBits bits of a wrapping 32-bit product. With no cache the
        // shift is 32, but Cache is then never called.
        var shift = 32 - cacheBits;
        var cached = 0;
        var pos = 0;

        // Inserts every pixel from cached up to upTo, in order, so pixels copied by back
        // references enter the cache just as literals do; cached only moves forward.
        void Cache(int upTo)
        {
            for (; cached < upTo; cached++)
            {
                var p = pixels[cached];
                cache![(int)((0x1E35A7BDu * p) >>> shift)] = p;
            }
        }

        while (pos < total)
        {
            // Cancellation is polled whenever pos lands on a multiple of 65536.
            if ((pos & 0xffff) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            var x = pos % width;
            var y = pos / width;
            // Picks the prefix-code group of the meta image block that holds (x, y).
            var group = meta is null ? groups[0] : groups[meta[(y >> metaBits) * metaWidth + (x >> metaBits)]];
            var code = group[0].ReadSymbol(br);
            if (code < 256)
            {
                var red = group[1].ReadSymbol(br);
                var blue = group[2].ReadSymbol(br);
                var alpha = group[3].ReadSymbol(br);
                // The first symbol was green; red, blue and alpha follow in that order.
                pixels[pos++] = (uint)(alpha << 24 | red << 16 | code << 8 | blue);
            }
            else if (code < 256 + 24)
            {
                // Symbols 256-279 start a back reference: the length prefix is the code minus 256,
                // and the distance prefix comes from the group's fifth code.
                var length = PrefixValue(br, code - 256);
                var distanceCode = PrefixValue(br, group[4].ReadSymbol(br));
                int distance;
                // Distance codes above 120 are plain distances offset by 120; for example, 125
                // means 5 pixels back.
                if (distanceCode > 120)
                {
                    distance = distanceCode - 120;
                }
                else
                {
                    var entry = CodeToPlane[distanceCode - 1];
                    // Codes 1 to 120 name a nearby pixel as the row offset times the width plus
                    // the column offset, floored at 1. Example: an entry with high nibble 1 and
                    // low nibble 7 on a 100-wide row gives 100 + 8 - 7 = 101.
                    distance = Math.Max(1, (entry >> 4) * width + 8 - (entry & 15));
                }

                // The source must lie in pixels already decoded, and the run must end inside the
                // image.
                if (distance > pos || length > total - pos)
                {
                    throw new BraretorImageDecodeException("Invalid WebP lossless data: a back reference leaves the image.");
                }

                // Pixels are copied one at a time, so a distance shorter than the length repeats
                // the pixels just written.
                for (var i = 0; i < length; i++, pos++)
                {
                    pixels[pos] = pixels[pos - distance];
                }
            }
            else
            {
                // Symbols from 280 up are colour cache indices.
                if (cache is null || code - 280 >= cache.Length)
                {
                    throw new BraretorImageDecodeException("Invalid WebP lossless data: bad colour cache index.");
                }

                // Every pixel before pos must be in the cache before a lookup, so the cache
                // matches the decoded order.
                Cache(pos);
                pixels[pos++] = cache[code - 280];
            }

            // Brings the cache up to date after each symbol, whatever kind it was.
            if (cache is not null)
            {
                Cache(pos);
            }

            // Overrun is checked once per symbol, after all its reads.
            if (br.IsOverrun)
            {
                throw new BraretorImageDecodeException("Truncated WebP lossless data.");
            }
        }

        return pixels;
    }

    /// <summary>A length or distance from its prefix symbol and the extra bits that follow.</summary>
    private static int PrefixValue(BraretorVp8LBitReader br, int symbol)
    {
        // Symbols 0 to 3 stand for values 1 to 4 with no extra bits.
        if (symbol < 4)
        {
            return symbol + 1;
        }

        // Example: symbol 5 reads (5-2)>>1 = 1 extra bit over the offset (2+1)<<1 = 6, giving 7 or
        // 8; symbol 4 gives 5 or 6.
        var extra = (symbol - 2) >> 1;
        var offset = (2 + (symbol & 1)) << extra;
        return offset + (int)br.ReadBits(extra) + 1;
    }

    /// <summary>Reads one prefix code: the simple form of one or two symbols, or code lengths
    /// that are themselves coded with a code-length code.</summary>
    private static BraretorVp8LHuffmanTable ReadCode(BraretorVp8LBitReader br, int alphabetSize)
    {
        var lengths = new int[alphabetSize];
        if (br.ReadBits(1) != 0)
        {
            // Simple code: one bit says whether there are one or two symbols, and another says
            // whether the first symbol takes 1 or 8 bits; the second always takes 8.
            var count = (int)br.ReadBits(1) + 1;
            var first = (int)br.ReadBits(br.ReadBits(1) == 0 ? 1 : 8);
            // Symbols are clamped into the alphabet, and each one gets length 1.
            lengths[Math.Min(first, alphabetSize - 1)] = 1;
            if (count == 2)
            {
                lengths[Math.Min((int)br.ReadBits(8), alphabetSize - 1)] = 1;
            }
        }
        else
        {
            Span<int> codeLengthLengths = stackalloc int[19];
            // Between 4 and 19 code-length code lengths follow, 3 bits each; the rest stay 0.
            var n = (int)br.ReadBits(4) + 4;
            for (var i = 0; i < n; i++)
            {
                codeLengthLengths[CodeLengthCodeOrder[i]] = (int)br.ReadBits(3);
            }

            var lengthCode = BraretorVp8LHuffmanTable.Build(codeLengthLengths)
                ?? throw new BraretorImageDecodeException("Invalid WebP lossless data: bad code length code.");
            var maxSymbol = alphabetSize;
            // Optionally limits how many code-length symbols are read, with each repeat code
            // counting as one.
            if (br.ReadBits(1) != 0)
            {
                // The count takes 2, 4, up to 16 bits and is then offset by 2.
                var bits = 2 + 2 * (int)br.ReadBits(3);
                maxSymbol = 2 + (int)br.ReadBits(bits);
                if (maxSymbol > alphabetSize)
                {
                    throw new BraretorImageDecodeException("Invalid WebP lossless data: bad code length count.");
                }
            }

            // Code 16 repeats the last nonzero length, which starts at 8.
            var previous = 8;
            var symbol = 0;
            while (symbol < alphabetSize && maxSymbol-- > 0)
            {
                var code = lengthCode.ReadSymbol(br);
                if (code < 16)
                {
                    lengths[symbol++] = code;
                    // Zero lengths leave previous unchanged, so a 16 after zeros repeats the last
                    // nonzero length.
                    if (code != 0)
                    {
                        previous = code;
                    }

                    continue;
                }

                // Code 16 repeats previous 3-6 times, 17 writes 3-10 zeros and 18 writes 11-138
                // zeros.
                var (extraBits, offset, value) = code switch
                {
                    16 => (2, 3, previous),
                    17 => (3, 3, 0),
                    _ => (7, 11, 0),
                };
                var repeat = (int)br.ReadBits(extraBits) + offset;
                // A run reaching past the end of the alphabet is rejected rather than cut short.
                if (symbol + repeat > alphabetSize)
                {
                    throw new BraretorImageDecodeException("Invalid WebP lossless data: code lengths overflow.");
                }

                lengths.AsSpan(symbol, repeat).Fill(value);
                symbol += repeat;
            }
        }

        return BraretorVp8LHuffmanTable.Build(lengths)
            ?? throw new BraretorImageDecodeException("Invalid WebP lossless data: bad prefix code.");
    }

    private static uint[] Inverse(Transform transform, uint[] pixels)
    {
        var width = transform.Width;
        var height = transform.Height;
        switch (transform.Type)
        {
            case 0:
            {
                // Predictor: the first pixel is predicted as opaque black, the rest of the top row
                // from the left and the left column from above. Every other pixel uses its block's
                // mode, taken from bits 8-11 of the transform data.
                var blocksPerRow = DivRoundUp(width, transform.Bits);
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var i = y * width + x;
                        uint prediction;
                        if (y == 0)
                        {
                            prediction = x == 0 ? 0xff000000u : pixels[i - 1];
                        }
                        else if (x == 0)
                        {
                            prediction = pixels[i - width];
                        }
                        else
                        {
                            var mode = (int)(transform.Data[(y >> transform.Bits) * blocksPerRow + (x >> transform.Bits)] >> 8) & 0xf;
                            // For the last column, i - width + 1 is the first pixel of the current
                            // row, which is already reconstructed.
                            prediction = Predict(mode, pixels[i - 1], pixels[i - width], pixels[i - width + 1], pixels[i - width - 1]);
                        }

                        // pixels is updated in place, so later predictions see reconstructed
                        // neighbours.
                        pixels[i] = AddPixels(pixels[i], prediction);
                    }
                }

                return pixels;
            }
            case 1:
            {
                var blocksPerRow = DivRoundUp(width, transform.Bits);
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var code = transform.Data[(y >> transform.Bits) * blocksPerRow + (x >> transform.Bits)];
                        // The three multipliers are signed bytes taken from the low three bytes of
                        // the block's code.
                        var greenToRed = (sbyte)code;
                        var greenToBlue = (sbyte)(code >> 8);
                        var redToBlue = (sbyte)(code >> 16);
                        var i = y * width + x;
                        var p = pixels[i];
                        var green = (sbyte)(p >> 8);
                        var red = (int)(p >> 16) & 0xff;
                        var blue = (int)p & 0xff;
                        // Each signed product is shifted right by 5; for example, greenToRed 32
                        // with green 4 adds (32*4)>>5 = 4 to red.
                        red = (red + ((greenToRed * green) >> 5)) & 0xff;
                        blue = (blue + ((greenToBlue * green) >> 5)) & 0xff;
                        // Blue is adjusted by the already corrected red, so red must be computed
                        // first.
                        blue = (blue + ((redToBlue * (sbyte)red) >> 5)) & 0xff;
                        pixels[i] = (p & 0xff00ff00u) | (uint)(red << 16) | (uint)blue;
                    }
                }

                return pixels;
            }
            case 2:
                for (var i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    var green = (p >> 8) & 0xff;
                    // Adds green to red and blue in one step; the mask drops each sum's carry, so
                    // both wrap modulo 256.
                    pixels[i] = (p & 0xff00ff00u) | (((p & 0x00ff00ffu) + ((green << 16) | green)) & 0x00ff00ffu);
                }

                return pixels;
            default:
            {
                var bits = transform.Bits;
                var packedWidth = DivRoundUp(width, bits);
                // Colour indexing widens packed rows back to full width, so it needs a new array
                // rather than working in place.
                var output = new uint[width * height];
                var perPixel = 1 << bits;
                var indexBits = 8 >> bits;
                var mask = (1 << indexBits) - 1;
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var packed = pixels[y * packedWidth + (x >> bits)];
                        // The index of pixel x sits in the green byte at slot x mod perPixel,
                        // lowest bits first. Example: with bits 2, pixel 6 reads bits 4-5 of the
                        // green byte of packed word 1.
                        var index = (int)(packed >> 8 >> ((x & (perPixel - 1)) * indexBits)) & mask;
                        output[y * width + x] = transform.Data[index];
                    }
                }

                return output;
            }
        }
    }

    /// <summary>Divides by 2^bits, rounding up.</summary>
    private static int DivRoundUp(int value, int bits) => (value + (1 << bits) - 1) >> bits;

    /// <summary>Adds two pixels channel by channel, modulo 256.</summary>
    public static uint AddPixels(uint a, uint b) =>
        (((a & 0xff00ff00u) + (b & 0xff00ff00u)) & 0xff00ff00u) | (((a & 0x00ff00ffu) + (b & 0x00ff00ffu)) & 0x00ff00ffu);

    /// <summary>Subtracts two pixels channel by channel, modulo 256.</summary>
    public static uint SubtractPixels(uint a, uint b) =>
        (((0x00ff00ffu | (a & 0xff00ff00u)) - (b & 0xff00ff00u)) & 0xff00ff00u)
        | (((0xff00ff00u | (a & 0x00ff00ffu)) - (b & 0x00ff00ffu)) & 0x00ff00ffu);

    /// <summary>The fourteen predictors of the predictor transform; 14 and 15 predict opaque black.</summary>
    public static uint Predict(int mode, uint left, uint top, uint topRight, uint topLeft) => mode switch
    {
        1 => left,
        2 => top,
        3 => topRight,
        4 => topLeft,
        5 => Average2(Average2(left, topRight), top),
        6 => Average2(left, topLeft),
        7 => Average2(left, top),
        8 => Average2(topLeft, top),
        9 => Average2(top, topRight),
        10 => Average2(Average2(left, topLeft), Average2(top, topRight)),
        11 => Select(top, left, topLeft),
        12 => ClampAddSubtractFull(left, top, topLeft),
        13 => ClampAddSubtractHalf(Average2(left, top), topLeft),
        _ => 0xff000000u,
    };

    /// <summary>
    /// Gives a per-byte floor average with no carry between bytes; bytes 3 and 6 give ((3^6) &amp;
    /// 0xfe)&gt;&gt;1 + (3&amp;6) = 2 + 2 = 4.
    /// </summary>
    private static uint Average2(uint a, uint b) => (((a ^ b) & 0xfefefefeu) >> 1) + (a & b);

    private static int Channel(uint p, int shift) => (int)(p >> shift) & 0xff;

    private static uint Select(uint top, uint left, uint topLeft)
    {
        // Manhattan distances of the gradient estimate to the left and top pixels.
        int pl = 0, pt = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            // Per channel, estimate minus left equals top minus topLeft, and estimate minus top
            // equals left minus topLeft.
            var estimate = Channel(left, shift) + Channel(top, shift) - Channel(topLeft, shift);
            pl += Math.Abs(estimate - Channel(left, shift));
            pt += Math.Abs(estimate - Channel(top, shift));
        }

        // The distances are summed over all four channels, and a tie chooses top.
        return pl < pt ? left : top;
    }

    private static uint ClampAddSubtractFull(uint a, uint b, uint c)
    {
        uint result = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            // Each channel of a + b - c is clamped to 0..255 on its own.
            result |= (uint)Math.Clamp(Channel(a, shift) + Channel(b, shift) - Channel(c, shift), 0, 255) << shift;
        }

        return result;
    }

    private static uint ClampAddSubtractHalf(uint a, uint b)
    {
        uint result = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            var ca = Channel(a, shift);
            // Integer division truncates toward zero: ca 10 and b 15 give 10 + (-5)/2 = 8.
            result |= (uint)Math.Clamp(ca + (ca - Channel(b, shift)) / 2, 0, 255) << shift;
        }

        return result;
    }
}
