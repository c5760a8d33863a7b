/*
 * Reads bits most significant first from a byte span, advancing one shared bit offset; the signed,
 * non-symmetric and uvlc readers all build on ReadBits, while ReadLeb128 reads raw bytes by offset
 * without moving that position.
 */
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

internal ref partial struct BraretorAv1BitReader
{
    private readonly ReadOnlySpan<byte> _data;
    private long _bitPos;

    public BraretorAv1BitReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _bitPos = 0;
    }

    public readonly long BitPosition => _bitPos;

    public bool ReadFlag() => ReadBit() != 0;

    public uint ReadBits(int n)
    {
        uint value = 0;
        for (int i = 0; i < n; i++)
            value = (value << 1) | (uint)ReadBit();
        return value;
    }

    public int Read(int n) => (int)ReadBits(n);

    public int ReadSigned(int n)
    {
        int value = (int)ReadBits(n);
        int mask = 1 << (n - 1);
        if ((value & mask) == 0)
            return value;
        // Two's complement: for n=4, bits 1110 give 14 and mask 8, so 14-16 = -2.
        return value - (2 * mask);
    }

    public int ReadNs(int n)
    {
        if (n <= 1)
            return 0;

        int w = System.Numerics.BitOperations.Log2((uint)n) + 1;
        int m = (1 << w) - n;
        // For n=5, w=3 and m=3: values 0 to 2 take two bits, while v=3 reads one more bit to give
        // 3 or 4.
        int v = Read(w - 1);
        if (v < m)
            return v;
        return (v << 1) - m + ReadBit();
    }

    public uint ReadUvlc()
    {
        int zeros = 0;
        while (ReadBit() == 0)
        {
            zeros++;
            if (zeros > 40)
                throw new BraretorImageDecodeException("Invalid AV1 uvlc value.");
        }
        if (zeros >= 32)
            return uint.MaxValue;
        // Bits 00110 give zeros=2, then ReadBits returns 2, plus 3 yields 5.
        return ReadBits(zeros) + (uint)((1L << zeros) - 1);
    }

    /// <summary>
    /// Rounds up to a multiple of 8, so 13 becomes 16 and 16 stays.
    /// </summary>
    public void ByteAlign() => _bitPos = (_bitPos + 7) & ~7L;

    public static int ReadLeb128(ReadOnlySpan<byte> data, int pos, out ulong value)
    {
        value = 0;
        for (int i = 0; i < 8; i++)
        {
            // Returns the bytes consumed, or 0 if the data ends first or no byte within 8 lacks
            // the continuation bit.
            if (pos + i >= data.Length)
                return 0;
            byte b = data[pos + i];
            value |= (ulong)(b & 0x7F) << (i * 7);
            if ((b & 0x80) == 0)
                return i + 1;
        }
        return 0;
    }
}
