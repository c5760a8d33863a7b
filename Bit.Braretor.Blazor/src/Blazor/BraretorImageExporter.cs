using Microsoft.JSInterop;

namespace Bit.Braretor.Blazor;

/// <summary>Encodes the edited image and hands it to the browser: as a download or on the clipboard.</summary>
public sealed class BraretorImageExporter(BraretorImageProcessorFactory factory, BraretorBrowserImageInterop interop)
{
    public async ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        var processor = await factory.GetAsync(cancellationToken).ConfigureAwait(false);
        return await processor.EncodeAsync(image, options ?? BraretorImageExportOptions.Png, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Downloads the encoded image; the file name takes the extension of its format.</summary>
    public ValueTask DownloadAsync(BraretorEncodedImage image, string fileName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        return DownloadFileAsync(image.Data, Path.ChangeExtension(fileName, image.Extension), image.MimeType, cancellationToken);
    }

    /// <summary>Saves bytes as a file in the browser.</summary>
    public async ValueTask DownloadFileAsync(byte[] data, string fileName, string mimeType, CancellationToken cancellationToken = default)
    {
        // Streamed to the browser, so the file's size is not bound by one interop message.
        using var stream = new DotNetStreamReference(new MemoryStream(data, writable: false));
        await interop.InvokeVoidAsync("download", cancellationToken, stream, fileName, mimeType).ConfigureAwait(false);
    }

    /// <summary>Writes the encoded image to the system clipboard.</summary>
    public async ValueTask CopyToClipboardAsync(BraretorEncodedImage image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var stream = new DotNetStreamReference(new MemoryStream(image.Data, writable: false));
        await interop.InvokeVoidAsync("copyToClipboard", cancellationToken, stream, image.MimeType).ConfigureAwait(false);
    }
}
