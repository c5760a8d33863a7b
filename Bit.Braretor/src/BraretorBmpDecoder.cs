/*
 * Reads a BMP's file and DIB headers into a Header record, then decodes the pixel rows into an
 * RGBA image buffer. Identify and Decode both start with ReadHeader, and Identify turns any decode
 * exception into null. Decode then checks the size limits and loads a palette for depths of 8 bits
 * or less. It confirms that every row fits in the data and walks the rows from the pixel offset,
 * reversing their order unless the stored height is negative. Masked 16 and 32-bit pixels pass
 * through Channel, which rescales each field to 8 bits. DecodeAsync runs the synchronous Decode
 * and wraps its result.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Decodes uncompressed BMP (core, info and V4/V5 headers): 1, 4 and 8-bit palettes, 16, 24 and
/// 32-bit pixels with or without bit-field masks, bottom-up or top-down.
/// </summary>
public sealed class BraretorBmpDecoder : IBraretorImageDecoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Bmp];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        try
        {
            var header = ReadHeader(data);
            // The height is read as a signed value, so Math.Abs gives the row count. Alpha is
            // reported from the presence of an alpha mask alone, without looking at any pixel.
            return new BraretorImageInfo(header.Width, Math.Abs(header.Height), BraretorImageFormat.Bmp, BraretorOrientation.Normal, header.AlphaMask != 0);
        }
        catch (BraretorImageDecodeException)
        {
            return null;
        }
    }

    public ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Decode(data.Span, options, allocator, cancellationToken));

    private readonly record struct Header(int Width, int Height, int BitCount, int Compression, int PixelOffset, int HeaderSize, uint RedMask, uint GreenMask, uint BlueMask, uint AlphaMask, int Colors);

    private static Header ReadHeader(ReadOnlySpan<byte> data)
    {
        // 26 bytes is the 14-byte file header plus the smallest (12-byte) DIB header, so the reads
        // at offsets 10 and 14 stay in bounds.
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Bmp || data.Length < 26) throw new BraretorImageDecodeException("Not a BMP file.");
        var pixelOffset = BinaryPrimitives.ReadInt32LittleEndian(data[10..]);
        var size = BinaryPrimitives.ReadInt32LittleEndian(data[14..]);
        // Requiring 14 + size to fit in the data guarantees the dib slice below exists; sizes
        // below 12, including negative ones, are rejected.
        if (size < 12 || 14 + size > data.Length) throw new BraretorImageDecodeException("Truncated BMP header.");
        var dib = data.Slice(14, size);
        // A 12-byte core header has 16-bit width and height at 4 and 6 and the bit count at 10,
        // with no compression, masks or colour count.
        if (size == 12)
        {
            return new Header(BinaryPrimitives.ReadInt16LittleEndian(dib[4..]), BinaryPrimitives.ReadInt16LittleEndian(dib[6..]),
                BinaryPrimitives.ReadInt16LittleEndian(dib[10..]), 0, pixelOffset, size, 0, 0, 0, 0, 0);
        }

        // Headers from 40 bytes up share the layout of their first 40 bytes, so one set of offsets
        // serves info, V4 and V5 headers.
        if (size < 40) throw new BraretorImageDecodeException("Unsupported BMP header.");
        var width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        var compression = BinaryPrimitives.ReadInt32LittleEndian(dib[16..]);
        var colors = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);
        uint r = 0, g = 0, b = 0, a = 0;
        // Methods 3 and 6 carry masks. When the method is 0, 16-bit pixels get 5-5-5 masks and
        // 32-bit pixels get 8-8-8 masks with no alpha, so Decode reads both depths through the
        // same mask path.
        if (compression is 3 or 6)
        {
            // Masks follow a 40-byte header, or sit inside a V2+ header.
            var masks = size >= 52 ? dib[40..] : data[(14 + size)..];
            if (masks.Length < 12) throw new BraretorImageDecodeException("Truncated BMP bit fields.");
            r = BinaryPrimitives.ReadUInt32LittleEndian(masks);
            g = BinaryPrimitives.ReadUInt32LittleEndian(masks[4..]);
            b = BinaryPrimitives.ReadUInt32LittleEndian(masks[8..]);
            // The alpha mask is read for headers of 56 bytes or more, or for method 6 when 16
            // bytes are present. For example, a 40-byte header with method 3 reads only red, green
            // and blue from bytes 54 onward, and alpha stays 0.
            if ((size >= 56 || compression == 6) && masks.Length >= 16) a = BinaryPrimitives.ReadUInt32LittleEndian(masks[12..]);
        }
        else if (compression != 0)
        {
            throw new BraretorImageDecodeException($"Compressed BMP (method {compression}) is not supported.");
        }
        else if (bitCount == 16)
        {
            (r, g, b) = (0x7C00, 0x03E0, 0x001F);
        }
        else if (bitCount == 32)
        {
            (r, g, b) = (0x00FF0000, 0x0000FF00, 0x000000FF);
        }

        return new Header(width, height, bitCount, compression, pixelOffset, size, r, g, b, a, colors);
    }

    public static BraretorImageBuffer Decode(ReadOnlySpan<byte> data, BraretorDecodeOptions? options = null, IBraretorPixelAllocator? allocator = null, CancellationToken cancellationToken = default)
    {
        options ??= BraretorDecodeOptions.Default;
        var limits = options.Limits ?? BraretorImageLimits.Default;
        limits.ValidateEncodedSize(data.Length);
        var header = ReadHeader(data);
        var width = header.Width;
        var height = Math.Abs(header.Height);
        var topDown = header.Height < 0;
        limits.Validate(width, height);
        var bits = header.BitCount;
        // The depth is checked here rather than in ReadHeader, so Identify still reports sizes for
        // depths that Decode rejects.
        if (bits is not (1 or 4 or 8 or 16 or 24 or 32)) throw new BraretorImageDecodeException($"Unsupported BMP bit depth {bits}.");

        BraretorRgba32[] palette = [];
        if (bits <= 8)
        {
            // Core-header palettes store 3-byte BGR entries; the other headers use 4 bytes per
            // entry.
            var entrySize = header.HeaderSize == 12 ? 3 : 4;
            // The stored colour count is used only when it is 1..256; otherwise the full table is
            // assumed, e.g. 16 entries at 4 bits.
            var count = header.Colors is > 0 and <= 256 ? header.Colors : 1 << bits;
            // The palette starts right after the DIB header, plus 12 mask bytes when the
            // compression method is 3.
            var start = 14 + header.HeaderSize + (header.Compression == 3 ? 12 : 0);
            palette = new BraretorRgba32[count];
            // The loop stops at the first entry that would run past the data, leaving any later
            // entries at their default value.
            for (var i = 0; i < count && start + i * entrySize + 3 <= data.Length; i++)
            {
                var e = data.Slice(start + i * entrySize, 3);
                palette[i] = new BraretorRgba32(e[2], e[1], e[0]);
            }
        }

        // Each row is padded to a multiple of 4 bytes, and the product is computed in long. For
        // example, width 5 at 24 bits gives 120 + 31 = 151, then /32 = 4, then ×4 = 16 bytes.
        var stride = (int)(((long)width * bits + 31) / 32 * 4);
        // This check makes every row slice below in bounds, and also rejects offsets that point
        // into the file header.
        if (header.PixelOffset < 14 || header.PixelOffset + (long)stride * height > data.Length) throw new BraretorImageDecodeException("Truncated BMP pixel data.");
        var image = BraretorImageBuffer.Create(width, height, allocator, false, limits);
        try
        {
            var anyAlpha = false;
            for (var row = 0; row < height; row++)
            {
                // Cancellation is polled once every 64 rows.
                if ((row & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
                var source = data.Slice(header.PixelOffset + row * stride, stride);
                // Bottom-up files store the last row first, so data row 0 goes to image row height
                // - 1.
                var target = image.GetRow(topDown ? row : height - 1 - row);
                for (var x = 0; x < width; x++)
                {
                    switch (bits)
                    {
                        case 24:
                            target[x] = new BraretorRgba32(source[x * 3 + 2], source[x * 3 + 1], source[x * 3]);
                            break;
                        case 16 or 32:
                        {
                            var value = bits == 16 ? BinaryPrimitives.ReadUInt16LittleEndian(source[(x * 2)..]) : BinaryPrimitives.ReadUInt32LittleEndian(source[(x * 4)..]);
                            var a = header.AlphaMask == 0 ? (byte)255 : Channel(value, header.AlphaMask);
                            anyAlpha |= a != 0;
                            target[x] = new BraretorRgba32(Channel(value, header.RedMask), Channel(value, header.GreenMask), Channel(value, header.BlueMask), a);
                            break;
                        }
                        default:
                        {
                            // Pixels are packed from the most significant bit. For 4 bits at x =
                            // 3: byte 12/8 = 1, shift 8 - 4 - 4 = 0, mask 15, which selects the
                            // low nibble.
                            var index = (source[x * bits / 8] >> (8 - bits - (x * bits % 8))) & ((1 << bits) - 1);
                            // An index beyond the palette becomes black instead of throwing.
                            target[x] = index < palette.Length ? palette[index] : BraretorRgba32.Black;
                            break;
                        }
                    }
                }
            }

            // An alpha mask that leaves every pixel at 0 is unused padding: the image is opaque.
            if (header.AlphaMask != 0 && !anyAlpha)
            {
                foreach (ref var pixel in image.Pixels) pixel = pixel.WithAlpha(255);
            }

            image.Metadata = new BraretorImageMetadata(format: BraretorImageFormat.Bmp, fileName: options.FileName);
            return image;
        }
        catch
        {
            // The partly written buffer is released before the exception continues, so callers
            // never receive it.
            image.Dispose();
            throw;
        }
    }

    // Extracts a masked field and scales it to 8 bits.
    private static byte Channel(uint value, uint mask)
    {
        // A zero mask yields 0, which keeps the division below away from a zero-width field.
        if (mask == 0) return 0;
        var shift = BitOperations.TrailingZeroCount(mask);
        var width = BitOperations.PopCount(mask);
        var field = (value & mask) >> shift;
        // The shift comes from the trailing zeros and the width from the bit count. Fields of 8
        // bits or more keep their top 8 bits (a 10-bit 1023 >> 2 = 255). Narrower fields are
        // scaled by 255 over their maximum, e.g. a 5-bit 16 gives 16 × 255 / 31 = 131.
        return width >= 8 ? (byte)(field >> (width - 8)) : (byte)(field * 255 / ((1u << width) - 1));
    }
}
