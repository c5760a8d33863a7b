/*
 * Writes an image buffer as an uncompressed BMP file in one pre-sized byte array: the headers are
 * filled first, then pixel rows are copied bottom-up in blue-green-red byte order. An image with
 * any transparency gets 32-bit pixels and a larger header that carries channel masks. Other images
 * get 24-bit pixels and the basic header.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

public sealed class BraretorBmpEncoder : IBraretorImageEncoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Bmp];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    /// <summary>
    /// Completes synchronously by calling Encode, and the export options are not used.
    /// </summary>
    public ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions options,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Encode(image, cancellationToken));

    public static BraretorEncodedImage Encode(BraretorImageBuffer image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        bool hasAlpha = image.HasTransparency();
        int width = image.Width, height = image.Height;
        int bitsPerPixel = hasAlpha ? 32 : 24;
        // Each row is padded to a multiple of 4 bytes. For width 3 at 24 bits, (72 + 31) / 32 * 4
        // gives 12 bytes: 9 of pixels and 3 of padding, which stay zero from the array allocation.
        int rowSize = (width * bitsPerPixel + 31) / 32 * 4;
        // 108 is the size of the version 4 info header that holds the alpha mask, and 40 is the
        // size of the basic info header; both follow a 14-byte file header.
        int headerSize = hasAlpha ? 108 : 40;
        int pixelOffset = 14 + headerSize;
        int fileSize = pixelOffset + rowSize * height;
        byte[] bytes = new byte[fileSize];
        bytes[0] = 0x42;
        bytes[1] = 0x4D;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(2), fileSize);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(10), pixelOffset);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(14), headerSize);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(22), height);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(28), (short)bitsPerPixel);
        // Compression 3 tells readers to take the pixel layout from the bit masks written below,
        // while 0 means plain BGR.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(30), hasAlpha ? 3 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(34), rowSize * height);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(38), 2835);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(42), 2835);
        if (hasAlpha)
        {
            // Red, green, blue and alpha masks matching the B, G, R, A byte order written for each
            // pixel; bytes 70 to 73 fill the colour-space type field.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(54), 0x00FF0000);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(58), 0x0000FF00);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(62), 0x000000FF);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(66), 0xFF000000);
            bytes[70] = 0x42;
            bytes[71] = 0x47;
            bytes[72] = 0x52;
            bytes[73] = (byte)'s';
        }
        for (int row = 0; row < height; row++)
        {
            // Cancellation is checked once every 64 rows.
            if ((row & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A positive height in the header means rows are stored bottom-up, so file row 0 takes
            // the last image row.
            Span<BraretorRgba32> source = image.GetRow(height - 1 - row);
            int offset = pixelOffset + row * rowSize;
            if (hasAlpha)
            {
                for (int x = 0; x < width; x++)
                {
                    BraretorRgba32 c = source[x];
                    bytes[offset + x * 4] = c.B;
                    bytes[offset + x * 4 + 1] = c.G;
                    bytes[offset + x * 4 + 2] = c.R;
                    bytes[offset + x * 4 + 3] = c.A;
                }
            }
            else
            {
                for (int x = 0; x < width; x++)
                {
                    BraretorRgba32 c = source[x];
                    bytes[offset + x * 3] = c.B;
                    bytes[offset + x * 3 + 1] = c.G;
                    bytes[offset + x * 3 + 2] = c.R;
                }
            }
        }

        return new BraretorEncodedImage(bytes, BraretorImageFormat.Bmp, width, height, null);
    }
}
