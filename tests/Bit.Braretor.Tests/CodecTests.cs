/*
 * Round-trips small synthetic images through the PNG, BMP, GIF and ICO encoders and decoders and
 * expects every pixel back unchanged. It also covers PNG EXIF orientation and the rejection of cut
 * or oversized input. Gradient builds the shared test picture, which DocumentTests uses too, and
 * SamePixels compares the size and every RGBA byte.
 */
using Bit.Braretor;

namespace Bit.Braretor.Tests;

public class CodecTests
{
    /// <summary>
    /// Channels grow with position. At the default 7x5 the largest x is 6 and y is 4, so red peaks
    /// at 180, green at 200 and blue at 6*4*7 = 168. Larger sizes wrap through the byte cast. With
    /// alpha on, column 0 is fully transparent.
    /// </summary>
    internal static BraretorImageBuffer Gradient(int width = 7, int height = 5, bool alpha = true)
    {
        var image = BraretorImageBuffer.Create(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                image[x, y] = new BraretorRgba32((byte)(x * 30), (byte)(y * 50), (byte)(x * y * 7), alpha && x == 0 ? (byte)0 : (byte)255);
        return image;
    }

    private static void SamePixels(BraretorImageBuffer expected, BraretorImageBuffer actual)
    {
        Assert.Equal(expected.Size, actual.Size);
        Assert.Equal(expected.ToArray(), actual.ToArray());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PngRoundTripKeepsPixels(bool alpha)
    {
        using var image = Gradient(alpha: alpha);
        var png = BraretorPngEncoder.Encode(image);
        Assert.Equal(BraretorImageFormat.Png, BraretorImageFormats.Detect(png.Data));
        using var decoded = BraretorPngDecoder.Decode(png.Data);
        SamePixels(image, decoded);
    }

    [Fact]
    public void PalettePngKeepsFewColours()
    {
        using var image = BraretorImageBuffer.Create(4, 4);
        image.Fill(BraretorRgba32.White);
        // One half-transparent red pixel among white makes two colours, well within MaxColors 4,
        // so the palette path must still keep every pixel exact.
        image[1, 1] = new BraretorRgba32(255, 0, 0, 128);
        var png = BraretorPngEncoder.Encode(image, new BraretorImageExportOptions { MaxColors = 4 });
        using var decoded = BraretorPngDecoder.Decode(png.Data);
        SamePixels(image, decoded);
    }

    [Fact]
    public void PngExifIsKeptAndAutoOriented()
    {
        using var image = Gradient(alpha: false);
        image.Metadata = new BraretorImageMetadata(BraretorExifData.FromOrientation(BraretorOrientation.Rotate90));
        // The encoder writes upright pixels, so an orientation tag is written through a raw eXIf chunk.
        var png = BraretorPngEncoder.Encode(image).Data;
        var metadata = BraretorPngContainer.ReadMetadata(png);
        Assert.NotNull(metadata?.Exif);
        Assert.Equal(BraretorOrientation.Normal, metadata!.Orientation);

        using var plain = Gradient(alpha: false);
        // The gradient is 7x5 as stored. Decoding with a Rotate90 tag turns it to 5x7, and the new
        // top-left pixel is the stored bottom-left one, image[0, 4].
        var rotated = WithExif(BraretorPngEncoder.Encode(plain).Data, BraretorExifData.FromOrientation(BraretorOrientation.Rotate90).ToTiff());
        using var oriented = BraretorPngDecoder.Decode(rotated);
        Assert.Equal(new System.Drawing.Size(5, 7), oriented.Size);
        Assert.Equal(image[0, 4], oriented[0, 0]);
        Assert.Equal(BraretorOrientation.Normal, oriented.Metadata.Orientation);
        // With AutoOrient off the pixels stay as stored, and the tag is reported as it was read.
        using var kept = BraretorPngDecoder.Decode(rotated, new BraretorDecodeOptions { AutoOrient = false });
        Assert.Equal(BraretorOrientation.Rotate90, kept.Metadata.Orientation);
    }

    private static byte[] WithExif(byte[] png, byte[] tiff)
    {
        // Inserts an eXIf chunk right after IHDR (8 + 25 bytes).
        using var output = new MemoryStream();
        // The 33 bytes are the 8-byte signature plus IHDR: 4 length bytes, 4 type bytes, 13 data
        // bytes and a 4-byte CRC.
        output.Write(png, 0, 33);
        BraretorPngContainer.WriteChunk(output, "eXIf", tiff);
        output.Write(png, 33, png.Length - 33);
        return output.ToArray();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BmpRoundTripKeepsPixels(bool alpha)
    {
        using var image = Gradient(alpha: alpha);
        using var decoded = BraretorBmpDecoder.Decode(BraretorBmpEncoder.Encode(image).Data);
        SamePixels(image, decoded);
    }

    [Fact]
    public void GifRoundTripKeepsPixels()
    {
        using var image = Gradient(16, 16);
        // GIF keeps binary transparency: transparent pixels come back as transparent black.
        foreach (ref var p in image.Pixels) if (p.A == 0) p = default;
        var gif = BraretorGifEncoder.Encode(image);
        using var decoded = BraretorGifDecoder.Decode(gif.Data);
        SamePixels(image, decoded);
    }

    [Fact]
    public async Task DamagedGifIsRejected()
    {
        var gif = BraretorGifEncoder.Encode(Gradient(16, 16)).Data;
        var processor = new BraretorImageProcessor(BraretorImageCodecRegistry.CreateDefault());
        // Cut inside the last sub-block of the image data.
        await Assert.ThrowsAsync<BraretorImageDecodeException>(async () => await processor.DecodeAsync(gif[..^4]));
    }

    [Fact]
    public void IcoRoundTripKeepsPixels()
    {
        using var image = Gradient();
        var ico = BraretorIcoEncoder.Encode([image]);
        using var decoded = BraretorIcoDecoder.Decode(ico.Data);
        SamePixels(image, decoded);
        // Besides the pixels, the decoded image's metadata records ICO as its format.
        Assert.Equal(BraretorImageFormat.Ico, decoded.Metadata.Format);
    }

    [Fact]
    public void CorruptDataIsRejected()
    {
        var png = BraretorPngEncoder.Encode(Gradient()).Data;
        // Forty bytes stop inside the file, so decoding fails. The whole file fails instead
        // against the limit: 7x5 = 35 pixels is over MaxPixels 10, and that raises a different
        // exception type.
        Assert.Throws<BraretorImageDecodeException>(() => BraretorPngDecoder.Decode(png.AsSpan(0, 40)));
        Assert.Throws<BraretorImageLimitExceededException>(() =>
            BraretorPngDecoder.Decode(png, new BraretorDecodeOptions { Limits = BraretorImageLimits.Default with { MaxPixels = 10 } }));
    }
}
