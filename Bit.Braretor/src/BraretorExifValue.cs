/*
 * Wraps one TIFF field as a type code, an element count and little-endian bytes. Factory methods
 * encode values for the writer, and accessors decode single elements. GetInt32 handles the integer
 * types and GetDouble handles rationals and floats, each deferring to the other for the rest.
 */
using System.Buffers.Binary;
using System.Text;

namespace Bit.Braretor;

/// <summary>
/// One EXIF/TIFF field: its type code (1 BYTE, 2 ASCII, 3 SHORT, 4 LONG, 5 RATIONAL, 7 UNDEFINED,
/// 9 SLONG, 10 SRATIONAL, ...), its count and its bytes, held little-endian.
/// </summary>
public sealed class BraretorExifValue
{
    public BraretorExifValue(ushort type, int count, byte[] data)
    {
        Type = type;
        Count = count;
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public ushort Type { get; }

    public int Count { get; }

    public byte[] Data { get; }

    /// <summary>The size of one element of a type, or 0 for an unknown type.</summary>
    public static int SizeOf(ushort type) => type switch
    {
        1 or 2 or 6 or 7 => 1,
        3 or 8 => 2,
        4 or 9 or 11 => 4,
        5 or 10 or 12 => 8,
        _ => 0,
    };

    public static BraretorExifValue FromShort(params ushort[] values)
    {
        var data = new byte[values.Length * 2];
        // Each SHORT takes two bytes at i * 2, lowest byte first, matching the form the reader
        // produces.
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * 2), values[i]);
        return new(3, values.Length, data);
    }

    public static BraretorExifValue FromLong(params uint[] values)
    {
        var data = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(i * 4), values[i]);
        return new(4, values.Length, data);
    }

    public static BraretorExifValue FromAscii(string text)
    {
        // The terminator is counted, so "Cam" becomes 4 bytes with Count 4; Encoding.ASCII turns
        // characters outside ASCII into '?'.
        var data = Encoding.ASCII.GetBytes(text + "\0");
        return new(2, data.Length, data);
    }

    public static BraretorExifValue FromRational(uint numerator, uint denominator)
    {
        var data = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(data, numerator);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), denominator);
        return new(5, 1, data);
    }

    /// <summary>Element <paramref name="index"/> as an integer (a rational gives its rounded quotient), or null.</summary>
    public int? GetInt32(int index)
    {
        // An index outside 0..Count-1 gives null rather than throwing; it is checked against
        // Count, not against the length of Data.
        if (index < 0 || index >= Count) return null;
        var span = Data.AsSpan();
        // A LONG above int.MaxValue is clamped to it. A rational is rounded to even, so 7/2 gives
        // 4 and 5/2 gives 2. ASCII and unknown types give null.
        return Type switch
        {
            1 or 7 => span[index],
            6 => (sbyte)span[index],
            3 => BinaryPrimitives.ReadUInt16LittleEndian(span[(index * 2)..]),
            8 => BinaryPrimitives.ReadInt16LittleEndian(span[(index * 2)..]),
            4 => (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(span[(index * 4)..])),
            9 => BinaryPrimitives.ReadInt32LittleEndian(span[(index * 4)..]),
            5 or 10 => GetDouble(index) is { } d ? (int)Math.Round(d) : null,
            _ => null,
        };
    }

    public double? GetDouble(int index)
    {
        if (index < 0 || index >= Count) return null;
        var span = Data.AsSpan();
        switch (Type)
        {
            case 5:
                // Element i of a rational occupies bytes i*8 to i*8+7, numerator first; a zero
                // denominator gives null instead of infinity or NaN.
                var d = BinaryPrimitives.ReadUInt32LittleEndian(span[(index * 8 + 4)..]);
                return d == 0 ? null : BinaryPrimitives.ReadUInt32LittleEndian(span[(index * 8)..]) / (double)d;
            case 10:
                var sd = BinaryPrimitives.ReadInt32LittleEndian(span[(index * 8 + 4)..]);
                return sd == 0 ? null : BinaryPrimitives.ReadInt32LittleEndian(span[(index * 8)..]) / (double)sd;
            case 11:
                return BinaryPrimitives.ReadSingleLittleEndian(span[(index * 4)..]);
            case 12:
                return BinaryPrimitives.ReadDoubleLittleEndian(span[(index * 8)..]);
            default:
                // Integer types are widened from GetInt32; for ASCII or an unknown type this
                // yields null.
                return GetInt32(index);
        }
    }

    /// <summary>An ASCII value without its terminator, or null for other types.</summary>
    public string? GetString() => Type == 2 ? Encoding.ASCII.GetString(Data).TrimEnd('\0') : null;

    /// <summary>
    /// Non-text values list at most their first 16 elements, and a null element prints as empty.
    /// </summary>
    public override string ToString() => GetString() ?? string.Join(", ", Enumerable.Range(0, Math.Min(Count, 16)).Select(i => GetDouble(i)));
}
