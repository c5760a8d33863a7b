/*
 * Decodes symbols from a byte range with an AV1-style arithmetic decoder. Init sets the window and
 * fills it; each read compares the window's top against range splits derived from a CDF.
 * Renormalize then narrows and rescales the range, refilling bytes as needed. Read also adapts the
 * CDF in place unless updates were disabled.
 */
using System;

namespace Bit.Braretor;

internal sealed class BraretorAv1SymbolReader
{
    private byte[] _data = [];
    private int _pos;
    private int _end;
    /// <summary>
    /// Window of inverted input bytes; shifting it right by _cnt gives the value compared against
    /// range splits.
    /// </summary>
    private ulong _dif;
    private int _cnt;
    private uint _rng;
    private bool _disableUpdate;

    public void Init(byte[] data, int start, int size, bool disableCdfUpdate)
    {
        _data = data;
        _pos = start;
        _end = start + size;
        _dif = 0;
        _cnt = -15;
        _rng = 0x8000;
        _disableUpdate = disableCdfUpdate;
        Refill();
    }

    private void Refill()
    {
        while (_cnt < 40)
        {
            // Past the end, zero bytes are fed in, which become 0xFF after inversion.
            int b = _pos < _end ? _data[_pos] : 0;
            uint next = (uint)b;
            _pos++;
            _dif = (_dif << 8) | (~next & 0xFFu);
            _cnt += 8;
        }
    }

    public int Read(ushort[] cdf, int offset, int n)
    {
        uint c = (uint)(_dif >> _cnt);
        uint r = _rng >> 8;
        uint v = _rng;
        int val = -1;
        uint u;
        do
        {
            val++;
            u = v;
            // The loop stops at the first symbol whose threshold is at or below c, and u keeps the
            // previous threshold as that symbol's upper bound.
            v = ((r * ((32768u - cdf[offset + val]) >> 6)) >> 1) + (uint)(4 * (n - val - 1));
        } while (c < v);

        Renormalize(u - v, v);

        if (!_disableUpdate)
        {
            int count = cdf[offset + n];
            // The adaptation counter sits after the n entries. Example: n = 4 with count 0 gives
            // rate 3 + 0 + 0 + 2 = 5; the rate grows once count passes 15 and 31, and the counter
            // stops at 32.
            int rate = 3 + (count > 15 ? 1 : 0) + (count > 31 ? 1 : 0) + Math.Min(System.Numerics.BitOperations.Log2((uint)n), 2);
            for (int i = 0; i < n - 1; i++)
            {
                if (i < val)
                {
                    cdf[offset + i] -= (ushort)(cdf[offset + i] >> rate);
                }
                else
                {
                    cdf[offset + i] += (ushort)((32768 - cdf[offset + i]) >> rate);
                }
            }
            if (count < 32)
            {
                cdf[offset + n] = (ushort)(count + 1);
            }
        }

        return val;
    }

    public int ReadBoolWithProbability(uint cdf0)
    {
        uint c = (uint)(_dif >> _cnt);
        uint v = ((_rng >> 8) * ((32768u - cdf0) >> 6)) >> 1;
        v += 4;
        if (c < v)
        {
            Renormalize(v, 0);
            return 1;
        }
        Renormalize(_rng - v, v);
        return 0;
    }

    public int ReadBool()
    {
        uint c = (uint)(_dif >> _cnt);
        uint v = (_rng >> 8) << 7;
        v += 4;
        if (c < v)
        {
            Renormalize(v, 0);
            return 1;
        }
        Renormalize(_rng - v, v);
        return 0;
    }

    public int ReadLiteral(int n)
    {
        int x = 0;
        for (int i = 0; i < n; i++) x = (x << 1) | ReadBool();
        return x;
    }

    public int ReadNs(int n)
    {
        if (n <= 1) return 0;
        int l = System.Numerics.BitOperations.Log2((uint)n) + 1;
        // Example n = 5: l = 3, m = 3, so values 0 to 2 use two bits, and v = 3 reads one more bit
        // to give 3 or 4.
        int m = (1 << l) - n;
        int v = ReadLiteral(l - 1);
        if (v < m) return v;
        return (v << 1) - m + ReadBool();
    }

    private void Renormalize(uint rng, uint cur)
    {
        _dif -= (ulong)cur << _cnt;
        int d = System.Numerics.BitOperations.LeadingZeroCount(rng);
        // Brings the top set bit to bit 15; 0x1234 has 19 leading zeros, so it shifts left by 3.
        int bits = d - 16;
        _rng = rng << bits;
        _cnt -= bits;
        if (_cnt < 16) Refill();
    }
}
