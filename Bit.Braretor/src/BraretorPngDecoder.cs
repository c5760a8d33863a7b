/*
 * Decodes a PNG held in memory into an RGBA image buffer. Identify reads only the first chunk,
 * which must be IHDR, along with the metadata and any tRNS that comes before the image data.
 * Decode first checks the header and limits. It then collects PLTE, tRNS and the concatenated IDAT
 * payload in one chunk walk, and inflates that payload within a bound computed from the pass
 * geometry. Each pass is then walked row by row: the row is unfiltered against the previous row of
 * the same pass, its samples are expanded through Pixel, and the pixels are scattered into the
 * image. Metadata is attached last, AutoOrient may replace the buffer, and the buffer is disposed
 * if any step throws.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>
/// Decodes PNG: every colour type and bit depth, palettes with tRNS transparency, Adam7
/// interlacing, and the iCCP, eXIf and XMP metadata. 16-bit samples are reduced to 8.
/// </summary>
public sealed class BraretorPngDecoder : IBraretorImageDecoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Png];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        // 33 bytes is the smallest input that can hold the 8-byte signature and a full IHDR chunk:
        // 4 bytes of length, 4 of type, 13 of data and 4 of CRC.
        if (!data.StartsWith(BraretorPngContainer.Signature) || data.Length < 33) return null;
        var header = ReadHeader(data);
        if (header is not { } h) return null;
        var orientation = BraretorPngContainer.ReadMetadata(data)?.Exif?.Orientation ?? BraretorOrientation.Normal;
        // Alpha is reported for grey-alpha (type 4) and RGBA (type 6), or for any type whose tRNS
        // chunk appears before the image data.
        return new BraretorImageInfo(h.Width, h.Height, BraretorImageFormat.Png, orientation, h.ColorType is 4 or 6 || HasTransparencyChunk(data));
    }

    public ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Decode(data.Span, options, allocator, cancellationToken));

    private readonly record struct Header(int Width, int Height, int BitDepth, int ColorType, bool Interlaced);

    private static Header? ReadHeader(ReadOnlySpan<byte> data)
    {
        // Only the first chunk is examined, because the loop returns on its first pass, so an IHDR
        // that is not first or is shorter than 13 bytes yields null. Width and height are unsigned
        // 32-bit values clamped to int.MaxValue before the cast so they never turn negative, and
        // byte 12 equal to 1 means Adam7.
        foreach (var chunk in BraretorPngContainer.EnumerateChunks(data))
        {
            if (chunk.Type != BraretorPngContainer.IHDR || chunk.Data.Length < 13) return null;
            var d = chunk.Data;
            return new Header((int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(d)), (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(d[4..])), d[8], d[9], d[12] == 1);
        }

        return null;
    }

    private static bool HasTransparencyChunk(ReadOnlySpan<byte> data)
    {
        foreach (var chunk in BraretorPngContainer.EnumerateChunks(data))
        {
            if (chunk.Type == BraretorPngContainer.TRNS) return true;
            // Scanning stops at the first IDAT, so a tRNS placed after image data is not counted
            // here, although the full walk in Decode still applies it.
            if (chunk.Type == BraretorPngContainer.IDAT) return false;
        }

        return false;
    }

    public static BraretorImageBuffer Decode(ReadOnlySpan<byte> data, BraretorDecodeOptions? options = null, IBraretorPixelAllocator? allocator = null, CancellationToken cancellationToken = default)
    {
        options ??= BraretorDecodeOptions.Default;
        allocator ??= BraretorPooledPixelAllocator.Shared;
        var limits = options.Limits ?? BraretorImageLimits.Default;
        limits.ValidateEncodedSize(data.Length);
        if (!data.StartsWith(BraretorPngContainer.Signature)) throw new BraretorImageDecodeException("Not a PNG file.");
        if (ReadHeader(data) is not { } header) throw new BraretorImageDecodeException("The PNG has no valid IHDR chunk.");
        var (width, height, depth, colorType, interlaced) = header;
        // Allowed bit depths per colour type: grey takes 1 to 16, palette 1 to 8, and RGB,
        // grey-alpha and RGBA only 8 or 16; any other colour type is rejected.
        var valid = colorType switch
        {
            0 => depth is 1 or 2 or 4 or 8 or 16,
            3 => depth is 1 or 2 or 4 or 8,
            2 or 4 or 6 => depth is 8 or 16,
            _ => false,
        };
        if (!valid) throw new BraretorImageDecodeException($"Unsupported PNG colour type {colorType} at bit depth {depth}.");
        limits.Validate(width, height);

        BraretorRgba32[]? palette = null;
        ReadOnlySpan<byte> transparency = default;
        using var compressed = new MemoryStream();
        foreach (var chunk in BraretorPngContainer.EnumerateChunks(data))
        {
            if (chunk.Type == BraretorPngContainer.PLTE)
            {
                // One or two trailing bytes that do not make a whole entry are dropped, and a
                // later PLTE replaces an earlier one.
                palette = new BraretorRgba32[chunk.Data.Length / 3];
                for (var i = 0; i < palette.Length; i++) palette[i] = new BraretorRgba32(chunk.Data[i * 3], chunk.Data[i * 3 + 1], chunk.Data[i * 3 + 2]);
            }
            else if (chunk.Type == BraretorPngContainer.TRNS)
            {
                // The span refers into the input data without a copy, and a later tRNS replaces an
                // earlier one.
                transparency = chunk.Data;
            }
            else if (chunk.Type == BraretorPngContainer.IDAT)
            {
                // The IDAT payloads form one zlib stream split across chunks, so they are appended
                // in file order before inflating.
                compressed.Write(chunk.Data);
            }
        }

        if (compressed.Length == 0) throw new BraretorImageDecodeException("The PNG has no image data.");
        if (colorType == 3)
        {
            if (palette is null) throw new BraretorImageDecodeException("The PNG's palette is missing.");
            // For palette images tRNS holds one alpha byte per entry; entries past its end are
            // left as read from PLTE.
            for (var i = 0; i < Math.Min(palette.Length, transparency.Length); i++) palette[i] = palette[i].WithAlpha(transparency[i]);
        }

        var channels = colorType switch { 0 or 3 => 1, 2 => 3, 4 => 2, _ => 4 };
        var bitsPerPixel = channels * depth;
        // Filters work on whole bytes, so the distance is at least 1: 2-bit grey has 2 bits per
        // pixel and so a distance of 1, while 16-bit RGBA has 64 bits and so a distance of 8.
        var bytesPerPixel = Math.Max(1, bitsPerPixel / 8);

        // The expected size bounds the inflate, so a zip bomb stops early.
        long expected = 0;
        foreach (var (_, _, _, _, w, h) in Passes(width, height, interlaced))
        {
            // Each pass row is one filter byte plus its packed samples rounded up to a byte, so a
            // 10-pixel row of 1-bit grey needs 1 + 2 = 3 bytes. Passes with no pixels add nothing.
            if (w > 0 && h > 0) expected += h * (1 + ((long)w * bitsPerPixel + 7) / 8);
        }

        byte[] raw;
        try
        {
            // GetBuffer avoids copying the stream but may be longer than the data written, so the
            // span is cut to Length. The expected size plus 1024 bytes of slack is passed as the
            // inflate bound.
            raw = BraretorPngContainer.Inflate(compressed.GetBuffer().AsSpan(0, (int)compressed.Length), expected + 1024);
        }
        catch (InvalidDataException exception)
        {
            throw new BraretorImageDecodeException("The PNG's image data is corrupt.", exception);
        }

        // Bytes beyond the expected size are ignored, while fewer would make the row loop read
        // past the end.
        if (raw.Length < expected) throw new BraretorImageDecodeException("The PNG's image data is truncated.");

        // Colour key for types 0 and 2 (tRNS holds one 16-bit sample per channel).
        int keyGray = -1, keyR = -1, keyG = -1, keyB = -1;
        // -1 marks no key: samples are never negative, so the comparisons in Pixel cannot match.
        // Keys are compared with raw samples before scaling to 8 bits, because tRNS stores them at
        // the image's bit depth.
        if (colorType == 0 && transparency.Length >= 2) keyGray = BinaryPrimitives.ReadUInt16BigEndian(transparency);
        if (colorType == 2 && transparency.Length >= 6)
        {
            keyR = BinaryPrimitives.ReadUInt16BigEndian(transparency);
            keyG = BinaryPrimitives.ReadUInt16BigEndian(transparency[2..]);
            keyB = BinaryPrimitives.ReadUInt16BigEndian(transparency[4..]);
        }

        var image = BraretorImageBuffer.Create(width, height, allocator, interlaced, limits);
        try
        {
            var offset = 0;
            foreach (var (x0, y0, dx, dy, w, h) in Passes(width, height, interlaced))
            {
                if (w <= 0 || h <= 0) continue;
                var stride = (int)(((long)w * bitsPerPixel + 7) / 8);
                // Each pass gets fresh zeroed buffers, so the first row of every pass is
                // unfiltered against a zero row above.
                var previous = new byte[stride];
                var current = new byte[stride];
                // The buffers swap after each row, so previous always holds the unfiltered row
                // just decoded.
                for (var row = 0; row < h; row++)
                {
                    if ((row & 31) == 0) cancellationToken.ThrowIfCancellationRequested();
                    var filter = raw[offset];
                    // offset runs through raw across all passes in order, and each row takes its
                    // filter byte followed by stride bytes.
                    raw.AsSpan(offset + 1, stride).CopyTo(current);
                    offset += stride + 1;
                    Unfilter(filter, current, previous, bytesPerPixel);
                    // Row r of a pass lands on image row y0 + r·dy and pass pixel i on column x0 +
                    // i·dx; a plain image has the single pass (0, 0, 1, 1), so rows and columns
                    // map directly.
                    var target = image.GetRow(y0 + row * dy);
                    for (var i = 0; i < w; i++)
                    {
                        target[x0 + i * dx] = Pixel(current, i, colorType, depth, palette, keyGray, keyR, keyG, keyB);
                    }

                    (previous, current) = (current, previous);
                }
            }

            if (options.ReadMetadata)
            {
                // Without ReadMetadata, or when none is found, a bare record naming the format and
                // file name is used, so the image carries metadata in every case.
                image.Metadata = BraretorPngContainer.ReadMetadata(data, options.FileName) ?? new BraretorImageMetadata(format: BraretorImageFormat.Png, fileName: options.FileName);
            }
            else
            {
                image.Metadata = new BraretorImageMetadata(format: BraretorImageFormat.Png, fileName: options.FileName);
            }

            // AutoOrient may return a new buffer and dispose this one; an exception before that
            // disposes the decoded image in the catch below.
            return AutoOrient(image, options, allocator);
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>Turns the pixels as the EXIF orientation says and records the result as upright.</summary>
    internal static BraretorImageBuffer AutoOrient(BraretorImageBuffer image, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken = default)
    {
        var orientation = image.Metadata.Orientation;
        // Nothing changes when auto-orientation is off or the orientation already needs no turn.
        if (!options.AutoOrient || orientation is BraretorOrientation.Normal or BraretorOrientation.Undefined) return image;
        var oriented = new BraretorOrientationOperation(orientation).Apply(
            image,
            new BraretorOperationContext(allocator, BraretorImageLimits.Unrestricted, cancellationToken, null, true, options.MaxDegreeOfParallelism));
        // The orientation is reset on the result so that a later reader does not turn the pixels a
        // second time.
        oriented.Metadata = image.Metadata.WithOrientation(BraretorOrientation.Normal);
        // The operation may hand back the same buffer.
        if (!ReferenceEquals(oriented, image))
            image.Dispose();
        return oriented;
    }

    // The seven Adam7 passes (or the whole image): origin, step and size in pixels.
    private static IEnumerable<(int X0, int Y0, int Dx, int Dy, int W, int H)> Passes(int width, int height, bool interlaced)
    {
        if (!interlaced)
        {
            yield return (0, 0, 1, 1, width, height);
            yield break;
        }

        // Adam7 tables indexed by pass: the origin (x0, y0) and the step (dx, dy).
        int[] x0 = [0, 4, 0, 2, 0, 1, 0], y0 = [0, 0, 4, 0, 2, 0, 1], dx = [8, 8, 4, 4, 2, 2, 1], dy = [8, 8, 8, 4, 4, 2, 2];
        for (var p = 0; p < 7; p++)
        {
            // The pass size is the ceiling of (size − origin) / step. Width 5 gives 1 pixel in
            // pass 2 (x0 4, dx 8), while width 3 gives (3 − 4 + 7) / 8 = 0, and the decode loop
            // then skips that pass.
            yield return (x0[p], y0[p], dx[p], dy[p], (width - x0[p] + dx[p] - 1) / dx[p], (height - y0[p] + dy[p] - 1) / dy[p]);
        }
    }

    /// <summary>
    /// Reverses the PNG filters in place. Byte addition wraps modulo 256, matching the encoder's
    /// wrapped subtraction; bytes before the first whole pixel use 0 as their left neighbour, and
    /// previous is the already unfiltered row above.
    /// </summary>
    private static void Unfilter(byte filter, Span<byte> row, ReadOnlySpan<byte> previous, int bpp)
    {
        switch (filter)
        {
            case 0:
                return;
            case 1:
                for (var i = bpp; i < row.Length; i++) row[i] += row[i - bpp];
                return;
            case 2:
                for (var i = 0; i < row.Length; i++) row[i] += previous[i];
                return;
            case 3:
                // The sum is taken as int before the shift, so 200 + 200 averages to 200 instead
                // of overflowing a byte.
                for (var i = 0; i < row.Length; i++) row[i] += (byte)(((i >= bpp ? row[i - bpp] : 0) + previous[i]) >> 1);
                return;
            case 4:
                for (var i = 0; i < row.Length; i++) row[i] += Paeth(i >= bpp ? row[i - bpp] : (byte)0, previous[i], i >= bpp ? previous[i - bpp] : (byte)0);
                return;
            default:
                throw new BraretorImageDecodeException($"Unknown PNG filter type {filter}.");
        }
    }

    /// <summary>
    /// Predicts p = a + b − c and returns whichever of left a, up b or upper-left c is nearest,
    /// with ties going to a and then b. For a = 10, b = 20 and c = 15, p is 15 and c wins at
    /// distance 0. The encoder calls this same method, so both sides predict alike.
    /// </summary>
    internal static byte Paeth(byte a, byte b, byte c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Reads a sample from a row packed at the given depth: 16-bit samples are big-endian and
    /// sub-byte samples sit most significant first. For depth 2 and index 5, the byte is 10 / 8 =
    /// 1, the bit offset is 2, the shift is 8 − 2 − 2 = 4 and the mask is 3.
    /// </summary>
    private static int Sample(ReadOnlySpan<byte> row, int index, int depth) => depth switch
    {
        16 => (row[index * 2] << 8) | row[index * 2 + 1],
        8 => row[index],
        _ => (row[index * depth / 8] >> (8 - depth - (index * depth % 8))) & ((1 << depth) - 1),
    };

    private static BraretorRgba32 Pixel(ReadOnlySpan<byte> row, int x, int colorType, int depth, BraretorRgba32[]? palette, int keyGray, int keyR, int keyG, int keyB)
    {
        // Scales a sample to 8 bits. A 16-bit sample keeps its high byte, and the low depths
        // multiply so that their top value maps to 255 (4-bit 15×17, 2-bit 3×85, 1-bit 1×255).
        byte To8(int value) => depth switch
        {
            16 => (byte)(value >> 8),
            8 => (byte)value,
            4 => (byte)(value * 17),
            2 => (byte)(value * 85),
            _ => (byte)(value * 255),
        };

        switch (colorType)
        {
            case 0:
            {
                var g = Sample(row, x, depth);
                var v = To8(g);
                // The pixel is fully transparent only when the raw sample equals the tRNS key.
                return new BraretorRgba32(v, v, v, g == keyGray ? (byte)0 : (byte)255);
            }
            case 2:
            {
                int r = Sample(row, x * 3, depth), g = Sample(row, x * 3 + 1, depth), b = Sample(row, x * 3 + 2, depth);
                return new BraretorRgba32(To8(r), To8(g), To8(b), r == keyR && g == keyG && b == keyB ? (byte)0 : (byte)255);
            }
            case 3:
            {
                var index = Sample(row, x, depth);
                // An index past the end of the palette gives black instead of failing.
                return index < palette!.Length ? palette[index] : BraretorRgba32.Black;
            }
            case 4:
            {
                var v = To8(Sample(row, x * 2, depth));
                return new BraretorRgba32(v, v, v, To8(Sample(row, x * 2 + 1, depth)));
            }
            default:
                // Only colour type 6 (RGBA) reaches this branch after validation.
                return new BraretorRgba32(To8(Sample(row, x * 4, depth)), To8(Sample(row, x * 4 + 1, depth)), To8(Sample(row, x * 4 + 2, depth)), To8(Sample(row, x * 4 + 3, depth)));
        }
    }
}
