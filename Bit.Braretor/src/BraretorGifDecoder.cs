/*
 * Decodes only the first image of a GIF onto a cleared canvas the size of its logical screen.
 * Decode walks the block stream, reading an optional global colour table and keeping the
 * transparent index from the latest graphic control extension. It stops at the first image
 * descriptor: that frame's sub-blocks are LZW-decompressed into palette indices and written row by
 * row at the frame's offset, in interlaced order when the frame is flagged. Pixels matching the
 * transparent index, or falling outside the screen, keep the canvas's transparent black.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>Decodes the first frame of a GIF onto its logical screen, with transparency and interlacing.</summary>
public sealed class BraretorGifDecoder : IBraretorImageDecoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Gif];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        // Returns null instead of throwing, so callers can probe. The logical screen width and
        // height are little-endian 16-bit values at offsets 6 and 8.
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Gif || data.Length < 13) return null;
        return new BraretorImageInfo(BinaryPrimitives.ReadUInt16LittleEndian(data[6..]), BinaryPrimitives.ReadUInt16LittleEndian(data[8..]), BraretorImageFormat.Gif);
    }

    public ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Decode(data.Span, options, allocator, cancellationToken));

    public static BraretorImageBuffer Decode(ReadOnlySpan<byte> data, BraretorDecodeOptions? options = null, IBraretorPixelAllocator? allocator = null, CancellationToken cancellationToken = default)
    {
        options ??= BraretorDecodeOptions.Default;
        var limits = options.Limits ?? BraretorImageLimits.Default;
        limits.ValidateEncodedSize(data.Length);
        // Thirteen bytes are the six-byte signature plus the seven-byte logical screen descriptor
        // that the reads below depend on.
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Gif || data.Length < 13) throw new BraretorImageDecodeException("Not a GIF file.");
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);
        limits.Validate(width, height);
        // Bit 7 marks a global colour table, and the low three bits give its size exponent for
        // ReadTable.
        var flags = data[10];
        var position = 13;
        BraretorRgba32[]? global = null;
        if ((flags & 0x80) != 0) global = ReadTable(data, ref position, flags & 7);

        var transparentIndex = -1;
        // Running out of data before any image descriptor falls through to the "holds no image"
        // exception.
        while (position < data.Length)
        {
            var block = data[position++];
            // The trailer byte ends the stream, so a GIF with no image descriptor also ends with
            // the "holds no image" exception.
            if (block == 0x3B) break;
            if (block == 0x21)
            {
                if (position >= data.Length) break;
                var label = data[position++];
                // In a graphic control extension, data[position] is the block size, which must be
                // at least 4. Bit 0 of the next byte flags transparency, and byte +4 is the index.
                // The bounds check keeps those reads inside the data.
                if (label == 0xF9 && position + 5 <= data.Length && data[position] >= 4)
                {
                    // A later extension overrides an earlier one, so the last extension before the
                    // image wins. A value of -1 never matches a byte index.
                    transparentIndex = (data[position + 1] & 1) != 0 ? data[position + 4] : -1;
                }

                // position still points at the size byte, so every extension, including this one,
                // is skipped as sub-blocks up to its zero terminator.
                SkipSubBlocks(data, ref position);
                continue;
            }

            // Only extensions, the trailer and image descriptors are accepted. Any other byte is
            // rejected.
            if (block != 0x2C) throw new BraretorImageDecodeException($"Unexpected GIF block 0x{block:X2}.");
            if (position + 9 > data.Length) throw new BraretorImageDecodeException("Truncated GIF image descriptor.");
            int left = BinaryPrimitives.ReadUInt16LittleEndian(data[position..]);
            int top = BinaryPrimitives.ReadUInt16LittleEndian(data[(position + 2)..]);
            int frameWidth = BinaryPrimitives.ReadUInt16LittleEndian(data[(position + 4)..]);
            int frameHeight = BinaryPrimitives.ReadUInt16LittleEndian(data[(position + 6)..]);
            var frameFlags = data[position + 8];
            position += 9;
            // A local table replaces the global one. The exception is reached only when the frame
            // has no local table and the file has no global one.
            var table = (frameFlags & 0x80) != 0 ? ReadTable(data, ref position, frameFlags & 7) : global
                ?? throw new BraretorImageDecodeException("The GIF has no colour table.");
            if (position >= data.Length) throw new BraretorImageDecodeException("Truncated GIF image data.");
            var minimumCodeSize = data[position++];
            // The range 1 to 11 keeps the clear code and the first code width within the decoder's
            // 12-bit, 4096-entry tables.
            if (minimumCodeSize is < 1 or > 11) throw new BraretorImageDecodeException("Invalid GIF LZW code size.");
            var start = position;
            SkipSubBlocks(data, ref position);
            // The slice still includes each length byte and the terminator. Decompress strips them
            // itself.
            var indices = Decompress(data[start..position], minimumCodeSize, frameWidth * frameHeight, cancellationToken);

            // The buffer is cleared, so any area the frame doesn't cover stays transparent black.
            var image = BraretorImageBuffer.Create(width, height, allocator, true, limits);
            var interlaced = (frameFlags & 0x40) != 0;
            // Interlaced frames store their rows in four passes. For a frame five rows high, the
            // stored rows map to 0, 4, 2, 1 and 3.
            var rows = interlaced ? InterlacedRows(frameHeight) : Enumerable.Range(0, frameHeight);
            var source = 0;
            foreach (var row in rows)
            {
                var y = top + row;
                for (var x = 0; x < frameWidth; x++, source++)
                {
                    var index = indices[source];
                    // source still advances for skipped pixels, so the index stream stays aligned
                    // with the frame's layout.
                    if (index == transparentIndex || y >= height || left + x >= width) continue;
                    // An index beyond the colour table's length becomes opaque black rather than
                    // failing.
                    image.GetRow(y)[left + x] = index < table.Length ? table[index] : BraretorRgba32.Black;
                }
            }

            image.Metadata = new BraretorImageMetadata(format: BraretorImageFormat.Gif, fileName: options.FileName);
            return image;
        }

        throw new BraretorImageDecodeException("The GIF holds no image.");
    }

    private static BraretorRgba32[] ReadTable(ReadOnlySpan<byte> data, ref int position, int sizeBits)
    {
        // For example, 0 gives 2 entries and 7 gives 256. Each entry takes three bytes of RGB.
        var count = 2 << sizeBits;
        if (position + count * 3 > data.Length) throw new BraretorImageDecodeException("Truncated GIF colour table.");
        var table = new BraretorRgba32[count];
        for (var i = 0; i < count; i++) table[i] = new BraretorRgba32(data[position + i * 3], data[position + i * 3 + 1], data[position + i * 3 + 2]);
        position += count * 3;
        return table;
    }

    private static void SkipSubBlocks(ReadOnlySpan<byte> data, ref int position)
    {
        while (position < data.Length)
        {
            // A zero length is the block terminator. position is then left just past it.
            var length = data[position++];
            if (length == 0) return;
            position += length;
            // Checked only after the jump, so a length that overruns the data throws.
            if (position > data.Length) throw new BraretorImageDecodeException("Truncated GIF sub-block.");
        }
    }

    private static IEnumerable<int> InterlacedRows(int height)
    {
        foreach (var (start, step) in new[] { (0, 8), (4, 8), (2, 4), (1, 2) })
        {
            // The passes start on rows 0, 4, 2 and 1, stepping 8, 8, 4 and 2.
            for (var y = start; y < height; y += step) yield return y;
        }
    }

    // Variable-width LZW over the concatenated sub-blocks; missing pixels stay index 0.
    private static byte[] Decompress(ReadOnlySpan<byte> blocks, int minimumCodeSize, int count, CancellationToken cancellationToken)
    {
        // Only the payload bytes are collected. A final block shorter than its length byte gives
        // what is present.
        var data = new List<byte>(blocks.Length);
        for (var i = 0; i < blocks.Length;)
        {
            var length = blocks[i++];
            if (length == 0) break;
            for (var j = 0; j < length && i < blocks.Length; j++) data.Add(blocks[i++]);
        }

        // The output is sized to the frame. Codes that never arrive leave zeros.
        var output = new byte[count];
        // For example, a minimum code size of 2 gives clear 4 and end 5. New strings then start at
        // code 6, read with 3-bit codes.
        var clear = 1 << minimumCodeSize;
        var end = clear + 1;
        // Each table has 4096 entries, one per possible 12-bit code. For a code, first holds the
        // first byte of its string, suffix its last byte, and prefix the code of the rest.
        var prefix = new short[4096];
        var suffix = new byte[4096];
        var first = new byte[4096];
        var stack = new byte[4097];
        for (var i = 0; i < clear; i++)
        {
            suffix[i] = (byte)i;
            first[i] = (byte)i;
        }

        var codeSize = minimumCodeSize + 1;
        var next = end + 1;
        var previous = -1;
        var written = 0;
        int bits = 0, buffer = 0, at = 0;
        while (written < count)
        {
            // Bytes are packed least-significant bit first, so each new byte goes above the bits
            // already buffered.
            while (bits < codeSize && at < data.Count)
            {
                buffer |= data[at++] << bits;
                bits += 8;
            }

            // When there are not enough bits left for a full code, decoding ends.
            if (bits < codeSize) break;
            var code = buffer & ((1 << codeSize) - 1);
            buffer >>= codeSize;
            bits -= codeSize;
            // Cancellation is polled only when written is a multiple of 65536, which keeps the
            // check cheap.
            if ((written & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            // A clear code resets the code width and the next free code. Old entries are
            // overwritten as new strings are added.
            if (code == clear)
            {
                codeSize = minimumCodeSize + 1;
                next = end + 1;
                previous = -1;
                continue;
            }

            if (code == end) break;
            int current;
            var depth = 0;
            if (previous < 0)
            {
                // The first code after a clear must be a literal. Anything else ends decoding.
                if (code >= clear) break;
                output[written++] = (byte)code;
                previous = code;
                continue;
            }

            if (code < next)
            {
                current = code;
            }
            else if (code == next)
            {
                // The KwKwK case: the previous string plus its own first byte.
                stack[depth++] = first[previous];
                current = previous;
            }
            else
            {
                // A code beyond the next free slot can't be decoded. The rest of the output stays
                // zero.
                break;
            }

            var firstByte = first[current];
            // The walk follows the prefix chain from the string's last byte backwards. The stack
            // then pops the bytes in reading order.
            while (current >= clear)
            {
                stack[depth++] = suffix[current];
                current = prefix[current];
            }

            stack[depth++] = (byte)current;
            while (depth > 0 && written < count) output[written++] = stack[--depth];
            // Once all 4096 codes are used, no more entries are added and the width stays at 12
            // bits.
            if (next < 4096)
            {
                prefix[next] = (short)previous;
                suffix[next] = code == next ? firstByte : firstByte;
                first[next] = first[previous];
                next++;
                // The width grows when the next code needs another bit. For example, at 3 bits,
                // next reaching 8 switches to 4-bit codes.
                if (next == 1 << codeSize && codeSize < 12) codeSize++;
            }

            previous = code;
        }

        return output;
    }
}
