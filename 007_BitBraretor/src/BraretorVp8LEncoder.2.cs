namespace Bit.Braretor;

internal static partial class BraretorVp8LEncoder
{
    private sealed partial class PrefixCode
    {
        /// <summary>
        /// The canonical code of each symbol from the code lengths (shorter codes first, equal
        /// lengths in symbol order), bit-reversed because the stream is written least significant
        /// bit first while a prefix code is read from its first bit.
        /// </summary>
        private static int[] CanonicalCodes(byte[] lengths)
        {
            Span<int> counts = stackalloc int[16];
            foreach (var length in lengths)
            {
                counts[length]++;
            }

            counts[0] = 0;
            Span<int> next = stackalloc int[16];
            var code = 0;
            for (var bits = 1; bits < 16; bits++)
            {
                code = (code + counts[bits - 1]) << 1;
                next[bits] = code;
            }

            var codes = new int[lengths.Length];
            for (var symbol = 0; symbol < lengths.Length; symbol++)
            {
                int length = lengths[symbol];
                if (length == 0)
                {
                    continue;
                }

                var value = next[length]++;
                var reversed = 0;
                for (var i = 0; i < length; i++)
                {
                    reversed = (reversed << 1) | ((value >> i) & 1);
                }

                codes[symbol] = reversed;
            }

            return codes;
        }
    }
}
