/*
 * Encodes an image buffer as an 8-bit, non-interlaced PNG. When MaxColors is set, the quantizer
 * supplies indices and a palette, and those rows are written unfiltered. Otherwise each row is
 * packed as RGB or RGBA, tried under all five filters, and written with the one that has the
 * lowest Score. The filtered rows are deflated in one piece and written after IHDR, the metadata
 * chunks and any PLTE and tRNS, split into IDAT chunks and closed with IEND.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Bit.Braretor;

/// <summary>
/// Encodes PNG: RGBA, RGB when fully opaque, or a palette when <see cref="BraretorImageExportOptions.MaxColors"/>
/// is set. Rows take the filter with the smallest sum of differences. Metadata follows the export's policy.
/// </summary>
public sealed class BraretorPngEncoder : IBraretorImageEncoder
{
    private static readonly BraretorImageFormat[] SupportedFormats = [BraretorImageFormat.Png];

    public IReadOnlyCollection<BraretorImageFormat> Formats => SupportedFormats;

    public ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions options, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(Encode(image, options, cancellationToken));

    public static BraretorEncodedImage Encode(BraretorImageBuffer image, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= BraretorImageExportOptions.Png;
        var width = image.Width;
        var height = image.Height;
        BraretorQuantizedImage? quantized = options.MaxColors is { } colors
            ? BraretorColorQuantizer.Quantize(image, colors, options.Dither, 256, cancellationToken)
            : null;
        // Alpha is dropped only when no pixel is transparent; palette output carries its alpha
        // through tRNS instead.
        var alpha = quantized is null && image.HasTransparency();
        var bytesPerPixel = quantized is not null ? 1 : alpha ? 4 : 3;
        var bitDepth = 8;
        var stride = width * bytesPerPixel;

        // Filtered rows: one filter byte, then the row.
        var raw = new byte[(long)(stride + 1) * height > int.MaxValue ? throw new BraretorImageEncodeException("The image is too large for PNG.") : (stride + 1) * height];
        // previous holds the unfiltered row above and starts as zeros, which is what the filters
        // assume above the first row.
        var previous = new byte[stride];
        var current = new byte[stride];
        var candidate = new byte[stride];
        var best = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            if ((y & 31) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (quantized is not null)
            {
                // Indices are laid out row-major with width entries per row, so row y starts at
                // y·width.
                quantized.Indices.AsSpan(y * width, width).CopyTo(current);
            }
            else
            {
                var row = image.GetRow(y);
                for (var x = 0; x < width; x++)
                {
                    var p = row[x];
                    var at = x * bytesPerPixel;
                    current[at] = p.R;
                    current[at + 1] = p.G;
                    current[at + 2] = p.B;
                    if (alpha) current[at + 3] = p.A;
                }
            }

            // A palette row is not filtered (filters do not suit indices); others take the best guess.
            var chosen = 0;
            current.CopyTo(best, 0);
            if (quantized is null)
            {
                // Filter 0 is the baseline, and a later filter must score strictly lower to win,
                // so ties keep the smaller filter number.
                var bestScore = Score(current);
                for (var filter = 1; filter <= 4; filter++)
                {
                    // candidate is overwritten on every try and copied into best only when it
                    // wins.
                    Filter(filter, current, previous, candidate, bytesPerPixel);
                    var score = Score(candidate);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        chosen = filter;
                        candidate.CopyTo(best, 0);
                    }
                }
            }

            // Each row begins with its filter type, which the decoder reads back before
            // unfiltering.
            raw[y * (stride + 1)] = (byte)chosen;
            best.CopyTo(raw, y * (stride + 1) + 1);
            (previous, current) = (current, previous);
        }

        using var output = new MemoryStream();
        output.Write(BraretorPngContainer.Signature);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..], (uint)height);
        header[8] = (byte)bitDepth;
        // Colour type 3 is palette, 6 is RGBA and 2 is RGB.
        header[9] = (byte)(quantized is not null ? 3 : alpha ? 6 : 2);
        // Compression method, filter method and interlace are all 0, meaning deflate, adaptive
        // filtering and no interlacing.
        header[10] = header[11] = header[12] = 0;
        BraretorPngContainer.WriteChunk(output, "IHDR", header);

        // Metadata goes before PLTE and IDAT, which is where PNG requires iCCP to appear.
        WriteMetadata(output, image.Metadata, options.Metadata, width, height);

        if (quantized is not null)
        {
            var palette = quantized.Palette;
            var plte = new byte[palette.Length * 3];
            for (var i = 0; i < palette.Length; i++)
            {
                plte[i * 3] = palette[i].R;
                plte[i * 3 + 1] = palette[i].G;
                plte[i * 3 + 2] = palette[i].B;
            }

            BraretorPngContainer.WriteChunk(output, "PLTE", plte);
            var translucent = quantized.TranslucentCount;
            // tRNS lists alpha for only the first TranslucentCount entries, and PNG treats entries
            // beyond its length as opaque; the chunk is omitted when no entry is translucent.
            if (translucent > 0)
            {
                BraretorPngContainer.WriteChunk(output, "tRNS", palette.Take(translucent).Select(static p => p.A).ToArray());
            }
        }

        // Levels up to 0 store without compression, 1 to 3 use Fastest, 4 to 6 use Optimal and
        // anything higher uses SmallestSize, so level 5 gives Optimal.
        var level = options.PngCompressionLevel switch
        {
            <= 0 => CompressionLevel.NoCompression,
            <= 3 => CompressionLevel.Fastest,
            <= 6 => CompressionLevel.Optimal,
            _ => CompressionLevel.SmallestSize,
        };
        var compressed = BraretorPngContainer.Deflate(raw, level);
        // IDAT chunks of at most 1 MiB each.
        for (var at = 0; at < compressed.Length; at += 1 << 20)
        {
            BraretorPngContainer.WriteChunk(output, "IDAT", compressed.AsSpan(at, Math.Min(1 << 20, compressed.Length - at)));
        }

        BraretorPngContainer.WriteChunk(output, "IEND", ReadOnlySpan<byte>.Empty);
        return new BraretorEncodedImage(output.ToArray(), BraretorImageFormat.Png, width, height, null);
    }

    private static void WriteMetadata(Stream output, BraretorImageMetadata metadata, BraretorMetadataPolicy policy, int width, int height)
    {
        // Remove writes nothing. StripSensitive keeps the ICC profile and a stripped EXIF but
        // writes no XMP, while Preserve writes each of the three when present.
        if (policy == BraretorMetadataPolicy.Remove || metadata is null) return;
        if (!metadata.IccProfile.IsEmpty)
        {
            var name = "ICC Profile"u8;
            var compressed = BraretorPngContainer.Deflate(metadata.IccProfile.Span, CompressionLevel.Optimal);
            // The iCCP layout is the name, a zero terminator, a zero compression-method byte
            // meaning deflate, then the compressed profile; the two middle bytes stay zero from
            // the array allocation.
            var chunk = new byte[name.Length + 2 + compressed.Length];
            name.CopyTo(chunk);
            compressed.CopyTo(chunk, name.Length + 2);
            BraretorPngContainer.WriteChunk(output, "iCCP", chunk);
        }

        if (metadata.Exif is { } exif)
        {
            // The pixels are written upright, so the orientation is reset and the thumbnail dropped.
            exif = exif.WithOrientation(BraretorOrientation.Normal).WithPixelDimensions(width, height).WithoutThumbnail();
            if (policy == BraretorMetadataPolicy.StripSensitive) exif = exif.StripSensitive();
            if (!exif.IsEmpty) BraretorPngContainer.WriteChunk(output, "eXIf", exif.ToTiff());
        }

        if (!metadata.Xmp.IsEmpty && policy == BraretorMetadataPolicy.Preserve)
        {
            var keyword = Encoding.ASCII.GetBytes(BraretorPngContainer.XmpKeyword);
            // The iTXt layout is the keyword, a zero terminator, compression flag 0, method 0,
            // then an empty language tag and an empty translated keyword, each ended by a zero.
            // That gives five zero bytes before the uncompressed XMP.
            var chunk = new byte[keyword.Length + 5 + metadata.Xmp.Length];
            keyword.CopyTo(chunk, 0);
            metadata.Xmp.Span.CopyTo(chunk.AsSpan(keyword.Length + 5));
            BraretorPngContainer.WriteChunk(output, "iTXt", chunk);
        }
    }

    /// <summary>
    /// Mirrors Unfilter: working from the raw row and the raw row above, each output byte is the
    /// sample minus its prediction, wrapped to a byte.
    /// </summary>
    private static void Filter(int filter, ReadOnlySpan<byte> row, ReadOnlySpan<byte> previous, Span<byte> output, int bpp)
    {
        for (var i = 0; i < row.Length; i++)
        {
            var a = i >= bpp ? row[i - bpp] : (byte)0;
            var b = previous[i];
            var c = i >= bpp ? previous[i - bpp] : (byte)0;
            output[i] = filter switch
            {
                1 => (byte)(row[i] - a),
                2 => (byte)(row[i] - b),
                3 => (byte)(row[i] - ((a + b) >> 1)),
                _ => (byte)(row[i] - BraretorPngDecoder.Paeth(a, b, c)),
            };
        }
    }

    // The usual heuristic: the sum of the bytes read as signed differences.
    private static long Score(ReadOnlySpan<byte> row)
    {
        // Bytes 1 and 255 each add 1 (255 read as −1), while 128 adds 128, so rows of small
        // residuals score low.
        long sum = 0;
        foreach (var b in row) sum += b < 128 ? b : 256 - b;
        return sum;
    }
}
