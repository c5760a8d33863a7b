/*
 * Encodes a single image as an ICO. An image whose edges are both 256 or less goes straight to
 * Encode. A larger image is first resized with Max mode against a 256x256 target, transparent
 * background and automatic filter, and the resized copy is encoded instead.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;

namespace Bit.Braretor;

public sealed partial class BraretorIcoEncoder : IBraretorImageEncoder
{
    private static readonly IReadOnlyList<int> DefaultEdges = new[] { 16, 32, 48 };
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Ico];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public ValueTask<BraretorEncodedImage> EncodeAsync(
        BraretorImageBuffer image,
        BraretorImageExportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);

        // This path passes the caller's image through unchanged.
        if (image.Width <= 256 && image.Height <= 256)
            return ValueTask.FromResult(Encode(new[] { image }, options, cancellationToken));

        // Each ICO entry edge is stored as an eight-bit value, so entries above 256 pixels must be
        // downscaled rather than rejected.
        using var downscaled = new BraretorResizeOperation(
                width: 256,
                height: 256,
                mode: BraretorResizeMode.Max,
                filter: BraretorResamplingFilter.Auto,
                anchor: BraretorAnchor.Center,
                background: BraretorRgba32.Transparent)
            .Apply(image, new BraretorOperationContext(cancellationToken: cancellationToken));

        // Encode runs synchronously, so the output is complete before the using declaration
        // disposes the resized copy; the caller's image is never disposed here.
        return ValueTask.FromResult(Encode(new[] { downscaled }, options, cancellationToken));
    }
}
