/*
 * Parses a TIFF structure in either byte order into immutable directories: the primary IFD0, the
 * Exif, GPS and Interoperability directories reached through pointer fields, and the JPEG
 * thumbnail named by the directory chained after IFD0. Every value is stored little-endian,
 * whatever the source order. Malformed entries are skipped rather than failing the whole read;
 * only an unreadable header or IFD0 gives null.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>Reads the TIFF structure of an EXIF block (the bytes after "Exif\0\0").</summary>
public static class BraretorExifReader
{
    internal const ushort ExifPointer = 0x8769;
    internal const ushort GpsPointer = 0x8825;
    internal const ushort InteropPointer = 0xA005;
    internal const ushort ThumbnailOffset = 0x0201;
    internal const ushort ThumbnailLength = 0x0202;

    /// <summary>Parses a TIFF header and its directories; returns null when the data is no TIFF.</summary>
    public static BraretorExifData? Read(ReadOnlySpan<byte> tiff)
    {
        // Some writers keep the APP1 identifier in front of the TIFF header.
        if (tiff.StartsWith("Exif\0\0"u8)) tiff = tiff[6..];
        if (tiff.Length < 8) return null;
        bool little;
        if (tiff[0] == 'I' && tiff[1] == 'I') little = true;
        else if (tiff[0] == 'M' && tiff[1] == 'M') little = false;
        else return null;
        if (U16(tiff, 2, little) != 42) return null;

        var data = tiff.ToArray();
        // Shared by every ReadDirectory call below. A second visit to an offset yields null, which
        // ends cycles and stops two pointers from reading the same directory twice.
        var visited = new HashSet<long>();
        var ifd0Offset = U32(tiff, 4, little);
        var primary = ReadDirectory(data, ifd0Offset, little, visited, out var nextOffset);
        if (primary is null) return null;

        BraretorExifDirectory? exif = null, gps = null, interop = null;
        if (primary.Get(ExifPointer)?.GetInt32(0) is { } exifOffset)
        {
            exif = ReadDirectory(data, (uint)exifOffset, little, visited, out _);
            if (exif?.Get(InteropPointer)?.GetInt32(0) is { } interopOffset)
                interop = ReadDirectory(data, (uint)interopOffset, little, visited, out _);
        }
        if (primary.Get(GpsPointer)?.GetInt32(0) is { } gpsOffset)
            gps = ReadDirectory(data, (uint)gpsOffset, little, visited, out _);

        // IFD1 describes the thumbnail; only its JPEG bytes are kept.
        ReadOnlyMemory<byte> thumbnail = default;
        // The thumbnail is kept only when both fields exist and its range lies inside the data; it
        // is a slice of the copied array.
        if (nextOffset != 0 && ReadDirectory(data, nextOffset, little, visited, out _) is { } ifd1
            && ifd1.Get(ThumbnailOffset)?.GetInt32(0) is { } start && ifd1.Get(ThumbnailLength)?.GetInt32(0) is { } length
            && start >= 0 && length > 0 && (long)start + length <= data.Length)
        {
            thumbnail = data.AsMemory(start, length);
        }

        // The pointers are layout, not content: the writer recreates them.
        return new BraretorExifData(
            primary.Without(ExifPointer, GpsPointer),
            exif?.Without(InteropPointer),
            gps,
            interop,
            thumbnail);
    }

    private static BraretorExifDirectory? ReadDirectory(byte[] data, uint offset, bool little, HashSet<long> visited, out uint next)
    {
        next = 0;
        // An offset below 8 would point into the header, and the entry count needs two bytes. An
        // offset already seen returns null.
        if (offset < 8 || offset + 2L > data.Length || !visited.Add(offset)) return null;
        var span = (ReadOnlySpan<byte>)data;
        int count = U16(span, (int)offset, little);
        var directory = new BraretorExifDirectory();
        for (var i = 0; i < count; i++)
        {
            var entry = (int)offset + 2 + i * 12;
            if (entry + 12 > data.Length) break;
            var tag = U16(span, entry, little);
            var type = U16(span, entry + 2, little);
            var n = U32(span, entry + 4, little);
            var size = BraretorExifValue.SizeOf(type);
            // Unknown types and empty fields are dropped. Capping n at int.MaxValue / 8 keeps size
            // * n, with size at most 8, inside an int for the casts below.
            if (size == 0 || n == 0 || n > int.MaxValue / 8) continue;
            var total = (long)size * n;
            // Values of four bytes or less sit in the entry's own offset slot: 2 SHORTs (4 bytes)
            // are inline, while 3 SHORTs (6 bytes) are read from the offset.
            var at = total <= 4 ? (uint)(entry + 8) : U32(span, entry + 8, little);
            if (at + total > data.Length) continue;
            var bytes = data.AsSpan((int)at, (int)total).ToArray();
            if (!little) Swap(bytes, type, size);
            directory = directory.With(tag, new BraretorExifValue(type, (int)n, bytes));
        }

        var nextAt = (int)offset + 2 + count * 12;
        // The next-IFD link follows the count entries; it stays 0 when it would lie past the data.
        if (nextAt + 4 <= data.Length) next = U32(span, nextAt, little);
        return directory;
    }

    // Big-endian numbers are turned little-endian element by element (rationals per half).
    private static void Swap(byte[] bytes, ushort type, int size)
    {
        // A RATIONAL or SRATIONAL is two 4-byte halves, each reversed on its own; single-byte
        // types need no change.
        var unit = type is 5 or 10 ? 4 : size;
        if (unit == 1) return;
        for (var i = 0; i + unit <= bytes.Length; i += unit) bytes.AsSpan(i, unit).Reverse();
    }

    private static ushort U16(ReadOnlySpan<byte> s, int at, bool little) =>
        little ? BinaryPrimitives.ReadUInt16LittleEndian(s[at..]) : BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    private static uint U32(ReadOnlySpan<byte> s, int at, bool little) =>
        little ? BinaryPrimitives.ReadUInt32LittleEndian(s[at..]) : BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
