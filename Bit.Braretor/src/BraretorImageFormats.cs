/*
 * Maps between image formats and their signatures, MIME types, extensions and names. Detect tests
 * the leading bytes against each format's signature in a fixed order and returns the first match,
 * so the order decides any overlap. The other helpers are pure lookups on the format value or a
 * name string.
 */
namespace Bit.Braretor;

/// <summary>Recognises formats by their signature and names their MIME types and extensions.</summary>
public static class BraretorImageFormats
{
    /// <summary>The format whose signature starts the data, or null when none matches.</summary>
    public static BraretorImageFormat? Detect(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 8 && data[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]))
            return BraretorImageFormat.Png;
        // JPEG needs only three bytes, so a three-byte input can already be recognised here.
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return BraretorImageFormat.Jpeg;
        if (data.Length >= 6 && data[..3].SequenceEqual("GIF"u8) && (data[3..6].SequenceEqual("87a"u8) || data[3..6].SequenceEqual("89a"u8)))
            return BraretorImageFormat.Gif;
        if (data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8))
            return BraretorImageFormat.WebP;
        // BMP is accepted on its two-letter marker alone, provided the data is at least 14 bytes
        // long.
        if (data.Length >= 14 && data[0] == (byte)'B' && data[1] == (byte)'M')
            return BraretorImageFormat.Bmp;
        // ICONDIR: reserved 0, type 1 (icon), at least one entry.
        if (data.Length >= 6 && data[0] == 0 && data[1] == 0 && data[2] == 1 && data[3] == 0 && (data[4] | data[5]) != 0)
            return BraretorImageFormat.Ico;
        if (data.Length >= 12 && data[4..8].SequenceEqual("ftyp"u8)
            && (data[8..12].SequenceEqual("avif"u8) || data[8..12].SequenceEqual("avis"u8)))
            return BraretorImageFormat.Avif;
        // TIFF is recognised by either byte-order marker ("II" for little-endian, "MM" for
        // big-endian) followed by the value 42 written in that same byte order.
        if (data.Length >= 4 && ((data[0] == (byte)'I' && data[1] == (byte)'I' && data[2] == 42 && data[3] == 0)
            || (data[0] == (byte)'M' && data[1] == (byte)'M' && data[2] == 0 && data[3] == 42)))
            return BraretorImageFormat.Tiff;
        return null;
    }

    /// <summary>
    /// Both overloads forward to the span version, so every input form is detected by the same
    /// rules.
    /// </summary>
    public static BraretorImageFormat? Detect(ReadOnlyMemory<byte> data) => Detect(data.Span);

    public static BraretorImageFormat? Detect(byte[] data) => Detect((ReadOnlySpan<byte>)data);

    /// <summary>
    /// Any format without its own case maps to the generic binary MIME type.
    /// </summary>
    public static string GetMimeType(BraretorImageFormat format) => format switch
    {
        BraretorImageFormat.Png => "image/png",
        BraretorImageFormat.Jpeg => "image/jpeg",
        BraretorImageFormat.Gif => "image/gif",
        BraretorImageFormat.Bmp => "image/bmp",
        BraretorImageFormat.WebP => "image/webp",
        BraretorImageFormat.Ico => "image/x-icon",
        BraretorImageFormat.Avif => "image/avif",
        BraretorImageFormat.Tiff => "image/tiff",
        _ => "application/octet-stream",
    };

    /// <summary>The usual extension, with its dot.</summary>
    public static string GetExtension(BraretorImageFormat format) => format switch
    {
        BraretorImageFormat.Jpeg => ".jpg",
        BraretorImageFormat.Tiff => ".tif",
        _ => "." + format.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The answer depends on the format alone, not on how a particular file was encoded.
    /// </summary>
    public static bool IsLossy(BraretorImageFormat format) => format is BraretorImageFormat.Jpeg or BraretorImageFormat.WebP or BraretorImageFormat.Avif;

    /// <summary>The format named by a MIME type or a file extension, with or without its dot.</summary>
    public static BraretorImageFormat? FromName(string? name) => name?.Trim().TrimStart('.').ToLowerInvariant() switch
    {
        "png" or "image/png" => BraretorImageFormat.Png,
        "jpg" or "jpeg" or "jpe" or "image/jpeg" => BraretorImageFormat.Jpeg,
        "gif" or "image/gif" => BraretorImageFormat.Gif,
        "bmp" or "dib" or "image/bmp" => BraretorImageFormat.Bmp,
        "webp" or "image/webp" => BraretorImageFormat.WebP,
        "ico" or "image/x-icon" or "image/vnd.microsoft.icon" => BraretorImageFormat.Ico,
        "avif" or "image/avif" => BraretorImageFormat.Avif,
        "tif" or "tiff" or "image/tiff" => BraretorImageFormat.Tiff,
        _ => null,
    };
}
