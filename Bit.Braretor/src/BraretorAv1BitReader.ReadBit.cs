namespace Bit.Braretor;

internal ref partial struct BraretorAv1BitReader
{
    /// <summary>Reads one bit, most significant first; past the end of the data reads as an error.</summary>
    public int ReadBit()
    {
        long byteIndex = _bitPos >> 3;
        if (byteIndex >= _data.Length)
            throw new BraretorImageDecodeException("Truncated AV1 header.");
        int bit = (_data[(int)byteIndex] >> (7 - (int)(_bitPos & 7))) & 1;
        _bitPos++;
        return bit;
    }
}
