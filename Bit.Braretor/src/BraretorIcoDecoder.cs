/*
 * Decodes an ICO file by reading its directory, picking the entry with the largest area (ties
 * broken by bit depth) and decoding only that entry. PNG-compressed entries go to
 * BraretorPngDecoder. Other entries are parsed as a headerless DIB: a colour plane is followed by
 * an optional one-bit AND transparency mask. Identify runs the same directory parsing and turns
 * any BraretorImageDecodeException into null. In both PNG and bitmap paths the result's metadata
 * is replaced with one naming the ICO format and the file name.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;

namespace Bit.Braretor;

public sealed class BraretorIcoDecoder : IBraretorImageDecoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Ico];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        // Largest can throw on a malformed directory; the catch below turns that into a null
        // result instead of an exception.
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Ico)
            return null;

        try
        {
            var entry = Largest(data);
            // Only one entry is ever decoded, so the image is reported as not animated.
            return new BraretorImageInfo(entry.Width, entry.Height, BraretorImageFormat.Ico, BraretorOrientation.Normal, IsAnimated: false);
        }
        catch (BraretorImageDecodeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decoding is fully synchronous; the finished buffer is wrapped in an already-completed
    /// ValueTask.
    /// </summary>
    public ValueTask<BraretorImageBuffer> DecodeAsync(
        ReadOnlyMemory<byte> data,
        BraretorDecodeOptions options,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Decode(data.Span, options, allocator, cancellationToken));

    public static BraretorImageBuffer Decode(
        ReadOnlySpan<byte> data,
        BraretorDecodeOptions? options = null,
        IBraretorPixelAllocator? allocator = null,
        CancellationToken cancellationToken = default)
    {
        options ??= BraretorDecodeOptions.Default;
        allocator ??= BraretorPooledPixelAllocator.Shared;
        // The encoded-size limit is enforced before any header bytes are parsed.
        options.Limits.ValidateEncodedSize(data.Length);

        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Ico)
            throw new BraretorImageDecodeException("Not an ICO file.");

        var entry = Largest(data);
        // ReadDirectory has already checked that Offset and Length fall within data, so this slice
        // stays in range.
        var image = data.Slice(entry.Offset, entry.Length);
        if (BraretorImageFormats.Detect(image) == BraretorImageFormat.Png)
        {
            // PNG-compressed entries are ordinary PNG streams, distinguished by their signature.
            var png = BraretorPngDecoder.Decode(image, options with { ReadMetadata = false }, allocator, cancellationToken);
            png.Metadata = new BraretorImageMetadata(format: BraretorImageFormat.Ico, fileName: options.FileName);
            return png;
        }

        var bitmap = DecodeBitmap(image, options, allocator, cancellationToken);
        bitmap.Metadata = new BraretorImageMetadata(format: BraretorImageFormat.Ico, fileName: options.FileName);
        return bitmap;
    }

    /// <summary>
    /// Width and Height are after the 0-to-256 mapping or the PNG IHDR override. BitCount comes
    /// from directory bytes 6-7. Offset and Length locate the entry's image data within the file.
    /// </summary>
    internal readonly record struct Entry(int Width, int Height, int BitCount, int Offset, int Length);

    internal static List<Entry> ReadDirectory(ReadOnlySpan<byte> data)
    {
        if (data.Length < 6)
            throw new BraretorImageDecodeException("Truncated ICO header.");

        // The header is 6 bytes, with the entry count in bytes 4-5, followed by 16 bytes per
        // entry. For example, three entries need at least 6 + 48 = 54 bytes.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        if (count == 0 || count > 256)
            throw new BraretorImageDecodeException($"An ICO file lists between 1 and {256} images, not {count}.");
        // Because count is at most 256, 16 * count is at most 4096, so this sum cannot overflow.
        if (6 + 16 * count > data.Length)
            throw new BraretorImageDecodeException("Truncated ICO directory.");

        var entries = new List<Entry>(count);
        for (int Index = 0; Index < count; Index++)
        {
            var entry = data.Slice(6 + 16 * Index, 16);
            // Each entry stores its data length in bytes 8-11 and its data offset in bytes 12-15.
            int length = BinaryPrimitives.ReadInt32LittleEndian(entry[8..]);
            int offset = BinaryPrimitives.ReadInt32LittleEndian(entry[12..]);

            // The data must start after the directory. The test offset > data.Length - length
            // avoids computing offset + length, which could overflow. For example, with a
            // 1000-byte file and length 200, offsets up to 800 pass.
            if (length <= 0 || offset < 6 + 16 * count || offset > data.Length - length)
                throw new BraretorImageDecodeException($"ICO image {Index + 1} lies outside the file.");

            // A stored value of zero encodes the edge length 256, which is otherwise unrepresentable.
            int width = entry[0] == 0 ? 256 : entry[0];
            int height = entry[1] == 0 ? 256 : entry[1];

            var image = data.Slice(offset, length);
            // The length test ensures the IHDR width and height, at bytes 16-23 of the PNG stream,
            // can be read.
            if (BraretorImageFormats.Detect(image) == BraretorImageFormat.Png && image.Length >= 24)
            {
                // PNG entries carry their true dimensions in the IHDR chunk, which take precedence
                // over the 8-bit directory fields.
                width = BinaryPrimitives.ReadInt32BigEndian(image.Slice(16));
                height = BinaryPrimitives.ReadInt32BigEndian(image.Slice(20));
            }

            entries.Add(new Entry(width, height, BinaryPrimitives.ReadUInt16LittleEndian(entry[6..]), offset, length));
        }

        return entries;
    }

    // Picks the largest image, preferring the deeper bit depth between equally large ones.
    private static Entry Largest(ReadOnlySpan<byte> data)
        => ReadDirectory(data).OrderByDescending(e => (long)e.Width * e.Height).ThenByDescending(e => e.BitCount).First();

    /// <summary>
    /// Produces a top-down RGBA buffer in two passes: colour pixels first, then alpha from the AND
    /// mask or from the 32-bit alpha channel.
    /// </summary>
    private static BraretorImageBuffer DecodeBitmap(
        ReadOnlySpan<byte> dib,
        BraretorDecodeOptions options,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken)
    {
        // The BITMAPINFOHEADER omits the BMP file header, leaving its size field to locate the
        // palette. Note that its 'height' field counts both the XOR and the AND planes.
        if (dib.Length < 40)
            throw new BraretorImageDecodeException("Truncated ICO bitmap header.");

        // The header size also marks where the palette begins, so headers larger than 40 bytes are
        // accepted and skipped.
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        if (headerSize < 40 || headerSize > dib.Length)
            throw new BraretorImageDecodeException("Invalid ICO bitmap header.");

        int width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        int doubledHeight = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        int compression = BinaryPrimitives.ReadInt32LittleEndian(dib[16..]);
        int colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);

        if (compression != 0)
            throw new BraretorImageDecodeException($"Unsupported ICO bitmap compression {compression}.");
        // Negative (top-down) heights are rejected, and doubledHeight > 1 guarantees at least one
        // row after halving.
        if (width <= 0 || doubledHeight <= 1 || width > 4096 || doubledHeight > 8192)
            throw new BraretorImageDecodeException("Invalid ICO bitmap dimensions.");

        // For example, a 32x32 icon stores 64 here, giving a height of 32. An odd value drops its
        // last row.
        int height = doubledHeight / 2;
        options.Limits.Validate(width, height);

        switch (bitCount)
        {
            case 1 or 4 or 8 or 24 or 32:
                break;
            default:
                throw new BraretorImageDecodeException($"Unsupported ICO bit depth {bitCount}.");
        }

        // Only depths of 8 or less use a palette. A colorsUsed between 1 and 256 is taken as-is;
        // otherwise the full 2^bitCount entries apply, so a 4-bit image with colorsUsed 0 reads 16
        // four-byte entries.
        int paletteSize = bitCount <= 8 ? (colorsUsed is > 0 and <= 256 ? colorsUsed : 1 << bitCount) : 0;
        int palette = headerSize;
        int pixelsOffset = palette + paletteSize * 4;

        // Rows of both planes are padded to four bytes.
        int xorRowBytes = (width * bitCount + 31) / 32 * 4;
        int andRowBytes = (width + 31) / 32 * 4;

        // Sizes are computed in long to avoid int overflow. The AND plane counts as present only
        // if every one of its rows fits in the data.
        long xorBytes = (long)pixelsOffset + (long)xorRowBytes * height;
        bool hasAndPlane = xorBytes + (long)andRowBytes * height <= dib.Length;

        // The transparency plane may be missing only for a 32-bit BGRA image; when such an image
        // carries real alpha, the plane is ignored.
        if (xorBytes > dib.Length || (!hasAndPlane && bitCount != 32))
            throw new BraretorImageDecodeException("Truncated ICO bitmap.");

        // Max with 1 keeps the array non-empty when there is no palette.
        var paletteColors = new BraretorRgba32[Math.Max(paletteSize, 1)];
        for (int Index = 0; Index < paletteSize; Index++)
        {
            int entry = palette + Index * 4;
            // Palette entries are stored blue, green, red plus one unused byte; every palette
            // colour is opaque.
            paletteColors[Index] = new BraretorRgba32(dib[entry + 2], dib[entry + 1], dib[entry], 255);
        }

        // The buffer is allocated only after all header and size checks. From here on, any failure
        // disposes it before rethrowing.
        var buffer = BraretorImageBuffer.Create(width, height, allocator, false, options.Limits);
        try
        {
            bool has32BitSemiTransparency = false;

            for (int row = 0; row < height; row++)
            {
                // Cancellation is checked once every 64 rows rather than on every row.
                if ((row & 63) == 0)
                    cancellationToken.ThrowIfCancellationRequested();

                // Rows are stored bottom-up, exactly as in a BMP.
                var source = dib.Slice(pixelsOffset + row * xorRowBytes, xorRowBytes);
                // Source row 0 is the bottom image row, so it is written to the last buffer row.
                var destination = buffer.GetRow(height - 1 - row);

                for (int x = 0; x < width; x++)
                {
                    BraretorRgba32 pixel;
                    switch (bitCount)
                    {
                        case 1 or 4 or 8:
                            {
                                int bitOffset = x * bitCount;
                                // Pixels are packed most significant bits first. At 4 bits, x = 3
                                // gives bitOffset 12, byte 1 and shift 8 - 4 - 4 = 0, which
                                // selects the low nibble; x = 2 gives shift 4, the high nibble.
                                // Indexes past the palette decode as black.
                                int index = (source[bitOffset >> 3] >> (8 - bitCount - (bitOffset & 7))) & ((1 << bitCount) - 1);
                                pixel = index < paletteSize ? paletteColors[index] : BraretorRgba32.Black;
                                break;
                            }
                        case 24:
                            pixel = new BraretorRgba32(source[x * 3 + 2], source[x * 3 + 1], source[x * 3], 255);
                            break;
                        default:
                            pixel = new BraretorRgba32(source[x * 4 + 2], source[x * 4 + 1], source[x * 4], source[x * 4 + 3]);
                            // A single nonzero alpha anywhere marks the 32-bit image as carrying
                            // its own alpha channel.
                            if (pixel.A != 0)
                                has32BitSemiTransparency = true;

                            break;
                    }

                    destination[x] = pixel;
                }
            }

            // The mask is applied whenever it is present, except for a 32-bit image whose alpha
            // channel has any nonzero value; that image keeps its own alpha.
            bool applyAndPlane = hasAndPlane && !(bitCount == 32 && has32BitSemiTransparency);
            for (int row = 0; row < height; row++)
            {
                var destination = buffer.GetRow(height - 1 - row);

                if (applyAndPlane)
                {
                    // The cast is in range because xorBytes was checked against dib.Length.
                    var mask = dib.Slice((int)xorBytes + row * andRowBytes, andRowBytes);
                    for (int x = 0; x < width; x++)
                    {
                        // The mask is one bit per pixel, most significant bit first, and a set bit
                        // means transparent.
                        bool transparent = ((mask[x >> 3] >> (7 - (x & 7))) & 1) != 0;
                        // Pixels the mask leaves visible are forced to alpha 255. For a 32-bit
                        // image this replaces an alpha channel that is entirely zero.
                        destination[x] = transparent ? BraretorRgba32.Transparent : destination[x].WithAlpha(255);
                    }
                }
                else if (bitCount == 32 && !has32BitSemiTransparency)
                {
                    // A 32-bit image with no mask and an all-zero alpha channel is shown fully
                    // opaque rather than invisible.
                    for (int x = 0; x < width; x++)
                        destination[x] = destination[x].WithAlpha(255);
                }
            }

            return buffer;
        }
        catch
        {
            // On success the caller owns the buffer; on any failure it is released here.
            buffer.Dispose();
            throw;
        }
    }
}
