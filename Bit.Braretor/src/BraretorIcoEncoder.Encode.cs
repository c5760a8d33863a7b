/*
 * Packs one or more images of at most 256 pixels a side into an ICO file. Each image is encoded as
 * a PNG without metadata. The header and directory are then sized and written ahead of the PNG
 * payloads, each entry recording its payload's length and offset. The reported size is that of the
 * image with the largest area.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

public sealed partial class BraretorIcoEncoder
{
    /// <summary>
    /// Writes an ICO holding each image (at most 256 pixels a side) as a PNG-compressed entry, the
    /// form every current reader understands and the one that keeps full alpha.
    /// </summary>
    public static BraretorEncodedImage Encode(IReadOnlyList<BraretorImageBuffer> images, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(images);
        // The count must fit both the 16-bit header field and this encoder's limit of 256.
        if (images.Count is 0 or > 256) throw new ArgumentException("An icon holds between 1 and 256 images.", nameof(images));
        // Metadata is stripped from each entry. The compression level defaults to 6 unless the
        // caller sets one.
        var png = new BraretorImageExportOptions
        {
            Format = BraretorImageFormat.Png,
            Metadata = BraretorMetadataPolicy.Remove,
            PngCompressionLevel = options?.PngCompressionLevel ?? 6,
        };
        var entries = new List<byte[]>(images.Count);
        foreach (var image in images)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (image.Width > 256 || image.Height > 256) throw new BraretorImageEncodeException("An icon image is at most 256 pixels a side.");
            entries.Add(BraretorPngEncoder.Encode(image, png, cancellationToken).Data);
        }

        // The header is 6 bytes plus one 16-byte directory entry per image. With two images, the
        // first payload starts at byte 38.
        var header = 6 + 16 * images.Count;
        var output = new byte[header + entries.Sum(static e => e.Length)];
        // Bytes 0 and 1 stay zero. Type 1 marks an icon, and the image count follows at offset 4.
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(4), (ushort)images.Count);
        var offset = header;
        for (var i = 0; i < images.Count; i++)
        {
            var entry = output.AsSpan(6 + 16 * i, 16);
            // A side of 256 is stored as 0.
            entry[0] = (byte)(images[i].Width & 0xFF);
            // The cast truncates 256 to 0, as the format expects. Bytes 2 and 3 (colour count and
            // reserved) stay zero.
            entry[1] = (byte)(images[i].Height & 0xFF);
            // Each entry records 1 colour plane and 32 bits per pixel.
            BinaryPrimitives.WriteUInt16LittleEndian(entry[4..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[6..], 32);
            BinaryPrimitives.WriteInt32LittleEndian(entry[8..], entries[i].Length);
            // Offsets are cumulative, so the payloads follow the directory back to back, in input
            // order.
            BinaryPrimitives.WriteInt32LittleEndian(entry[12..], offset);
            entries[i].CopyTo(output, offset);
            offset += entries[i].Length;
        }

        // The ordering is stable, so among images of equal area the first one is reported.
        var largest = images.OrderByDescending(static i => (long)i.Width * i.Height).First();
        return new BraretorEncodedImage(output, BraretorImageFormat.Ico, largest.Width, largest.Height, null);
    }
}
