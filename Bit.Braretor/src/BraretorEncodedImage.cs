namespace Bit.Braretor;

/// <summary>
/// The encoded bytes of an image plus the properties a caller needs to serve it
/// without parsing the output again.
/// </summary>
public sealed class BraretorEncodedImage
{
    private readonly double? quality;

    public BraretorEncodedImage(byte[] data, BraretorImageFormat format, int width, int height, double? quality = default)
    {
        // Data is kept as given rather than copied, so changes the caller makes to the array are
        // visible through this instance.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        Format = format;
        Width = width;
        Height = height;
        this.quality = quality;
    }

    public byte[] Data { get; }
    public BraretorImageFormat Format { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>The MIME type for the encoded format.</summary>
    public string MimeType => BraretorImageFormats.GetMimeType(Format);

    /// <summary>The canonical file extension (no leading dot) for the encoded format.</summary>
    public string Extension => BraretorImageFormats.GetExtension(Format);

    /// <summary>
    /// Widened to long for callers that deal in stream lengths.
    /// </summary>
    public long Length => Data.Length;
}
