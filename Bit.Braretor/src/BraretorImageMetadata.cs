/*
 * Carries the non-pixel data of an image as an immutable record, so changes are made through
 * with-expressions or WithOrientation, which return a new instance.
 */
namespace Bit.Braretor;

/// <summary>What travels with the pixels: EXIF, ICC profile, XMP, the source format and file name.</summary>
public sealed record BraretorImageMetadata
{
    public BraretorImageMetadata(
        BraretorExifData? exif = null,
        ReadOnlyMemory<byte> iccProfile = default,
        ReadOnlyMemory<byte> xmp = default,
        BraretorImageFormat? format = null,
        string? fileName = null)
    {
        Exif = exif;
        IccProfile = iccProfile;
        Xmp = xmp;
        Format = format;
        FileName = fileName;
    }

    public static BraretorImageMetadata Empty { get; } = new();

    public BraretorExifData? Exif { get; init; }

    public ReadOnlyMemory<byte> IccProfile { get; init; }

    public ReadOnlyMemory<byte> Xmp { get; init; }

    public BraretorImageFormat? Format { get; init; }

    public string? FileName { get; init; }

    /// <summary>
    /// Falls back to Normal when there is no EXIF block, so callers never have to check for null.
    /// </summary>
    public BraretorOrientation Orientation => Exif?.Orientation ?? BraretorOrientation.Normal;

    /// <summary>
    /// Creates an empty EXIF block first when none exists, so an orientation can still be recorded
    /// on metadata that had no EXIF.
    /// </summary>
    public BraretorImageMetadata WithOrientation(BraretorOrientation orientation) =>
        this with { Exif = (Exif ?? new BraretorExifData()).WithOrientation(orientation) };
}
