/*
 * Encodes an image buffer as a WebP file, choosing the lossless VP8L bitstream or the lossy VP8
 * bitstream from the export options. On the lossy path, an image with any transparent pixel has
 * its alpha values pulled out and coded separately with the lossless coder. The container writer
 * then receives the chunk tag, the bitstream, the optional alpha chunk, the size and the metadata.
 */
namespace Bit.Braretor;

/// <summary>
/// Encodes WebP: lossy VP8 (with a lossless-coded alpha chunk when any pixel is transparent) or,
/// when the export asks for it, lossless VP8L. Metadata follows the export's policy.
/// </summary>
public sealed class BraretorWebPEncoder : IBraretorImageEncoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.WebP];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions options, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Encode(image, options, cancellationToken));

    public static BraretorEncodedImage Encode(BraretorImageBuffer image, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Without options, the default WebP export options apply.
        options ??= BraretorImageExportOptions.WebP;
        var width = image.Width;
        var height = image.Height;
        // Both bitstreams store each side in 14 bits.
        if (width > 16383 || height > 16383)
            throw new BraretorImageEncodeException("A WebP is at most 16383 pixels a side.");

        // On the lossless path, this flag goes to the VP8L encoder. On the lossy path, it decides
        // whether an alpha chunk is built at all.
        var hasAlpha = image.HasTransparency();
        byte[] data;
        if (options.EncodesLosslessly)
        {
            var stream = BraretorVp8LEncoder.Encode(image, hasAlpha, cancellationToken);
            // No separate alpha chunk is passed, because the VP8L stream is told about alpha
            // itself.
            data = BraretorWebPContainer.Write("VP8L", stream, default, width, height, image.Metadata, options.Metadata);
        }
        else
        {
            var frame = BraretorVp8Encoder.Encode(image, options.Quality, cancellationToken);
            byte[]? alph = null;
            if (hasAlpha)
            {
                // The alpha plane holds one byte per pixel, taken in pixel order from the first
                // width*height pixels. A 4x3 image gives 12 bytes.
                var alpha = new byte[width * height];
                var pixels = image.Pixels;
                for (var i = 0; i < alpha.Length; i++) alpha[i] = pixels[i].A;
                var coded = BraretorVp8LEncoder.EncodeAlpha(alpha, width, height, cancellationToken);
                // Header byte 1: lossless compression, no filter, no preprocessing.
                alph = new byte[coded.Length + 1];
                alph[0] = 1;
                coded.CopyTo(alph, 1);
            }

            data = BraretorWebPContainer.Write("VP8 ", frame, alph, width, height, image.Metadata, options.Metadata);
        }

        // A quality value is reported only for lossy output; lossless results carry null.
        return new BraretorEncodedImage(data, BraretorImageFormat.WebP, width, height, options.EncodesLosslessly ? null : options.Quality);
    }
}
