using System.Runtime.CompilerServices;
using Bit.Braretor;

namespace Bit.Braretor.Tests;

/// <summary>
/// AVIF against Debian's libavif-bin: the files in Data/Avif were made from one 64x64 picture by
/// avifenc (4:2:0 and 4:4:4 lossy, 4:2:0 with alpha, and 4:2:0 with CDEF and loop restoration
/// turned on), each beside avifdec's PNG of it.
/// </summary>
public class AvifTests
{
    private static byte[] Data(string name, [CallerFilePath] string source = "") =>
        File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(source)!, "Data", "Avif", name));

    private static readonly BraretorImageProcessor Processor = new(BraretorImageCodecRegistry.CreateDefault());

    private static int MaxDifference(BraretorImageBuffer a, BraretorImageBuffer b)
    {
        Assert.Equal((b.Width, b.Height), (a.Width, a.Height));
        int max = 0;
        var x = a.Bytes;
        var y = b.Bytes;
        for (int i = 0; i < x.Length; i++)
            max = Math.Max(max, Math.Abs(x[i] - y[i]));
        return max;
    }

    [Theory]
    [InlineData("av420")]
    [InlineData("av444")]
    [InlineData("alpha")]
    [InlineData("filters")]
    public async Task Decodes_like_avifdec(string name)
    {
        using var image = await Processor.DecodeAsync(Data(name + ".avif"));
        using var reference = await Processor.DecodeAsync(Data(name + ".png"));
        Assert.InRange(MaxDifference(image, reference), 0, 2);
    }

    [Theory]
    [InlineData("av420", false)]
    [InlineData("alpha", true)]
    public void Identifies_size_and_alpha_without_decoding(string name, bool alpha)
    {
        var info = Processor.Identify(Data(name + ".avif"));
        Assert.NotNull(info);
        Assert.Equal((64, 64, BraretorImageFormat.Avif, (bool?)alpha), (info!.Width, info.Height, info.Format, info.HasAlpha));
    }

    [Fact]
    public async Task A_damaged_file_is_a_decode_error()
    {
        var data = Data("av420.avif");
        // Cut inside the AV1 data, then garble the same data instead.
        await Assert.ThrowsAsync<BraretorImageDecodeException>(async () => (await Processor.DecodeAsync(data.AsMemory(0, data.Length - 400))).Dispose());
        var garbled = (byte[])data.Clone();
        for (int i = garbled.Length - 600; i < garbled.Length; i += 7)
            garbled[i] ^= 0x5A;
        var exception = await Record.ExceptionAsync(async () => (await Processor.DecodeAsync(garbled)).Dispose());
        Assert.True(exception is null or BraretorImageDecodeException, exception?.ToString());
    }
}
