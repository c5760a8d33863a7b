using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>Walks the RIFF chunks of a WebP file and reads and writes the metadata they carry.</summary>
public static class BraretorWebPContainer
{
    /// <summary>A chunk: its FourCC as a little-endian number and its data (padding excluded).</summary>
    public readonly ref struct Chunk
    {
        public Chunk(uint fourCC, ReadOnlySpan<byte> data)
        {
            FourCC = fourCC;
            Data = data;
        }

        public uint FourCC { get; }

        public ReadOnlySpan<byte> Data { get; }
    }

    public ref struct ChunkEnumerator
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        internal ChunkEnumerator(ReadOnlySpan<byte> data)
        {
            _data = data;
            // The chunks follow "RIFF", the file size and "WEBP"; the RIFF size bounds them.
            if (BraretorImageFormats.Detect(data) == BraretorImageFormat.WebP)
            {
                var riffEnd = 8L + BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
                _data = data[..(int)Math.Min(riffEnd, data.Length)];
                _position = 12;
            }
            else
            {
                _position = data.Length;
            }

            Current = default;
        }

        public Chunk Current { get; private set; }

        public readonly ChunkEnumerator GetEnumerator() => this;

        /// <summary>Stops at the end or at a truncated chunk.</summary>
        public bool MoveNext()
        {
            if (_position + 8 > _data.Length) return false;
            var fourCC = BinaryPrimitives.ReadUInt32LittleEndian(_data[_position..]);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(_data[(_position + 4)..]);
            if (_position + 8L + size > _data.Length) return false;
            Current = new Chunk(fourCC, _data.Slice(_position + 8, (int)size));
            // Odd-sized chunks are followed by one padding byte.
            _position += 8 + (int)size + (int)(size & 1);
            return true;
        }
    }

    public static ChunkEnumerator EnumerateChunks(ReadOnlySpan<byte> webp) => new(webp);

    public static uint MakeFourCC(string name)
    {
        if (name is not { Length: 4 }) throw new ArgumentException("A FourCC has four characters.", nameof(name));
        return (uint)(name[0] | name[1] << 8 | name[2] << 16 | name[3] << 24);
    }

    internal static readonly uint VP8 = MakeFourCC("VP8 "), VP8L = MakeFourCC("VP8L"), VP8X = MakeFourCC("VP8X"),
        ALPH = MakeFourCC("ALPH"), ICCP = MakeFourCC("ICCP"), EXIF = MakeFourCC("EXIF"), XMP = MakeFourCC("XMP "),
        ANIM = MakeFourCC("ANIM");

    /// <summary>Flags of the VP8X chunk.</summary>
    internal const byte IccFlag = 0x20, AlphaFlag = 0x10, ExifFlag = 0x08, XmpFlag = 0x04, AnimationFlag = 0x02;

    /// <summary>Reads the ICC profile, EXIF and XMP of a WebP, or null when it is no WebP.</summary>
    public static BraretorImageMetadata? ReadMetadata(ReadOnlySpan<byte> webp, string? fileName = null)
    {
        if (BraretorImageFormats.Detect(webp) != BraretorImageFormat.WebP) return null;
        ReadOnlyMemory<byte> icc = default, xmp = default;
        BraretorExifData? exif = null;
        foreach (var chunk in EnumerateChunks(webp))
        {
            if (chunk.FourCC == ICCP) icc = chunk.Data.ToArray();
            else if (chunk.FourCC == EXIF) exif = BraretorExifReader.Read(chunk.Data);
            else if (chunk.FourCC == XMP) xmp = chunk.Data.ToArray();
        }

        return new BraretorImageMetadata(exif, icc, xmp, BraretorImageFormat.WebP, fileName);
    }

    /// <summary>
    /// Writes a WebP file around one image chunk ("VP8 " or "VP8L"). An extended header (VP8X) is
    /// added when there is an alpha chunk or metadata the policy keeps.
    /// </summary>
    internal static byte[] Write(string imageFourCC, ReadOnlySpan<byte> image, ReadOnlySpan<byte> alpha, int width, int height,
        BraretorImageMetadata? metadata, BraretorMetadataPolicy policy)
    {
        ReadOnlySpan<byte> icc = default, xmp = default;
        byte[]? exif = null;
        if (policy != BraretorMetadataPolicy.Remove && metadata is not null)
        {
            icc = metadata.IccProfile.Span;
            if (metadata.Exif is { } data)
            {
                // The pixels are written upright, so the orientation is reset and the thumbnail dropped.
                data = data.WithOrientation(BraretorOrientation.Normal).WithPixelDimensions(width, height).WithoutThumbnail();
                if (policy == BraretorMetadataPolicy.StripSensitive) data = data.StripSensitive();
                if (!data.IsEmpty) exif = data.ToTiff();
            }

            if (policy == BraretorMetadataPolicy.Preserve) xmp = metadata.Xmp.Span;
        }

        var flags = (byte)((icc.IsEmpty ? 0 : IccFlag) | (alpha.IsEmpty ? 0 : AlphaFlag) | (exif is null ? 0 : ExifFlag) | (xmp.IsEmpty ? 0 : XmpFlag));
        using var output = new MemoryStream();
        output.Write("RIFF\0\0\0\0WEBP"u8);
        if (flags != 0)
        {
            Span<byte> header = stackalloc byte[10];
            header.Clear();
            header[0] = flags;
            WriteUInt24(header[4..], width - 1);
            WriteUInt24(header[7..], height - 1);
            WriteChunk(output, "VP8X", header);
            if (!icc.IsEmpty) WriteChunk(output, "ICCP", icc);
            if (!alpha.IsEmpty) WriteChunk(output, "ALPH", alpha);
        }

        WriteChunk(output, imageFourCC, image);
        if (exif is not null) WriteChunk(output, "EXIF", exif);
        if (!xmp.IsEmpty) WriteChunk(output, "XMP ", xmp);

        var bytes = output.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)(bytes.Length - 8));
        return bytes;
    }

    private static void WriteUInt24(Span<byte> target, int value)
    {
        target[0] = (byte)value;
        target[1] = (byte)(value >> 8);
        target[2] = (byte)(value >> 16);
    }

    private static void WriteChunk(Stream output, string fourCC, ReadOnlySpan<byte> data)
    {
        Span<byte> header = stackalloc byte[8];
        for (var i = 0; i < 4; i++) header[i] = (byte)fourCC[i];
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)data.Length);
        output.Write(header);
        output.Write(data);
        if ((data.Length & 1) != 0) output.WriteByte(0);
    }
}
