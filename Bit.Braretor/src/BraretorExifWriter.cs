/*
 * Serializes Exif data as a little-endian TIFF block in this order: header, IFD0, the Exif,
 * Interoperability and GPS directories, then IFD1 with the JPEG thumbnail. Pointer fields are
 * rebuilt from which directories have entries. Each is written as a zero placeholder and patched
 * with the real offset once its target has been appended. Patch finds an entry by its position in
 * the tag-sorted directory, so it must be given the same instance that was written.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>Writes EXIF data as a little-endian TIFF structure (what follows "Exif\0\0").</summary>
public static class BraretorExifWriter
{
    public static byte[] Write(BraretorExifData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The header holds "II" for little-endian, the number 42, and IFD0's offset of 8, directly
        // after the header.
        var output = new List<byte>(512) { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 };

        // Sub-directories are written after IFD0 and linked through pointer fields, which must be in
        // IFD0 before its size is known, so placeholders are patched afterwards.
        var primary = data.Primary.Without(BraretorExifReader.ExifPointer, BraretorExifReader.GpsPointer);
        var exif = data.Exif.Without(BraretorExifReader.InteropPointer);
        // The Interoperability directory is reached only through the Exif directory. A non-empty
        // Interop therefore forces an Exif pointer even when Exif itself is empty.
        if (exif.Count > 0 || data.Interop.Count > 0) primary = primary.With(BraretorExifReader.ExifPointer, BraretorExifValue.FromLong(0));
        if (data.Gps.Count > 0) primary = primary.With(BraretorExifReader.GpsPointer, BraretorExifValue.FromLong(0));
        if (data.Interop.Count > 0) exif = exif.With(BraretorExifReader.InteropPointer, BraretorExifValue.FromLong(0));

        var hasThumbnail = !data.Thumbnail.IsEmpty;
        var ifd0 = WriteDirectory(output, primary, out var ifd0Next);
        if (primary.Contains(BraretorExifReader.ExifPointer))
        {
            var exifAt = WriteDirectory(output, exif, out _);
            Patch(output, ifd0, primary, BraretorExifReader.ExifPointer, exifAt);
            if (data.Interop.Count > 0)
                Patch(output, exifAt, exif, BraretorExifReader.InteropPointer, WriteDirectory(output, data.Interop, out _));
        }
        if (data.Gps.Count > 0)
            Patch(output, ifd0, primary, BraretorExifReader.GpsPointer, WriteDirectory(output, data.Gps, out _));

        if (hasThumbnail)
        {
            var ifd1 = new BraretorExifDirectory()
                .With(0x0103, BraretorExifValue.FromShort(6)) // JPEG compression
                .With(BraretorExifReader.ThumbnailOffset, BraretorExifValue.FromLong(0))
                .With(BraretorExifReader.ThumbnailLength, BraretorExifValue.FromLong((uint)data.Thumbnail.Length));
            var ifd1At = WriteDirectory(output, ifd1, out _);
            // IFD0's next-IFD link, left 0 by WriteDirectory, is pointed at IFD1 so readers find
            // the thumbnail.
            SetU32(output, ifd0Next, (uint)ifd1At);
            Align(output);
            // The thumbnail's offset is only known here, at the aligned end of IFD1's data, where
            // its bytes are appended next.
            Patch(output, ifd1At, ifd1, BraretorExifReader.ThumbnailOffset, output.Count);
            output.AddRange(data.Thumbnail.ToArray());
        }

        return output.ToArray();
    }

    // Writes a directory and its out-of-line values; returns its offset and where its next-IFD link is.
    private static int WriteDirectory(List<byte> output, BraretorExifDirectory directory, out int nextLink)
    {
        Align(output);
        var start = output.Count;
        var count = directory.Count;
        // Out-of-line values follow the 2-byte count, 12 bytes per entry and the 4-byte next link.
        // With 3 entries at offset 8, they start at 8 + 2 + 36 + 4 = 50.
        var valuesAt = start + 2 + count * 12 + 4;
        var values = new List<byte>();
        AddU16(output, (ushort)count);
        foreach (var (tag, value) in directory)
        {
            AddU16(output, tag);
            AddU16(output, value.Type);
            AddU32(output, (uint)value.Count);
            // Data of four bytes or less is stored in the entry itself, zero-padded to four.
            if (value.Data.Length <= 4)
            {
                output.AddRange(value.Data);
                for (var i = value.Data.Length; i < 4; i++) output.Add(0);
            }
            else
            {
                AddU32(output, (uint)(valuesAt + values.Count));
                values.AddRange(value.Data);
                // Padding keeps every out-of-line value on an even offset.
                if ((values.Count & 1) == 1) values.Add(0);
            }
        }

        nextLink = output.Count;
        AddU32(output, 0);
        output.AddRange(values);
        return start;
    }

    private static void Patch(List<byte> output, int directoryAt, BraretorExifDirectory directory, ushort tag, int value)
    {
        var index = 0;
        foreach (var (t, _) in directory)
        {
            // The index counts positions in the same sorted order WriteDirectory used; a tag not
            // in the directory leaves the output unchanged.
            if (t == tag)
            {
                SetU32(output, directoryAt + 2 + index * 12 + 8, (uint)value);
                return;
            }
            index++;
        }
    }

    private static void Align(List<byte> output)
    {
        if ((output.Count & 1) == 1) output.Add(0);
    }

    private static void AddU16(List<byte> output, ushort value)
    {
        output.Add((byte)value);
        output.Add((byte)(value >> 8));
    }

    private static void AddU32(List<byte> output, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        foreach (var b in bytes) output.Add(b);
    }

    private static void SetU32(List<byte> output, int at, uint value)
    {
        for (var i = 0; i < 4; i++) output[at + i] = (byte)(value >> (8 * i));
    }
}
