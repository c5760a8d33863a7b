namespace Bit.Braretor;

public sealed partial class BraretorGifEncoder
{
    /// <summary>
    /// Writes a single-frame GIF89a: the image quantized to at most 256 colours (or MaxColors) with
    /// binary transparency, a global colour table and, when any pixel is transparent, a graphic
    /// control extension naming the transparent index.
    /// </summary>
    public static BraretorEncodedImage Encode(BraretorImageBuffer image, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= new BraretorImageExportOptions { Format = BraretorImageFormat.Gif };
        if (image.Width > ushort.MaxValue || image.Height > ushort.MaxValue)
            throw new BraretorImageEncodeException("A GIF is at most 65535 pixels a side.");
        var quantized = BraretorColorQuantizer.Quantize(image, options.MaxColors ?? 256, options.Dither, 2, cancellationToken);
        var palette = quantized.Palette;
        var bits = 1;
        while ((1 << bits) < palette.Length) bits++;
        var transparent = quantized.TranslucentCount > 0;

        using var output = new MemoryStream();
        output.Write("GIF89a"u8);
        WriteUInt16(output, image.Width);
        WriteUInt16(output, image.Height);
        // Global colour table present, 8-bit colour resolution, table size 2^bits.
        output.WriteByte((byte)(0x80 | 0x70 | (bits - 1)));
        output.WriteByte(0);
        output.WriteByte(0);
        for (var i = 0; i < 1 << bits; i++)
        {
            var colour = i < palette.Length ? palette[i] : default;
            output.WriteByte(colour.R);
            output.WriteByte(colour.G);
            output.WriteByte(colour.B);
        }

        if (transparent)
        {
            // The transparent entries come first, so index 0 is transparent.
            output.Write([0x21, 0xF9, 4, 0x01, 0, 0, 0, 0]);
        }

        output.WriteByte(0x2C);
        WriteUInt16(output, 0);
        WriteUInt16(output, 0);
        WriteUInt16(output, image.Width);
        WriteUInt16(output, image.Height);
        output.WriteByte(0);
        var minimumCodeSize = Math.Max(2, bits);
        output.WriteByte((byte)minimumCodeSize);
        LzwCompress(quantized.Indices, minimumCodeSize, output, cancellationToken);
        output.WriteByte(0x3B);
        return new BraretorEncodedImage(output.ToArray(), BraretorImageFormat.Gif, image.Width, image.Height, null);
    }

    private static void WriteUInt16(Stream output, int value)
    {
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }
}
