using System;
using System.Runtime.InteropServices;

namespace Bit.Braretor;

/// <summary>
/// Boolean decoder of VP8, RFC 6386 section 7: number compare,
/// probability sets, normalization.
/// </summary>
internal sealed class BraretorVp8BoolDecoder
{
    private readonly byte[] _data;
    private int _pos;
    private readonly int _end;
    private ulong _value;
    private int _bits;
    private uint _range = 255;

    public BraretorVp8BoolDecoder(ReadOnlyMemory<byte> data)
    {
        // Array-backed memory is read in place; other memory is copied once so the decoder can
        // index a plain array.
        var segment = MemoryMarshal.TryGetArray(data, out var arraySegment)
            ? arraySegment
            : new ArraySegment<byte>(data.ToArray());
        _data = segment.Array!;
        _pos = segment.Offset;
        _end = segment.Offset + segment.Count;
        Fill();
    }

    public bool IsOverrun { get; private set; }

    private void Fill()
    {
        // Bytes stay MSB-aligned in _value; stopping above 56 bits keeps the shift 56 - _bits
        // non-negative.
        while (_bits <= 56 && _pos < _end)
        {
            _value |= (ulong)_data[_pos++] << (56 - _bits);
            _bits += 8;
        }

        if (_bits < 8)
        {
            // Reading past the end: padded with zeros (spec behavior,
            // detectable via IsOverrun).
            IsOverrun = true;
            // Counting 64 zero bits lets decoding continue; IsOverrun is never cleared once set.
            _bits = 64;
        }
    }

    /// <summary>Read a bit with the given probability that a bit is 0 (RFC 7.3).</summary>
    public bool GetBit(int probability)
    {
        if (_bits < 8)
        {
            Fill();
        }

        // Split lies in 1..range-1; range 255 with probability 128 gives 1 + (254 * 128 >> 8) =
        // 128.
        uint split = 1 + (((_range - 1) * (uint)probability) >> 8);
        ulong bigSplit = (ulong)split << 56;

        bool bit;
        if (_value >= bigSplit)
        {
            _range -= split;
            _value -= bigSplit;
            bit = true;
        }
        else
        {
            _range = split;
            bit = false;
        }

        // Normalize: shift range to at least 0x80.
        int shift = System.Numerics.BitOperations.LeadingZeroCount(_range) - 24;
        // Range is 1..255 here, so shift is 0..7 and restores range to 128..255; range 3 shifts by
        // 6 to 192.
        _range <<= shift;
        _value <<= shift;
        _bits -= shift;

        return bit;
    }

    /// <summary>Read a bit with probability 128.</summary>
    public bool ReadFlag() => GetBit(128);

    /// <summary>Read an n-bit unsigned value, MSB first (L(n) in the spec).</summary>
    public int ReadLiteral(int bits)
    {
        int v = 0;
        while (bits-- > 0)
        {
            v = (v << 1) | (GetBit(128) ? 1 : 0);
        }

        return v;
    }

    /// <summary>
    /// Read an n-bit magnitude plus sign: the decoder reads the magnitude
    /// bits first, then the sign flag (RFC 7.3).
    /// </summary>
    public int ReadSigned(int bits)
    {
        int magnitude = ReadLiteral(bits);
        return ReadFlag() ? -magnitude : magnitude;
    }
}
