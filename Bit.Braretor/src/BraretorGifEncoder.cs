/*
 * Compresses palette indices into GIF image data using variable-width LZW codes, then packs those
 * codes into length-prefixed sub-blocks. EncodeAsync runs Encode synchronously. LzwCompress keeps
 * its string table in an open-addressed hash keyed on prefix code plus next index. It passes each
 * code, with its current width, to a SubBlockWriter, whose Finish call flushes the data and
 * terminates it.
 */
namespace Bit.Braretor;

public sealed partial class BraretorGifEncoder : IBraretorImageEncoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Gif];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions options,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Encode(image, options, cancellationToken));

    private static void LzwCompress(byte[] indices, int minimumCodeSize, Stream output,
        CancellationToken cancellationToken)
    {
        // The table has twice as many slots as the 4096 codes GIF allows, so linear probing always
        // reaches a free slot.
        int clear = 1 << minimumCodeSize, end = clear + 1, dictionarySize = 8192, mask = dictionarySize - 1;
        var keys = new int[dictionarySize];
        var values = new short[dictionarySize];
        var writer = new SubBlockWriter(output);

        int codeSize = minimumCodeSize + 1, next = end + 1;
        void Reset()
        {
            Array.Fill(keys, -1);
            codeSize = minimumCodeSize + 1;
            next = end + 1;
        }

        Reset();
        writer.WriteCode(clear, codeSize);
        if (indices.Length == 0)
        {
            writer.WriteCode(end, codeSize);
            writer.Finish();
            return;
        }

        int prefix = indices[0];
        for (int i = 1; i < indices.Length; i++)
        {
            if ((i & 0xFFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Prefix codes stay below 4096 and indices below 256, so the key fits in 20 bits; the
            // slot is taken from the top 13 bits of the multiplied key.
            int symbol = indices[i], key = (prefix << 8) | symbol;
            int slot = unchecked((int)((uint)(key * unchecked((int)0x9E3779B1)) >> 19)) & mask;
            while (keys[slot] != -1 && keys[slot] != key)
            {
                slot = (slot + 1) & mask;
            }

            if (keys[slot] == key)
            {
                prefix = values[slot];
            }
            else
            {
                writer.WriteCode(prefix, codeSize);
                // The code width grows when the next code would need one more bit; with minimum
                // size 8, adding code 512 moves from 9-bit to 10-bit codes. Once 4096 codes exist,
                // a clear code is sent at the current width and the table restarts.
                if (next < 4096)
                {
                    keys[slot] = key;
                    values[slot] = (short)next;
                    if (next == 1 << codeSize)
                    {
                        codeSize++;
                    }

                    next++;
                }
                else
                {
                    writer.WriteCode(clear, codeSize);
                    Reset();
                }

                prefix = symbol;
            }
        }

        writer.WriteCode(prefix, codeSize);
        // The end code is widened by the same rule used when an entry is added.
        if (next < 4096 && next == 1 << codeSize)
        {
            codeSize++;
        }

        writer.WriteCode(end, codeSize);
        writer.Finish();
    }

    /// <summary>Packs variable-width LZW codes into GIF's length-delimited data sub-blocks using one reusable block buffer.</summary>
    private sealed class SubBlockWriter
    {
        private readonly Stream _output;

        private readonly byte[] _block;

        private int _used;

        private int _bits;

        private int _pending;

        public SubBlockWriter(Stream output)
        {
            _output = output;
            _block = new byte[255];
        }

        /// <summary>
        /// Codes are packed least significant bit first; fewer than 8 bits stay pending between
        /// calls, so a 12-bit code fits in the accumulator.
        /// </summary>
        public void WriteCode(int code, int size)
        {
            _pending |= code << _bits;
            _bits += size;
            while (_bits >= 8)
            {
                Put((byte)_pending);
                _pending >>= 8;
                _bits -= 8;
            }
        }

        public void Finish()
        {
            // Leftover bits go out as one last partial byte, and then a zero-length block ends the
            // image data.
            if (_bits > 0)
            {
                Put((byte)_pending);
            }

            Flush();
            _output.WriteByte(0);
        }

        private void Put(byte value)
        {
            _block[_used++] = value;
            if (_used == _block.Length)
            {
                Flush();
            }
        }

        private void Flush()
        {
            // An empty block is skipped because a zero length byte would mark the end of the data.
            if (_used == 0)
            {
                return;
            }

            _output.WriteByte((byte)_used);
            _output.Write(_block, 0, _used);
            _used = 0;
        }
    }
}
