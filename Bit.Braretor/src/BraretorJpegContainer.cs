using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>Walks the marker segments of a JPEG stream and reads the metadata they carry.</summary>
public static class BraretorJpegContainer
{
    /// <summary>A marker segment: the marker byte (the one after 0xFF) and where its payload lies
    /// in the data (after the two length bytes).</summary>
    public readonly record struct Segment(byte Marker, int PayloadOffset, int PayloadLength);

    /// <summary>
    /// Enumerates the segments from SOI up to and including the first SOS; the entropy-coded data
    /// after it is not walked. Markers without a payload (RSTn, TEM) are skipped.
    /// </summary>
    public ref struct SegmentEnumerator
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        internal SegmentEnumerator(ReadOnlySpan<byte> data)
        {
            _data = data;
            _position = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8 ? 2 : data.Length;
            Current = default;
        }

        public Segment Current { get; private set; }

        public readonly SegmentEnumerator GetEnumerator() => this;

        public bool MoveNext()
        {
            while (_position + 4 <= _data.Length)
            {
                if (_data[_position] != 0xFF)
                {
                    _position++;
                    continue;
                }

                var marker = _data[_position + 1];
                // Fill bytes and markers that stand alone.
                if (marker == 0xFF || marker is >= 0xD0 and <= 0xD7 || marker is 0x01 or 0x00)
                {
                    _position++;
                    continue;
                }

                if (marker == 0xD9)
                    break;

                var length = BinaryPrimitives.ReadUInt16BigEndian(_data[(_position + 2)..]);
                if (length < 2 || _position + 2 + length > _data.Length)
                    break;

                Current = new Segment(marker, _position + 4, length - 2);
                _position = marker == 0xDA ? _data.Length : _position + 2 + length;
                return true;
            }

            _position = _data.Length;
            return false;
        }
    }

    public static SegmentEnumerator EnumerateSegments(ReadOnlySpan<byte> jpeg) => new(jpeg);

    private static ReadOnlySpan<byte> ExifId => "Exif\0\0"u8;
    private static ReadOnlySpan<byte> XmpId => "http://ns.adobe.com/xap/1.0/\0"u8;
    private static ReadOnlySpan<byte> IccId => "ICC_PROFILE\0"u8;

    /// <summary>Reads the EXIF (APP1), XMP (APP1) and ICC profile (APP2, possibly in several
    /// chunks) of a JPEG.</summary>
    public static BraretorImageMetadata ReadMetadata(ReadOnlySpan<byte> jpeg, string? fileName = null)
    {
        BraretorExifData? exif = null;
        ReadOnlyMemory<byte> xmp = default;
        var icc = new SortedDictionary<int, byte[]>();
        foreach (var segment in EnumerateSegments(jpeg))
        {
            var payload = jpeg.Slice(segment.PayloadOffset, segment.PayloadLength);
            if (segment.Marker == 0xE1 && payload.StartsWith(ExifId) && exif is null)
                exif = BraretorExifReader.Read(payload[ExifId.Length..]);
            else if (segment.Marker == 0xE1 && payload.StartsWith(XmpId) && xmp.IsEmpty)
                xmp = payload[XmpId.Length..].ToArray();
            else if (segment.Marker == 0xE2 && payload.StartsWith(IccId) && payload.Length > IccId.Length + 2)
                // The sequence number (from 1) and the chunk count precede each chunk.
                icc[payload[IccId.Length]] = payload[(IccId.Length + 2)..].ToArray();
        }

        ReadOnlyMemory<byte> profile = icc.Count == 0 ? default : icc.Values.SelectMany(static chunk => chunk).ToArray();
        return new BraretorImageMetadata(exif, profile, xmp, BraretorImageFormat.Jpeg, fileName);
    }

    /// <summary>The EXIF orientation, or Normal when there is none.</summary>
    public static BraretorOrientation ReadOrientation(ReadOnlySpan<byte> jpeg)
    {
        foreach (var segment in EnumerateSegments(jpeg))
        {
            var payload = jpeg.Slice(segment.PayloadOffset, segment.PayloadLength);
            if (segment.Marker == 0xE1 && payload.StartsWith(ExifId))
            {
                var orientation = BraretorExifReader.Read(payload[ExifId.Length..])?.Orientation ?? BraretorOrientation.Normal;
                return orientation == BraretorOrientation.Undefined ? BraretorOrientation.Normal : orientation;
            }
        }

        return BraretorOrientation.Normal;
    }

    /// <summary>Writes one segment: the marker and the big-endian length, then the payload.</summary>
    internal static void WriteSegment(Stream output, byte marker, ReadOnlySpan<byte> prefix, ReadOnlySpan<byte> payload)
    {
        var length = 2 + prefix.Length + payload.Length;
        if (length > ushort.MaxValue)
            throw new BraretorImageEncodeException("A JPEG segment holds at most 65533 bytes.");
        output.WriteByte(0xFF);
        output.WriteByte(marker);
        output.WriteByte((byte)(length >> 8));
        output.WriteByte((byte)length);
        output.Write(prefix);
        output.Write(payload);
    }

    /// <summary>Writes the metadata the policy keeps: EXIF (reset upright) and XMP in APP1, the ICC
    /// profile in APP2 chunks.</summary>
    internal static void WriteMetadata(Stream output, BraretorImageMetadata? metadata, BraretorMetadataPolicy policy, int width, int height)
    {
        if (policy == BraretorMetadataPolicy.Remove || metadata is null) return;
        if (metadata.Exif is { } exif)
        {
            exif = exif.WithOrientation(BraretorOrientation.Normal).WithPixelDimensions(width, height).WithoutThumbnail();
            if (policy == BraretorMetadataPolicy.StripSensitive) exif = exif.StripSensitive();
            if (!exif.IsEmpty) WriteSegment(output, 0xE1, ExifId, exif.ToTiff());
        }

        if (!metadata.Xmp.IsEmpty && policy == BraretorMetadataPolicy.Preserve)
            WriteSegment(output, 0xE1, XmpId, metadata.Xmp.Span);

        var profile = metadata.IccProfile.Span;
        const int chunk = 65519;
        var count = (profile.Length + chunk - 1) / chunk;
        Span<byte> prefix = stackalloc byte[IccId.Length + 2];
        IccId.CopyTo(prefix);
        for (var i = 0; i < count; i++)
        {
            prefix[^2] = (byte)(i + 1);
            prefix[^1] = (byte)count;
            WriteSegment(output, 0xE2, prefix, profile.Slice(i * chunk, Math.Min(chunk, profile.Length - i * chunk)));
        }
    }
}
