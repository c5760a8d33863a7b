/*
 * Decodes JPEG images. Identify walks the segments to the first start-of-frame header and returns
 * the frame size together with the EXIF orientation. Decode checks the encoded-size limit, hands
 * pixel decoding to BraretorJpegDecoderCore, then attaches metadata. When metadata reading and
 * AutoOrient are both on and the orientation is not Normal, Decode also rotates or flips the
 * image.
 */
namespace Bit.Braretor;

public sealed class BraretorJpegDecoder : IBraretorImageDecoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Jpeg];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.Jpeg)
            return null;

        foreach (var segment in BraretorJpegContainer.EnumerateSegments(data))
        {
            byte marker = segment.Marker;

            // These are the start-of-frame markers C0 through CF, minus C4 (Huffman tables), C8
            // (reserved) and CC (arithmetic conditioning), which use the same marker range.
            if (marker is >= 0xC0 and <= 0xC3 or >= 0xC5 and <= 0xC7 or >= 0xC9 and <= 0xCB or >= 0xCD and <= 0xCF)
            {
                if (segment.PayloadLength < 6)
                    return null;

                var payload = data.Slice(segment.PayloadOffset, segment.PayloadLength);
                // The frame payload holds the sample precision in byte 0, then big-endian height
                // at bytes 1-2 and width at bytes 3-4.
                ushort height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload[1..]);
                ushort width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload[3..]);

                var orientation = BraretorJpegContainer.ReadOrientation(data);
                return width == 0 || height == 0 ? null : new BraretorImageInfo(width, height, BraretorImageFormat.Jpeg, orientation, IsAnimated: false);
            }
        }

        // Data with no frame header yields null.
        return null;
    }

    public ValueTask<BraretorImageBuffer> DecodeAsync(
        ReadOnlyMemory<byte> data,
        BraretorDecodeOptions options,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Decode(data.Span, options, allocator, cancellationToken));

    public static BraretorImageBuffer Decode(
        ReadOnlySpan<byte> data,
        BraretorDecodeOptions? options = null,
        IBraretorPixelAllocator? allocator = null,
        CancellationToken cancellationToken = default)
    {
        options ??= BraretorDecodeOptions.Default;
        allocator ??= BraretorPooledPixelAllocator.Shared;
        options.Limits.ValidateEncodedSize(data.Length);

        var core = new BraretorJpegDecoderCore(data, options, cancellationToken);
        var image = core.Decode(allocator);
        try
        {
            if (options.ReadMetadata)
            {
                var metadata = BraretorJpegContainer.ReadMetadata(data, options.FileName);
                image.Metadata = metadata;

                if (options.AutoOrient && metadata.Orientation != default && metadata.Orientation != BraretorOrientation.Normal)
                {
                    var oriented = new BraretorOrientationOperation(metadata.Orientation).Apply(
                        image,
                        new BraretorOperationContext(allocator, options.Limits, cancellationToken, null, true, options.MaxDegreeOfParallelism));

                    // Apply may return the same instance. The source is disposed only when a new
                    // buffer replaced it, so the result is never disposed by mistake.
                    if (!ReferenceEquals(oriented, image))
                        image.Dispose();

                    image = oriented;
                    // The orientation is reset to Normal because the pixels are now upright;
                    // keeping the old value would make callers rotate the image a second time.
                    image.Metadata = metadata.WithOrientation(BraretorOrientation.Normal);
                }
            }
            else
                image.Metadata = new BraretorImageMetadata(format: BraretorImageFormat.Jpeg, fileName: options.FileName);

            return image;
        }
        catch
        {
            // Whichever buffer image currently refers to is released on failure; an original
            // replaced by orientation was already disposed above.
            image.Dispose();
            throw;
        }
    }
}
