/*
 * Reads metadata from PNG bytes by walking the chunk list: a ref struct enumerator yields each
 * chunk's type and a slice of its data, and ReadMetadata picks out the iCCP, eXIf and iTXt chunks.
 * ICC profiles and compressed XMP go through Inflate, which caps the output size and throws
 * InvalidDataException, which the readers turn into null. Deflate and WriteChunk produce zlib data
 * and framed chunks in the same layout.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Bit.Braretor;

/// <summary>Walks the chunks of a PNG stream and reads the metadata they carry.</summary>
public static class BraretorPngContainer
{
    public static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>A chunk: its four-letter type as a big-endian number and its data.</summary>
    public readonly ref struct Chunk
    {
        public Chunk(uint type, ReadOnlySpan<byte> data)
        {
            Type = type;
            Data = data;
        }

        public uint Type { get; }

        public ReadOnlySpan<byte> Data { get; }
    }

    public ref struct ChunkEnumerator
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        internal ChunkEnumerator(ReadOnlySpan<byte> data)
        {
            _data = data;
            // Input without the signature starts at the end, so enumeration yields no chunks.
            _position = data.StartsWith(Signature) ? Signature.Length : data.Length;
            Current = default;
        }

        public Chunk Current { get; private set; }

        /// <summary>
        /// Returning itself lets foreach run directly over the value EnumerateChunks returns.
        /// </summary>
        public readonly ChunkEnumerator GetEnumerator() => this;

        /// <summary>Stops at the end, at IEND or at a truncated chunk.</summary>
        public bool MoveNext()
        {
            // Twelve bytes frame every chunk: four for the length, four for the type, and a
            // trailing four-byte CRC, which is stepped over without checking.
            if (_position + 12 > _data.Length) return false;
            var length = BinaryPrimitives.ReadUInt32BigEndian(_data[_position..]);
            // The long arithmetic keeps position plus length from overflowing int, and a length
            // past the data ends enumeration instead of throwing.
            if (length > int.MaxValue || _position + 12L + length > _data.Length) return false;
            var type = BinaryPrimitives.ReadUInt32BigEndian(_data[(_position + 4)..]);
            Current = new Chunk(type, _data.Slice(_position + 8, (int)length));
            _position += 12 + (int)length;
            // Anything after IEND is ignored.
            if (type == IEND) _position = _data.Length;
            return true;
        }
    }

    public static ChunkEnumerator EnumerateChunks(ReadOnlySpan<byte> png) => new(png);

    public static uint MakeType(string name)
    {
        if (name is not { Length: 4 }) throw new ArgumentException("A chunk type has four letters.", nameof(name));
        // The first letter lands in the top byte, matching the big-endian read in MoveNext.
        return (uint)(name[0] << 24 | name[1] << 16 | name[2] << 8 | name[3]);
    }

    internal static readonly uint IHDR = MakeType("IHDR"), PLTE = MakeType("PLTE"), IDAT = MakeType("IDAT"), IEND = MakeType("IEND"),
        TRNS = MakeType("tRNS"), ICCP = MakeType("iCCP"), EXIF = MakeType("eXIf"), ITXT = MakeType("iTXt");

    internal const string XmpKeyword = "XML:com.adobe.xmp";

    /// <summary>Reads the ICC profile, EXIF and XMP of a PNG, or null when it is no PNG.</summary>
    public static BraretorImageMetadata? ReadMetadata(ReadOnlySpan<byte> png, string? fileName = null)
    {
        if (!png.StartsWith(Signature)) return null;
        ReadOnlyMemory<byte> icc = default, xmp = default;
        BraretorExifData? exif = null;
        // When a chunk type repeats, the last one read wins, and metadata is returned even if no
        // chunk matched.
        foreach (var chunk in EnumerateChunks(png))
        {
            if (chunk.Type == ICCP) icc = ReadIcc(chunk.Data);
            else if (chunk.Type == EXIF) exif = BraretorExifReader.Read(chunk.Data);
            else if (chunk.Type == ITXT && ReadXmp(chunk.Data) is { } packet) xmp = packet;
        }

        return new BraretorImageMetadata(exif, icc, xmp, BraretorImageFormat.Png, fileName);
    }

    private static byte[]? ReadIcc(ReadOnlySpan<byte> data)
    {
        // Profile name, a zero, the compression method (0 = zlib), then the deflated profile.
        var end = data.IndexOf((byte)0);
        // Rejects an empty name (end 0), a missing method byte and any method other than 0.
        if (end < 1 || end + 2 > data.Length || data[end + 1] != 0) return null;
        try
        {
            return Inflate(data[(end + 2)..], 64 * 1024 * 1024);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    private static byte[]? ReadXmp(ReadOnlySpan<byte> data)
    {
        // keyword \0 compressed-flag method language \0 translated \0 text
        var end = data.IndexOf((byte)0);
        // The keyword must equal the XMP keyword exactly, and end + 3 makes sure the compression
        // flag and method bytes exist.
        if (end < 0 || !data[..end].SequenceEqual(Encoding.ASCII.GetBytes(XmpKeyword)) || end + 3 > data.Length) return null;
        var compressed = data[end + 1] == 1;
        var rest = data[(end + 3)..];
        var language = rest.IndexOf((byte)0);
        if (language < 0) return null;
        rest = rest[(language + 1)..];
        var translated = rest.IndexOf((byte)0);
        if (translated < 0) return null;
        rest = rest[(translated + 1)..];
        try
        {
            return compressed ? Inflate(rest, 16 * 1024 * 1024) : rest.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    internal static byte[] Inflate(ReadOnlySpan<byte> zlib, long maxLength)
    {
        using var input = new MemoryStream(zlib.ToArray());
        using var inflater = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
            // The limit is checked after each write, so up to one 81920-byte buffer past it is
            // read before throwing.
            if (output.Length > maxLength) throw new InvalidDataException("The compressed data expands beyond its limit.");
        }

        return output.ToArray();
    }

    internal static byte[] Deflate(ReadOnlySpan<byte> data, CompressionLevel level)
    {
        using var output = new MemoryStream();
        // The inner using disposes the zlib stream before ToArray, so its final block and checksum
        // are in the output, while leaveOpen keeps the MemoryStream usable.
        using (var deflater = new ZLibStream(output, level, leaveOpen: true))
        {
            deflater.Write(data);
        }

        return output.ToArray();
    }

    /// <summary>Writes one chunk: length, type, data and the CRC of type and data.</summary>
    internal static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, header[4..]);
        output.Write(header);
        output.Write(data);
        // The CRC covers the type and the data but not the length.
        var crc = BraretorCrc32.Update(BraretorCrc32.Update(0, header[4..]), data);
        Span<byte> trailer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(trailer, crc);
        output.Write(trailer);
    }
}
