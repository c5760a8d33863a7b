using System;

namespace Bit.Braretor;

/// <summary>
/// EXIF metadata, as directories that can be read as typed values and rewritten tag by tag.
/// </summary>
/// <param name="thumbnail">JPEG bytes the original carried, which are kept verbatim rather than parsed.</param>
public sealed class BraretorExifData(
    BraretorExifDirectory primary = null,
    BraretorExifDirectory exif = null,
    BraretorExifDirectory gps = null,
    BraretorExifDirectory interop = null,
    ReadOnlyMemory<byte> thumbnail = default)
{
    /// <summary>
    /// Missing directories become empty ones, so none of the four is ever null.
    /// </summary>
    public BraretorExifDirectory Primary { get; } = primary ?? new();

    public BraretorExifDirectory Exif { get; } = exif ?? new();

    public BraretorExifDirectory Gps { get; } = gps ?? new();

    public BraretorExifDirectory Interop { get; } = interop ?? new();

    public ReadOnlyMemory<byte> Thumbnail { get; } = thumbnail;

    /// <summary>No tag in any directory.</summary>
    public bool IsEmpty => Primary.Count == 0 && Exif.Count == 0 && Gps.Count == 0 && Interop.Count == 0;

    /// <summary>
    /// How the image is displayed, defaulting to <see cref="BraretorOrientation.Normal"/> when the
    /// tag is absent or holds something outside 1..8.
    /// </summary>
    public BraretorOrientation Orientation
    {
        get
        {
            // Reads the first value of tag 274. A 0 or 9 there reads as Normal.
            var value = Primary.Get(274)?.GetInt32(0);
            return value is >= 1 and <= 8 ? (BraretorOrientation)value.Value : BraretorOrientation.Normal;
        }
    }

    public BraretorExifData WithPrimary(BraretorExifDirectory primary) => new(primary, Exif, Gps, Interop, Thumbnail);

    public BraretorExifData WithOrientation(BraretorOrientation orientation)
    {
        // An unchanged value returns this, except Normal while the tag is present. An out-of-range
        // stored value also reads as Normal, so it is rewritten as an explicit Normal.
        // FromOrientation(Normal) therefore stays without the tag.
        if (Orientation == orientation && !(orientation == BraretorOrientation.Normal && Primary.Contains(274)))
        {
            return this;
        }
        // Undefined is stored as Normal.
        return WithPrimary(Primary.With((ushort)274, BraretorExifValue.FromShort((ushort)(orientation == BraretorOrientation.Undefined ? BraretorOrientation.Normal : orientation))));
    }

    /// <summary>
    /// Rewrites the Exif directory's dimension tags after the pixels were resized, and drops the
    /// primary directory's.
    /// </summary>
    public BraretorExifData WithPixelDimensions(int width, int height)
    {
        // There is nothing to rewrite when the Exif directory is empty.
        if (Exif.Count == 0 && !Exif.Contains(40962))
        {
            return this;
        }
        var exif = Exif
            .With(40962, BraretorExifValue.FromLong((uint)width))
            .With(40963, BraretorExifValue.FromLong((uint)height));
        // Tags 256 and 257 are dropped from the primary directory rather than rewritten.
        return new(Primary.Without(256, 257), exif, Gps, Interop, Thumbnail);
    }

    /// <summary>Drops the embedded thumbnail, which describes the image as it was.</summary>
    public BraretorExifData WithoutThumbnail() => Thumbnail.IsEmpty ? this : new(Primary, Exif, Gps, Interop);

    /// <summary>
    /// Drops the tags that locate or identify the photographer rather than describe the photo:
    /// GPS, the author and owner, comments, the maker note, and the unique ID and serial numbers.
    /// </summary>
    public BraretorExifData StripSensitive() => new(Primary.Without(SensitiveTags), Exif.Without(SensitiveTags), new(), Interop.Without(SensitiveTags));

    /// <summary>Metadata that says nothing but the orientation, for an image that had none.</summary>
    public static BraretorExifData FromOrientation(BraretorOrientation orientation) => new BraretorExifData().WithOrientation(orientation);

    /// <summary>The directories and thumbnail laid out as a standalone TIFF.</summary>
    public byte[] ToTiff() => BraretorExifWriter.Write(this);

    /// <summary>
    /// These are removed from the primary, Exif and Interop directories. StripSensitive replaces
    /// the GPS directory with an empty one whatever this list holds, and it passes no thumbnail, so
    /// the result has none.
    /// </summary>
    private static readonly ushort[] SensitiveTags =
    [
        0x8825, // GPSInfo
        0x013B, // Artist
        0x9C9D, // XPAuthor
        0x9C9C, // XPComment
        0x927C, // MakerNote
        0x9286, // UserComment
        0xA420, // ImageUniqueID
        0xA430, // CameraOwnerName
        0xA431, // BodySerialNumber
        0xA435, // LensSerialNumber
    ];
}
