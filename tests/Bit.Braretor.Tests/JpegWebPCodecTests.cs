/*
 * Compares the JPEG and WebP codecs with the libjpeg and libwebp command-line tools in both
 * directions. ReadNetpbm turns the tools' PPM or PAM output into RGBA. Stored reference decodes
 * are compared with MaxDifference. Files this library encodes pass through temporary files to
 * djpeg or dwebp in DecodeWithTool and are compared with MeanDifference, since lossy output is
 * only close on average. Other tests cover EXIF orientation, metadata round trips, damaged input
 * and the registry's choice of codec by content.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Bit.Braretor;

namespace Bit.Braretor.Tests;

/// <summary>
/// JPEG and WebP against Debian's tools: the files in Data/Codecs were made by cjpeg and cwebp
/// from a 40x28 picture (srca.pam with alpha; losslessa.webp from a 40x32 cut of a noisier one,
/// with -lossless -exact), the .ppm/.pam beside them are djpeg's and dwebp's decodes. The encode tests run djpeg and dwebp (libjpeg-turbo-progs, webp).
/// </summary>
public class JpegWebPCodecTests
{
    private static string DataPath(string name, [CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "Data", "Codecs", name);

    private static byte[] Data(string name) => File.ReadAllBytes(DataPath(name));

    /// <summary>Reads a binary PPM (P6) or PAM (P7, RGB or RGB_ALPHA) into RGBA.</summary>
    private static (int Width, int Height, byte[] Rgba) ReadNetpbm(byte[] file)
    {
        // Only the first 200 bytes are decoded as text, where the header is expected to lie; the
        // samples after it stay binary.
        var text = Encoding.ASCII.GetString(file, 0, Math.Min(file.Length, 200));
        int width, height, depth, start;
        if (text.StartsWith("P7"))
        {
            // Samples begin right after the ENDHDR line, which is 7 characters with its newline.
            start = text.IndexOf("ENDHDR\n", StringComparison.Ordinal) + 7;
            // Each header line is a name, one space and a value, such as "WIDTH 40".
            string Field(string name) => text.Split('\n').First(l => l.StartsWith(name + " ")).Split(' ')[1];
            (width, height, depth) = (int.Parse(Field("WIDTH")), int.Parse(Field("HEIGHT")), int.Parse(Field("DEPTH")));
        }
        else
        {
            var tokens = new List<string>();
            start = 0;
            // A P6 header has four whitespace-separated tokens: magic, width, height and maxval.
            // Only width and height are used, so 8-bit samples are assumed.
            while (tokens.Count < 4)
            {
                while (char.IsWhiteSpace(text[start])) start++;
                var end = start;
                while (!char.IsWhiteSpace(text[end])) end++;
                tokens.Add(text[start..end]);
                start = end;
            }

            // The single whitespace character after maxval ends the header.
            start++;
            (width, height, depth) = (int.Parse(tokens[1]), int.Parse(tokens[2]), 3);
        }

        // Samples are copied per pixel with a stride of depth. Depth 3 gives alpha 255, and depth
        // 4 takes alpha from the file, so pixel 2 at depth 4 reads bytes start+8 to start+11.
        var rgba = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            for (var c = 0; c < 3; c++) rgba[i * 4 + c] = file[start + i * depth + c];
            rgba[i * 4 + 3] = depth == 4 ? file[start + i * depth + 3] : (byte)255;
        }

        return (width, height, rgba);
    }

    private static int MaxDifference(BraretorImageBuffer image, (int Width, int Height, byte[] Rgba) expected)
    {
        Assert.Equal((expected.Width, expected.Height), (image.Width, image.Height));
        var actual = image.Bytes;
        var max = 0;
        for (var i = 0; i < actual.Length; i++) max = Math.Max(max, Math.Abs(actual[i] - expected.Rgba[i]));
        return max;
    }

    /// <summary>The source picture: opaque (dwebp's exact decode of the lossless file) or with
    /// an alpha ramp on the right.</summary>
    private static BraretorImageBuffer Source(bool alpha = false) =>
        ReadNetpbm(Data(alpha ? "srca.pam" : "lossless.pam")) is var (w, h, rgba) ? BraretorImageBuffer.FromBytes(w, h, rgba) : null!;

    private static double MeanDifference(BraretorImageBuffer image, (int Width, int Height, byte[] Rgba) decoded)
    {
        Assert.Equal((image.Width, image.Height), (decoded.Width, decoded.Height));
        var bytes = image.Bytes;
        long sum = 0;
        for (var i = 0; i < bytes.Length; i++) sum += Math.Abs(bytes[i] - decoded.Rgba[i]);
        // This is the average absolute byte difference over all channels, alpha included. For
        // example, a total of 8960 over 40*28*4 = 4480 bytes gives 2.
        return (double)sum / bytes.Length;
    }

    /// <summary>Runs a decoding tool over the bytes and reads its PAM/PPM output.</summary>
    private static (int Width, int Height, byte[] Rgba) DecodeWithTool(byte[] encoded, string tool, string arguments)
    {
        // In the tool's argument format, {0} is the input path and {1} the output path. The
        // finally block deletes both files even when the tool fails.
        var input = Path.GetTempFileName();
        var output = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(input, encoded);
            using var process = Process.Start(new ProcessStartInfo(tool, string.Format(arguments, input, output)) { RedirectStandardError = true })!;
            // Standard error is read to its end before WaitForExit, so a full pipe cannot stall
            // the tool, and the text goes into the failure message.
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, $"{tool} failed: {errors}");
            return ReadNetpbm(File.ReadAllBytes(output));
        }
        finally
        {
            File.Delete(input);
            File.Delete(output);
        }
    }

    [Theory]
    [InlineData("baseline.jpg", "baseline.ppm", 2)]
    [InlineData("progressive.jpg", "progressive.ppm", 2)]
    [InlineData("lossy.webp", "lossy.pam", 2)]
    [InlineData("lossya.webp", "lossya.pam", 2)]
    [InlineData("lossless.webp", "lossless.pam", 0)]
    [InlineData("losslessa.webp", "losslessa.pam", 0)]
    public async Task ToolFilesDecodeLikeTheTools(string file, string reference, int tolerance)
    {
        var processor = new BraretorImageProcessor(BraretorImageCodecRegistry.CreateDefault());
        using var image = await processor.DecodeAsync(Data(file));
        // Lossy references may differ by up to 2 per byte, while the lossless ones must match
        // exactly.
        Assert.InRange(MaxDifference(image, ReadNetpbm(Data(reference))), 0, tolerance);
    }

    [Fact]
    public void JpegEncodeIsReadByDjpeg()
    {
        using var source = Source();
        // Quality is on a 0-1 scale here. A mean difference of at most 8 per byte is checked
        // rather than the maximum, since lossy output differs unevenly.
        var encoded = BraretorJpegEncoder.Encode(source, BraretorImageExportOptions.Jpeg with { Quality = .9 });
        var decoded = DecodeWithTool(encoded.Data, "djpeg", "-pnm -outfile {1} {0}");
        Assert.InRange(MeanDifference(source, decoded), 0, 8);
    }

    [Fact]
    public void LossyWebPEncodeIsReadByDwebp()
    {
        using var source = Source(alpha: true);
        var encoded = BraretorWebPEncoder.Encode(source, BraretorImageExportOptions.WebP with { Quality = .9 });
        var decoded = DecodeWithTool(encoded.Data, "dwebp", "-quiet {0} -pam -o {1}");
        Assert.InRange(MeanDifference(source, decoded), 0, 8);
    }

    [Fact]
    public void LosslessWebPEncodeIsReadByDwebpExactly()
    {
        using var source = Source(alpha: true);
        var encoded = BraretorWebPEncoder.Encode(source, BraretorImageExportOptions.WebP with { Lossless = true });
        var decoded = DecodeWithTool(encoded.Data, "dwebp", "-quiet {0} -pam -o {1}");
        // Lossless encoding must return every byte from dwebp, alpha included.
        Assert.Equal(source.Bytes.ToArray(), decoded.Rgba);
    }

    [Fact]
    public void JpegExifOrientationIsReadAndApplied()
    {
        // baseline.jpg with an APP1 EXIF segment saying "turn 90 degrees clockwise" after SOI.
        var jpeg = Data("baseline.jpg");
        var tiff = BraretorExifData.FromOrientation(BraretorOrientation.Rotate90).ToTiff();
        // The segment holds the FF E1 marker and a big-endian length that counts its own two bytes
        // but not the marker. Then comes "Exif" with two zero bytes, then the TIFF data.
        var app1 = new byte[4 + 6 + tiff.Length];
        app1[0] = 0xFF;
        app1[1] = 0xE1;
        app1[2] = (byte)((app1.Length - 2) >> 8);
        app1[3] = (byte)(app1.Length - 2);
        "Exif\0\0"u8.CopyTo(app1.AsSpan(4));
        tiff.CopyTo(app1, 10);
        // The segment goes right after the 2-byte SOI marker.
        byte[] oriented = [.. jpeg[..2], .. app1, .. jpeg[2..]];

        var info = new BraretorJpegDecoder().Identify(oriented)!;
        // Identify reports the stored 40x28 size together with the tag, while decoding turns the
        // image to 28x40.
        Assert.Equal((40, 28, BraretorOrientation.Rotate90), (info.Width, info.Height, info.Orientation));
        using var upright = BraretorJpegDecoder.Decode(oriented);
        using var plain = BraretorJpegDecoder.Decode(jpeg);
        Assert.Equal((28, 40), (upright.Width, upright.Height));
        Assert.Equal(BraretorOrientation.Normal, upright.Metadata.Orientation);
        // The top-left pixel of the turned image is the bottom-left one of the stored image.
        Assert.Equal(plain[0, 27], upright[0, 0]);
    }

    [Theory]
    [InlineData(BraretorImageFormat.Jpeg, "djpeg", "-pnm -outfile {1} {0}")]
    [InlineData(BraretorImageFormat.WebP, "dwebp", "-quiet {0} -pam -o {1}")]
    public void MetadataIsWrittenAndReadBack(BraretorImageFormat format, string tool, string arguments)
    {
        using var source = Source();
        // A profile longer than one JPEG segment holds.
        var icc = new byte[70_000];
        new Random(4).NextBytes(icc);
        var xmp = "<x:xmpmeta xmlns:x='adobe:ns:meta/'/>"u8.ToArray();
        source.Metadata = new BraretorImageMetadata(BraretorExifData.FromOrientation(BraretorOrientation.Rotate90), icc, xmp);
        var options = new BraretorImageExportOptions { Format = format };

        var encoded = format == BraretorImageFormat.Jpeg ? BraretorJpegEncoder.Encode(source, options) : BraretorWebPEncoder.Encode(source, options);
        var metadata = format == BraretorImageFormat.Jpeg
            ? BraretorJpegContainer.ReadMetadata(encoded.Data)
            : BraretorWebPContainer.ReadMetadata(encoded.Data)!;

        Assert.Equal(icc, metadata.IccProfile.ToArray());
        Assert.Equal(xmp, metadata.Xmp.ToArray());
        // The pixels are written upright, so the EXIF orientation is reset.
        Assert.Equal(BraretorOrientation.Normal, metadata.Exif?.Orientation);
        // The external tool must still accept the file with all this metadata and see the 40-pixel
        // width.
        Assert.Equal(40, DecodeWithTool(encoded.Data, tool, arguments).Width);
    }

    [Theory]
    [InlineData("baseline.jpg")]
    [InlineData("lossy.webp")]
    [InlineData("lossless.webp")]
    public void DamagedFilesAreRejected(string file)
    {
        var data = Data(file);
        if (file.EndsWith(".jpg"))
        {
            // The scan names Huffman table 15 for its first component.
            var sos = data.AsSpan().IndexOf([(byte)0xFF, (byte)0xDA]);
            // After FF DA come a 2-byte length, the component count and the first component's id,
            // so sos + 6 is that component's table selector byte.
            data[sos + 6] = 0xFF;
        }
        else
            data = data[..(data.Length / 2)];

        Assert.ThrowsAny<BraretorImageDecodeException>(() =>
            file.EndsWith(".jpg") ? BraretorJpegDecoder.Decode(data) : BraretorWebPDecoder.Decode(data));
    }

    [Theory]
    [InlineData("progressive.jpg", BraretorImageFormat.Jpeg)]
    [InlineData("lossy.webp", BraretorImageFormat.WebP)]
    public async Task RegistryPicksTheCodecByContent(string file, BraretorImageFormat format)
    {
        var processor = new BraretorImageProcessor(BraretorImageCodecRegistry.CreateDefault());
        var data = Data(file);
        // Only the bytes are passed in, so the format has to come from the content. Re-encoding
        // and then Detect check the encoder side the same way.
        Assert.Equal(format, processor.Identify(data)?.Format);
        using var image = await processor.DecodeAsync(data);
        var encoded = await processor.EncodeAsync(image, new BraretorImageExportOptions { Format = format });
        Assert.Equal(format, BraretorImageFormats.Detect(encoded.Data));
        Assert.Equal((40, 28), (encoded.Width, encoded.Height));
    }
}
