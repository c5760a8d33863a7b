/*
 * Turns an image buffer into a complete baseline JPEG byte array in one pass. Encode first builds
 * padded, full-resolution Y, Cb and Cr float planes. It then writes the header segments and walks
 * the image in 16x16 MCUs, passing four luma blocks and one averaged block each of Cb and Cr to
 * EncodeBlock. EncodeBlock transforms, quantizes and Huffman-codes each block into one shared
 * BitWriter, keeping one DC prediction per component from block to block. The tables written to
 * the header are the same ones used for coding, so they must change together.
 */
namespace Bit.Braretor;

/// <summary>
/// Encodes baseline JPEG (JFIF): YCbCr with 2x2 chroma subsampling, the quantization tables of
/// T.81 Annex K scaled by the quality, and the Annex K Huffman tables. Transparent pixels are
/// flattened over the export background. Metadata follows the export's policy.
/// </summary>
public sealed class BraretorJpegEncoder : IBraretorImageEncoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Jpeg];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    /// <summary>
    /// Encoding runs synchronously, so the returned task is already complete.
    /// </summary>
    public ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions options, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Encode(image, options, cancellationToken));

    // T.81 Annex K.1 and K.2, in natural (row-major) order.
    private static ReadOnlySpan<byte> LuminanceQuantization =>
    [
        16, 11, 10, 16, 24, 40, 51, 61,
        12, 12, 14, 19, 26, 58, 60, 55,
        14, 13, 16, 24, 40, 57, 69, 56,
        14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77,
        24, 35, 55, 64, 81, 104, 113, 92,
        49, 64, 78, 87, 103, 121, 120, 101,
        72, 92, 95, 98, 112, 100, 103, 99,
    ];

    private static ReadOnlySpan<byte> ChrominanceQuantization =>
    [
        17, 18, 24, 47, 99, 99, 99, 99,
        18, 21, 26, 66, 99, 99, 99, 99,
        24, 26, 56, 99, 99, 99, 99, 99,
        47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
    ];

    // T.81 Annex K.3: the number of codes of each length 1-16, then the symbols.
    private static ReadOnlySpan<byte> DcLuminanceCounts =>
    [
        0x00, 0x01, 0x05, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    private static ReadOnlySpan<byte> DcLuminanceValues =>
    [
        0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b,
    ];

    private static ReadOnlySpan<byte> DcChrominanceCounts =>
    [
        0x00, 0x03, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    private static ReadOnlySpan<byte> DcChrominanceValues =>
    [
        0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b,
    ];

    /// <summary>
    /// AC symbols carry a zero run in the high nibble and a bit size in the low nibble, which
    /// EncodeBlock forms as run &lt;&lt; 4 | size.
    /// </summary>
    private static ReadOnlySpan<byte> AcLuminanceCounts =>
    [
        0x00, 0x02, 0x01, 0x03, 0x03, 0x02, 0x04, 0x03, 0x05, 0x05, 0x04, 0x04, 0x00, 0x00, 0x01, 0x7d,
    ];

    private static ReadOnlySpan<byte> AcLuminanceValues =>
    [
        0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
        0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
        0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
        0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
        0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
        0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
        0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
        0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
        0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
        0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
        0xf9, 0xfa,
    ];

    private static ReadOnlySpan<byte> AcChrominanceCounts =>
    [
        0x00, 0x02, 0x01, 0x02, 0x04, 0x04, 0x03, 0x04, 0x07, 0x05, 0x04, 0x04, 0x00, 0x01, 0x02, 0x77,
    ];

    private static ReadOnlySpan<byte> AcChrominanceValues =>
    [
        0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
        0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
        0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
        0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
        0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
        0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
        0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
        0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
        0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
        0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
        0xf9, 0xfa,
    ];

    /// <summary>
    /// The AAN scale of each row and column; the forward transform leaves it in its output, so it
    /// is folded into the quantization divisors together with the factor 8.
    /// </summary>
    private static ReadOnlySpan<double> AanScale => [1.0, 1.387039845, 1.306562965, 1.175875602, 1.0, 0.785694958, 0.541196100, 0.275899379];

    public static BraretorEncodedImage Encode(BraretorImageBuffer image, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= BraretorImageExportOptions.Jpeg;
        var width = image.Width;
        var height = image.Height;
        // The frame header stores each dimension in 16 bits, big-endian, so larger images cannot
        // be described.
        if (width > ushort.MaxValue || height > ushort.MaxValue)
            throw new BraretorImageEncodeException("A JPEG is at most 65535 pixels a side.");

        // The usual quality scaling: 50 keeps the Annex K tables, 100 makes every step 1.
        var quality = Math.Clamp((int)Math.Round(options.Quality * 100), 1, 100);
        // For example, Quality 0.75 gives 75 and scale 50, which halves the tables; 0.25 gives 25
        // and scale 200, which doubles them; 1.0 gives scale 0, so ScaleTable's clamp lifts every
        // step to 1.
        var scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
        var luminance = ScaleTable(LuminanceQuantization, scale);
        var chrominance = ScaleTable(ChrominanceQuantization, scale);

        // Planes padded to whole 16x16 MCUs by repeating the last row and column.
        var mcusX = (width + 15) / 16;
        // For example, a width of 100 gives 7 MCUs and a stride of 112, so columns 100 to 111 copy
        // column 99.
        var mcusY = (height + 15) / 16;
        var stride = mcusX * 16;
        var rows = mcusY * 16;
        var yPlane = new float[stride * rows];
        var cbPlane = new float[stride * rows];
        var crPlane = new float[stride * rows];
        var background = options.Background;
        for (var y = 0; y < rows; y++)
        {
            // Rows past the image reuse its last row, so the padding does not add a dark edge to
            // the last blocks.
            var row = image.GetRow(Math.Min(y, height - 1));
            for (var x = 0; x < stride; x++)
            {
                var p = row[Math.Min(x, width - 1)];
                // Transparent pixels are composited over the background, since JPEG has no alpha.
                var a = p.A / 255f;
                // Only the background's colour channels are used: alpha 0 gives the background,
                // 255 gives the pixel, and 128 gives about an even mix.
                var r = p.R * a + background.R * (1 - a);
                var g = p.G * a + background.G * (1 - a);
                var b = p.B * a + background.B * (1 - a);
                var i = y * stride + x;
                // Full-range BT.601 conversion; the +128 offsets put Cb and Cr in the same 0..255
                // range as Y.
                yPlane[i] = 0.299f * r + 0.587f * g + 0.114f * b;
                cbPlane[i] = -0.168736f * r - 0.331264f * g + 0.5f * b + 128;
                crPlane[i] = 0.5f * r - 0.418688f * g - 0.081312f * b + 128;
            }
        }

        using var output = new MemoryStream();
        // The start-of-image marker.
        output.Write([0xFF, 0xD8]);
        BraretorJpegContainer.WriteSegment(output, 0xE0, "JFIF\0"u8, [1, 1, 0, 0, 1, 0, 1, 0, 0]);
        // Metadata is written after APP0, so the JFIF segment stays directly after SOI.
        BraretorJpegContainer.WriteMetadata(output, image.Metadata, options.Metadata, width, height);

        // Two 65-byte entries: an id byte, followed by 64 steps. The first id byte stays 0 for the
        // luma table; byte 65 is set to 1 for the chroma table.
        var dqt = new byte[2 * 65];
        for (var k = 0; k < 64; k++)
        {
            // Steps go out in zigzag order; ZigZag[k] gives the natural index of zigzag position
            // k.
            dqt[1 + k] = (byte)luminance[BraretorJpegConstants.ZigZag[k]];
            dqt[66 + k] = (byte)chrominance[BraretorJpegConstants.ZigZag[k]];
        }

        dqt[65] = 1;
        BraretorJpegContainer.WriteSegment(output, 0xDB, default, dqt);
        // The baseline frame header carries the height and width big-endian, followed by the three
        // components in Y, Cb, Cr order.
        BraretorJpegContainer.WriteSegment(output, 0xC0, default,
            [8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1]);

        using (var dht = new MemoryStream())
        {
            // Each DHT entry is a class/id byte, with the high nibble 0 for DC and 1 for AC, then
            // 16 counts and the symbols.
            foreach (var (id, counts, values) in new[]
            {
                (0x00, DcLuminanceCounts.ToArray(), DcLuminanceValues.ToArray()), (0x10, AcLuminanceCounts.ToArray(), AcLuminanceValues.ToArray()),
                (0x01, DcChrominanceCounts.ToArray(), DcChrominanceValues.ToArray()), (0x11, AcChrominanceCounts.ToArray(), AcChrominanceValues.ToArray()),
            })
            {
                dht.WriteByte((byte)id);
                dht.Write(counts);
                dht.Write(values);
            }

            BraretorJpegContainer.WriteSegment(output, 0xC4, default, dht.ToArray());
        }

        // The scan selects tables 0 for Y and tables 1 for Cb and Cr, matching the DHT ids and the
        // EncodeBlock calls below.
        BraretorJpegContainer.WriteSegment(output, 0xDA, default, [3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0]);

        var dcLuminance = new HuffmanCode(DcLuminanceCounts, DcLuminanceValues);
        var acLuminance = new HuffmanCode(AcLuminanceCounts, AcLuminanceValues);
        var dcChrominance = new HuffmanCode(DcChrominanceCounts, DcChrominanceValues);
        var acChrominance = new HuffmanCode(AcChrominanceCounts, AcChrominanceValues);
        var lumDivisors = Divisors(luminance);
        var chromDivisors = Divisors(chrominance);
        var writer = new BitWriter(output);
        var block = new float[64];
        // One coefficient buffer serves every block, so no allocation happens per block.
        Span<int> quantized = stackalloc int[64];
        // DC values are coded as differences from the previous block of the same component, across
        // MCU boundaries, starting at 0.
        int yPrediction = 0, cbPrediction = 0, crPrediction = 0;

        for (var my = 0; my < mcusY; my++)
        {
            // Cancellation is checked once per MCU row, so a request takes effect before the next
            // row is coded.
            cancellationToken.ThrowIfCancellationRequested();
            for (var mx = 0; mx < mcusX; mx++)
            {
                for (var b = 0; b < 4; b++)
                {
                    // The blocks go left to right, then top to bottom: b = 3 gives row offset 8
                    // and column offset 8.
                    var origin = (my * 16 + (b >> 1) * 8) * stride + mx * 16 + (b & 1) * 8;
                    for (var i = 0; i < 64; i++)
                        block[i] = yPlane[origin + (i >> 3) * stride + (i & 7)] - 128;
                    // Subtracting 128 centres samples on zero before the transform.
                    EncodeBlock(writer, block, lumDivisors, quantized, ref yPrediction, dcLuminance, acLuminance);
                }

                // Each chroma sample is the mean of a 2x2 group.
                var chromaOrigin = my * 16 * stride + mx * 16;
                foreach (var (plane, isCb) in new[] { (cbPlane, true), (crPlane, false) })
                {
                    for (var i = 0; i < 64; i++)
                    {
                        // Each 8x8 chroma block covers the whole 16x16 MCU: for i = 9 (row 1,
                        // column 1), the group starts 2 rows and 2 columns in.
                        var at = chromaOrigin + (i >> 3) * 2 * stride + (i & 7) * 2;
                        block[i] = (plane[at] + plane[at + 1] + plane[at + stride] + plane[at + stride + 1]) / 4 - 128;
                    }

                    // Cb is coded before Cr to match the component order in the frame header; each
                    // keeps its own prediction.
                    if (isCb)
                        EncodeBlock(writer, block, chromDivisors, quantized, ref cbPrediction, dcChrominance, acChrominance);
                    else
                        EncodeBlock(writer, block, chromDivisors, quantized, ref crPrediction, dcChrominance, acChrominance);
                }
            }
        }

        // Pending bits must be flushed before the end-of-image marker, or the last code would be
        // cut off.
        writer.Flush();
        output.Write([0xFF, 0xD9]);
        // The quality reported is the caller's value, not the clamped integer used for the tables.
        return new BraretorEncodedImage(output.ToArray(), BraretorImageFormat.Jpeg, width, height, options.Quality);
    }

    private static int[] ScaleTable(ReadOnlySpan<byte> table, int scale)
    {
        var scaled = new int[64];
        for (var i = 0; i < 64; i++)
            scaled[i] = Math.Clamp((table[i] * scale + 50) / 100, 1, 255);
        return scaled;
    }

    private static float[] Divisors(int[] table)
    {
        var divisors = new float[64];
        for (var i = 0; i < 64; i++)
            divisors[i] = (float)(table[i] * AanScale[i >> 3] * AanScale[i & 7] * 8);
        return divisors;
    }

    private static void EncodeBlock(BitWriter writer, float[] block, float[] divisors, Span<int> quantized, ref int prediction, HuffmanCode dc, HuffmanCode ac)
    {
        // The transform works in place; the code reads its coefficients back from block.
        BraretorFdct.Transform(block);
        for (var k = 0; k < 64; k++)
        {
            var natural = BraretorJpegConstants.ZigZag[k];
            // The coefficients are read in zigzag order, so the trailing zeros that the EOB symbol
            // drops come last.
            quantized[k] = (int)MathF.Round(block[natural] / divisors[natural], MidpointRounding.AwayFromZero);
        }

        // For example, DC values of 12 and then 9 are coded as 12 and -3.
        var difference = quantized[0] - prediction;
        prediction = quantized[0];
        var size = BitLength(difference);
        dc.Write(writer, size);
        // Negative values are sent in ones' complement: -3 with size 2 becomes (-4) & 3 = 0b00,
        // and 3 becomes 0b11.
        writer.Write(Magnitude(difference, size), size);

        var run = 0;
        for (var k = 1; k < 64; k++)
        {
            var value = quantized[k];
            if (value == 0)
            {
                run++;
                continue;
            }

            // Runs of more than 15 zeros are sent as ZRL symbols of 16.
            for (; run > 15; run -= 16)
                ac.Write(writer, 0xF0);
            // For example, 20 zeros and then the value 3 emit one ZRL, then symbol 0x42 and the
            // bits 11.
            size = BitLength(value);
            ac.Write(writer, run << 4 | size);
            writer.Write(Magnitude(value, size), size);
            run = 0;
        }

        // The EOB symbol is sent only when zeros remain after the last nonzero coefficient; a
        // block ending in a nonzero value needs none.
        if (run > 0)
            ac.Write(writer, 0x00);
    }

    /// <summary>
    /// This is the size category; for example, 5 and -5 both need 3 bits, and 0 needs none.
    /// </summary>
    private static int BitLength(int value) => value == 0 ? 0 : 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)Math.Abs(value));

    /// <summary>The low bits of a value, negative values as value - 1 (T.81 F.1.2.1).</summary>
    private static int Magnitude(int value, int size) => (value < 0 ? value - 1 : value) & ((1 << size) - 1);

    /// <summary>The code and length of each symbol of a Huffman table given as counts and values.</summary>
    private sealed class HuffmanCode
    {
        /// <summary>
        /// Both arrays are indexed by symbol value, so any byte symbol can be looked up directly.
        /// </summary>
        private readonly int[] _codes = new int[256];
        private readonly int[] _lengths = new int[256];

        public HuffmanCode(ReadOnlySpan<byte> counts, ReadOnlySpan<byte> values)
        {
            // These are canonical codes. For the DC luma table, symbol 0 gets 00, symbols 1 to 5
            // get 010 to 110, and symbol 6 gets 1110.
            var code = 0;
            var k = 0;
            for (var length = 1; length <= 16; length++)
            {
                for (var i = 0; i < counts[length - 1]; i++, k++)
                {
                    _codes[values[k]] = code++;
                    _lengths[values[k]] = length;
                }

                // Moving to the next length appends a zero bit to the next unused code.
                code <<= 1;
            }
        }

        public void Write(BitWriter writer, int symbol) => writer.Write(_codes[symbol], _lengths[symbol]);
    }

    /// <summary>Writes bits most significant first, with a zero byte stuffed after each 0xFF.</summary>
    private sealed class BitWriter(Stream output)
    {
        private uint _accumulator;
        /// <summary>
        /// The number of bits waiting in the accumulator, from 0 to 7 between calls.
        /// </summary>
        private int _count;

        public void Write(int bits, int length)
        {
            for (var i = length - 1; i >= 0; i--)
            {
                // Bits are taken from bit length - 1 down to bit 0, so codes go out most
                // significant first.
                _accumulator = _accumulator << 1 | (uint)((bits >> i) & 1);
                if (++_count == 8)
                    Emit();
            }
        }

        private void Emit()
        {
            // The cast keeps the low 8 bits, which are exactly the 8 bits collected.
            var b = (byte)_accumulator;
            output.WriteByte(b);
            // A stuffed zero keeps coded data from reading as a marker.
            if (b == 0xFF)
                output.WriteByte(0);
            _accumulator = 0;
            _count = 0;
        }

        /// <summary>Pads the last byte with one bits.</summary>
        public void Flush()
        {
            // Padding continues until the byte is complete and emitted, which may also stuff a
            // zero after it.
            while (_count != 0)
                Write(1, 1);
        }
    }
}
