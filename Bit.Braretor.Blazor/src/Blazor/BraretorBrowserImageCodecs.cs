/*
 * Adapts the browser's own image decoders and its canvas encoder to the editor's codec interfaces,
 * with both going through BraretorBrowserImageInterop. Decoding first checks that it runs under
 * WebAssembly, then detects the format from the bytes, works out the size limits and passes the
 * rest to BraretorBrowserPixels. Encoding copies the pixels out, calls the module's encode
 * function and treats a null or empty result as failure.
 */
namespace Bit.Braretor.Blazor;

/// <summary>Decodes with the browser's own image decoders (WebAssembly only: the pixels are staged in memory).</summary>
public sealed class BraretorBrowserImageDecoder(BraretorBrowserImageInterop interop, IEnumerable<BraretorImageFormat> formats) : IBraretorImageDecoder
{
    /// <summary>
    /// Duplicates are dropped and the sequence is copied once at construction, so changes to the
    /// passed enumerable later have no effect.
    /// </summary>
    public IReadOnlyCollection<BraretorImageFormat> Formats { get; } = formats.Distinct().ToArray();

    public async ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsBrowser())
        {
            throw new BraretorImageCapabilityException("The browser decoders are reachable only from WebAssembly.");
        }

        // Detection looks at the bytes only, not at the file name; a null result means no known
        // format and ends the decode here.
        var format = BraretorImageFormats.Detect(data.Span) ?? throw new BraretorImageDecodeException("The image format is not recognised.");
        var limits = options.Limits ?? BraretorImageLimits.Default;
        // An explicit MaxSize takes precedence over the limits' width and height; the flag two
        // lines down tells the decoder which of the two the box came from.
        var max = options.MaxSize ?? new System.Drawing.Size(limits.MaxWidth, limits.MaxHeight);
        var image = await BraretorBrowserPixels.DecodeAsync(interop, data, BraretorImageFormats.GetMimeType(format), options.AutoOrient,
            max.Width, max.Height, limits.MaxPixels, 0, 0, options.MaxSize is not null, limits, allocator, cancellationToken).ConfigureAwait(false);
        // Metadata is replaced by a copy that differs only in FileName, so the rest of what the
        // decoder filled in is kept.
        image.Metadata = image.Metadata with { FileName = options.FileName };
        return image;
    }
}

/// <summary>Encodes with the browser canvas (<c>toBlob</c>).</summary>
public sealed class BraretorBrowserImageEncoder(BraretorBrowserImageInterop interop, IEnumerable<BraretorImageFormat> formats) : IBraretorImageEncoder
{
    public IReadOnlyCollection<BraretorImageFormat> Formats { get; } = formats.Distinct().ToArray();

    public async ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions options, CancellationToken cancellationToken = default)
    {
        // Quality is sent only for lossy formats; for the others it is null, both in the browser
        // call and in the returned image.
        var quality = BraretorImageFormats.IsLossy(options.Format) ? options.Quality : (double?)null;
        // No IsBrowser check is made here: the interop imports the module first and throws
        // BraretorImageCapabilityException when that import fails.
        var data = await interop.InvokeAsync<byte[]?>("encode", cancellationToken,
            image.ToArray(), image.Width, image.Height, BraretorImageFormats.GetMimeType(options.Format), quality).ConfigureAwait(false);
        // A null array and a zero-length array both count as failure.
        if (data is not { Length: > 0 })
        {
            throw new BraretorImageEncodeException($"The browser could not encode {options.Format}.");
        }

        return new BraretorEncodedImage(data, options.Format, image.Width, image.Height, quality);
    }
}
