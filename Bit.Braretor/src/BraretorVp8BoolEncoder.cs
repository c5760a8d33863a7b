/*
 * Encodes booleans into an arithmetic-coded byte stream that BraretorVp8BoolDecoder reads back,
 * using the same split formula so each PutBit pairs with one GetBit of equal probability. PutBit
 * narrows the range, then shifts bits out of _bottom into _buffer and carries overflow into bytes
 * already written. Finish flushes the pending bits and returns a trimmed copy; each call appends
 * more bytes, so it belongs after the last bit.
 */
using System;

namespace Bit.Braretor;

/// <summary>
/// Boolean encoder, the mirror image of RFC 6386 7.3. Produces
/// VP8 partition streams that the decoder reads back.
/// </summary>
internal sealed class BraretorVp8BoolEncoder
{
    private byte[] _buffer;
    private int _length;
    private uint _bottom;
    private uint _range = 255;
    /// <summary>
    /// Counts shifts until the next byte is complete; starting at 24 holds back the first byte
    /// until 24 bits have been shifted.
    /// </summary>
    private int _bitCount = 24;

    public BraretorVp8BoolEncoder(int capacity)
    {
        _buffer = new byte[capacity];
    }

    public void PutBit(int probability, bool bit)
    {
        uint split = 1 + (((_range - 1) * (uint)probability) >> 8);

        if (bit)
        {
            _bottom += split;
            _range -= split;
        }
        else
        {
            _range = split;
        }

        while (_range < 128)
        {
            _range <<= 1;
            // A set top bit would be lost by the shift, so it is carried into the output bytes
            // written so far.
            if ((_bottom & 0x80000000u) != 0)
            {
                AddOne();
            }

            _bottom <<= 1;
            if (--_bitCount == 0)
            {
                Emit((byte)(_bottom >> 24));
                _bottom &= 0x00FFFFFFu;
                _bitCount = 8;
            }
        }
    }

    public void PutFlag(bool value) => PutBit(128, value);

    public void PutLiteral(int value, int bits)
    {
        while (bits-- > 0)
        {
            PutBit(128, ((value >> bits) & 1) != 0);
        }
    }

    private void AddOne()
    {
        int i = _length - 1;
        // Trailing 0xFF bytes overflow to 0 and pass the carry on to the byte before them.
        while (_buffer[i] == 0xFF)
        {
            _buffer[i--] = 0;
        }

        _buffer[i]++;
    }

    private void Emit(byte b)
    {
        if (_length == _buffer.Length)
        {
            Array.Resize(ref _buffer, _buffer.Length * 2);
        }

        _buffer[_length++] = b;
    }

    public byte[] Finish()
    {
        int count = _bitCount;
        uint bottom = _bottom;
        if (((int)bottom & (1 << (32 - count))) != 0)
        {
            AddOne();
        }

        bottom <<= count & 7;
        count >>= 3;

        while ((count -= 1) >= 0)
        {
            bottom <<= 8;
        }

        for (int i = 0; i < 4; i++)
        {
            Emit((byte)(bottom >> 24));
            bottom <<= 8;
        }

        return _buffer.AsSpan(0, _length).ToArray();
    }
}
