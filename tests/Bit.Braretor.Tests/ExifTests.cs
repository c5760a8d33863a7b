/*
 * Checks EXIF through TIFF bytes. Fields in the primary, Exif and GPS directories survive ToTiff
 * and BraretorExifReader.Read, and a hand-built big-endian header is parsed. Orientation
 * composition is also checked against expected pairs.
 */
using Bit.Braretor;

namespace Bit.Braretor.Tests;

public class ExifTests
{
    [Fact]
    public void ExifWrittenAndReadBackKeepsFields()
    {
        // Tag 0x010F is added beside the orientation. The Exif and GPS directories then get one
        // tag each, so all three directories are written.
        var exif = BraretorExifData.FromOrientation(BraretorOrientation.Rotate90)
            .WithPrimary(BraretorExifData.FromOrientation(BraretorOrientation.Rotate90).Primary.With(0x010F, BraretorExifValue.FromAscii("Maker")));
        var gps = new BraretorExifDirectory().With(1, BraretorExifValue.FromAscii("N"));
        exif = new BraretorExifData(exif.Primary, new BraretorExifDirectory().With(40962, BraretorExifValue.FromLong(640)), gps);

        var read = BraretorExifReader.Read(exif.ToTiff());

        Assert.NotNull(read);
        Assert.Equal(BraretorOrientation.Rotate90, read.Orientation);
        Assert.Equal("Maker", read.Primary.Get(0x010F)!.GetString());
        Assert.Equal(640, read.Exif.Get(40962)!.GetInt32(0));
        Assert.Equal("N", read.Gps.Get(1)!.GetString());
        // StripSensitive removes the GPS directory's entries.
        Assert.Empty(read.StripSensitive().Gps);
    }

    [Fact]
    public void BigEndianTiffIsRead()
    {
        // MM header, one IFD entry: tag 274 SHORT count 1 value 8.
        byte[] tiff = [(byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 8, 0, 0, 0, 0, 0, 0, 0];
        // The value 8 is big-endian 0, 8, sitting in the first two bytes of the four-byte value
        // field, and reads as Rotate270.
        Assert.Equal(BraretorOrientation.Rotate270, BraretorExifReader.Read(tiff)!.Orientation);
    }

    /// <summary>
    /// The first orientation is applied, then the second. Two 90-degree turns make 180, and 270
    /// followed by 90 returns to Normal.
    /// </summary>
    [Theory]
    [InlineData(BraretorOrientation.Rotate90, BraretorOrientation.Rotate90, BraretorOrientation.Rotate180)]
    [InlineData(BraretorOrientation.FlipHorizontal, BraretorOrientation.Rotate180, BraretorOrientation.FlipVertical)]
    [InlineData(BraretorOrientation.Rotate270, BraretorOrientation.Rotate90, BraretorOrientation.Normal)]
    public void OrientationsCompose(BraretorOrientation first, BraretorOrientation second, BraretorOrientation expected) =>
        Assert.Equal(expected, BraretorOrientationMath.Then(first, second));
}
