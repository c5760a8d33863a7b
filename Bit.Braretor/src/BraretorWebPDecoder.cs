/*
 * Decodes a still WebP by walking its RIFF chunks as offsets into the input. Among those chunks it
 * keeps the first VP8 or VP8L image chunk and the last ALPH chunk, and any ANIM chunk rejects the
 * file. Lossless data goes straight to the VP8L decoder. Lossy data is decoded into a YUV frame,
 * its alpha plane is decoded at the frame's size, and both are converted into an allocated RGBA
 * buffer. Metadata is then attached and the image auto-oriented, and any failure after allocation
 * disposes the buffer before rethrowing.
 */
using System.Buffers.Binary;

namespace Bit.Braretor;

/// <summary>
/// Decodes still WebP images: lossy (VP8, with an optional ALPH alpha chunk) and lossless (VP8L),
/// simple or extended (VP8X) files. Animated files are not decoded.
/// </summary>
public sealed class BraretorWebPDecoder : IBraretorImageDecoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.WebP];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    /// <summary>
    /// Whichever of VP8X, VP8 or VP8L appears first decides the answer; chunks before it are
    /// skipped.
    /// </summary>
    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data)
    {
        if (BraretorImageFormats.Detect(data) != BraretorImageFormat.WebP)
            return null;

        var orientation = BraretorWebPContainer.ReadMetadata(data)?.Exif?.Orientation ?? BraretorOrientation.Normal;
        // An Undefined EXIF orientation is reported as Normal, just like a missing one.
        if (orientation == BraretorOrientation.Undefined) orientation = BraretorOrientation.Normal;
        foreach (var chunk in BraretorWebPContainer.EnumerateChunks(data))
        {
            if (chunk.FourCC == BraretorWebPContainer.VP8X && chunk.Data.Length >= 10)
            {
                var flags = chunk.Data[0];
                // VP8X stores each dimension minus one in 24 little-endian bits, so bytes FF 01 00
                // give 0x1FF + 1 = 512.
                var width = (chunk.Data[4] | chunk.Data[5] << 8 | chunk.Data[6] << 16) + 1;
                var height = (chunk.Data[7] | chunk.Data[8] << 8 | chunk.Data[9] << 16) + 1;
                return new BraretorImageInfo(width, height, BraretorImageFormat.WebP, orientation,
                    HasAlpha: (flags & BraretorWebPContainer.AlphaFlag) != 0,
                    IsAnimated: (flags & BraretorWebPContainer.AnimationFlag) != 0);
            }

            if (chunk.FourCC == BraretorWebPContainer.VP8 && BraretorVp8Decoder.ReadHeader(chunk.Data) is var (w, h))
                return new BraretorImageInfo(w, h, BraretorImageFormat.WebP, orientation, HasAlpha: false);

            if (chunk.FourCC == BraretorWebPContainer.VP8L && BraretorVp8LDecoder.ReadHeader(chunk.Data) is var (lw, lh, alpha))
                return new BraretorImageInfo(lw, lh, BraretorImageFormat.WebP, orientation, HasAlpha: alpha);
        }

        return null;
    }

    /// <summary>
    /// The work is synchronous and the result is wrapped in an already-completed ValueTask.
    /// </summary>
    public ValueTask<BraretorImageBuffer> DecodeAsync(
        ReadOnlyMemory<byte> data,
        BraretorDecodeOptions options,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Decode(data, options, allocator, cancellationToken));

    public static BraretorImageBuffer Decode(
        ReadOnlyMemory<byte> data,
        BraretorDecodeOptions? options = null,
        IBraretorPixelAllocator? allocator = null,
        CancellationToken cancellationToken = default)
    {
        options ??= BraretorDecodeOptions.Default;
        allocator ??= BraretorPooledPixelAllocator.Shared;
        var limits = options.Limits ?? BraretorImageLimits.Unrestricted;
        limits.ValidateEncodedSize(data.Length);
        if (BraretorImageFormats.Detect(data.Span) != BraretorImageFormat.WebP)
            throw new BraretorImageDecodeException("Not a WebP file.");

        // The chunks are found as offsets so that the bitstreams can be handed on as memory.
        int vp8 = -1, vp8Length = 0, alph = -1, alphLength = 0;
        var lossless = false;
        // The declared RIFF size plus its 8-byte header bounds the chunk walk, clamped to the
        // bytes actually present.
        var riffEnd = (int)Math.Min(data.Length, 8L + BinaryPrimitives.ReadUInt32LittleEndian(data.Span[4..]));
        for (var position = 12; position + 8 <= riffEnd;)
        {
            var span = data.Span;
            var fourCC = BinaryPrimitives.ReadUInt32LittleEndian(span[position..]);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(span[(position + 4)..]);
            // The size is a uint added in long arithmetic, so a size such as 0xFFFFFFFF ends the
            // walk here instead of overflowing the int casts below.
            if (position + 8L + size > riffEnd) break;
            // This throws even when an image chunk was already found earlier in the file.
            if (fourCC == BraretorWebPContainer.ANIM)
                throw new BraretorImageDecodeException("Animated WebP images are not supported.");
            if (fourCC == BraretorWebPContainer.ALPH)
                (alph, alphLength) = (position + 8, (int)size);
            else if (vp8 < 0 && (fourCC == BraretorWebPContainer.VP8 || fourCC == BraretorWebPContainer.VP8L))
                (vp8, vp8Length, lossless) = (position + 8, (int)size, fourCC == BraretorWebPContainer.VP8L);
            // An odd-sized chunk is followed by one padding byte, so a 5-byte chunk advances the
            // position by 8 + 5 + 1 = 14.
            position += 8 + (int)size + (int)(size & 1);
        }

        if (vp8 < 0)
            throw new BraretorImageDecodeException("The WebP file holds no image.");

        var payload = data.Slice(vp8, vp8Length);
        BraretorImageBuffer image;
        if (lossless)
        {
            image = BraretorVp8LDecoder.Decode(payload, allocator, limits, cancellationToken);
        }
        else
        {
            // When the frame header parses, its dimensions are checked against the limits before
            // the costly frame decode.
            if (BraretorVp8Decoder.ReadHeader(payload.Span) is var (width, height))
                limits.Validate(width, height);
            var frame = BraretorVp8Decoder.Decode(payload, cancellationToken);
            // The alpha plane is decoded at the frame's own dimensions, so it lines up with the
            // YUV planes during conversion.
            var alpha = alph < 0 ? null : DecodeAlpha(data.Slice(alph, alphLength), frame.Width, frame.Height, cancellationToken);
            image = BraretorImageBuffer.Create(frame.Width, frame.Height, allocator, clear: false, limits);
            try
            {
                BraretorVp8Yuv.ToRgba(frame, alpha, image, 0, 0, cancellationToken);
            }
            catch
            {
                image.Dispose();
                throw;
            }
        }

        try
        {
            // The null-forgiving operator holds because Detect confirmed WebP above, and
            // ReadMetadata returns null only for non-WebP input.
            image.Metadata = options.ReadMetadata
                ? BraretorWebPContainer.ReadMetadata(data.Span, options.FileName)!
                : new BraretorImageMetadata(format: BraretorImageFormat.WebP, fileName: options.FileName);
            return BraretorPngDecoder.AutoOrient(image, options, allocator, cancellationToken);
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The alpha plane of an ALPH chunk: a header byte (compression in bits 0-1, filter in bits
    /// 2-3), then raw or VP8L-coded values, which are then unfiltered.
    /// </summary>
    private static byte[] DecodeAlpha(ReadOnlyMemory<byte> chunk, int width, int height, CancellationToken ct)
    {
        if (chunk.Length < 1)
            throw new BraretorImageDecodeException("Invalid WebP alpha chunk.");

        var header = chunk.Span[0];
        // Only compression 0 (raw) and 1 (VP8L-coded) are accepted; values 2 and 3 throw below.
        var compression = header & 3;
        var filter = (header >> 2) & 3;
        byte[] alpha;
        if (compression == 0)
        {
            // Raw data needs at least width*height bytes after the header byte, and any extra
            // bytes are ignored.
            if (chunk.Length - 1 < width * height)
                throw new BraretorImageDecodeException("Truncated WebP alpha chunk.");
            alpha = chunk.Span.Slice(1, width * height).ToArray();
        }
        else if (compression == 1)
            alpha = BraretorVp8LDecoder.DecodeAlpha(chunk[1..], width, height, ct);
        else
            throw new BraretorImageDecodeException("Unsupported WebP alpha compression.");

        if (filter == 0)
            return alpha;

        // Each value was stored as the difference from its prediction: the left value (1), the
        // one above (2) or the gradient (3). The first row predicts from the left and the first
        // column from above.
        for (var y = 0; y < height; y++)
        {
            // Unfiltering in place works because each prediction reads only the left, above or
            // upper-left values, and those are already restored in row-major order.
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                int prediction;
                if (x == 0 && y == 0) prediction = 0;
                else if (y == 0) prediction = alpha[row + x - 1];
                else if (x == 0) prediction = alpha[row - width];
                else prediction = filter switch
                {
                    1 => alpha[row + x - 1],
                    2 => alpha[row - width + x],
                    _ => Math.Clamp(alpha[row + x - 1] + alpha[row - width + x] - alpha[row - width + x - 1], 0, 255),
                };
                // The addition wraps modulo 256, so a stored 250 with prediction 10 restores to 4.
                alpha[row + x] = (byte)(alpha[row + x] + prediction);
            }
        }

        return alpha;
    }
}
