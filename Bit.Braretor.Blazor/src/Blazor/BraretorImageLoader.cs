/*
 * Reads an encoded image into a pooled buffer and decodes it. The source is a browser file, bytes
 * already at hand, or the clipboard stream, and every path stops reading at `MaxSourceBytes`. Each
 * load path closes its stream before decoding and releases the pooled buffer only after
 * `DecodeAsync` has finished. `DecodeAsync` detects the format from the bytes themselves. It
 * checks that format against the capability provider's decodable list, then hands the bytes to the
 * factory's processor with that processor's limits and parallelism.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Bit.Braretor.Blazor;

/// <summary>Reads an image file (picked, dropped, pasted or given as bytes) and decodes it.</summary>
public sealed class BraretorImageLoader(
    BraretorImageProcessorFactory factory,
    BraretorBrowserImageInterop interop,
    IBraretorImageCapabilityProvider capabilities)
{
    /// <summary>The largest encoded file accepted.</summary>
    public long MaxSourceBytes { get; init; } = new BraretorOptions().MaxSourceBytes;

    /// <summary>
    /// Wrapping the file as a source sends it through the same size check and read limit as byte
    /// sources.
    /// </summary>
    public ValueTask<BraretorImageBuffer> LoadAsync(IBrowserFile file, CancellationToken cancellationToken = default) =>
        LoadAsync(BraretorImageSource.FromBrowserFile(file), cancellationToken);

    public async ValueTask<BraretorImageBuffer> LoadAsync(BraretorImageSource source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        BraretorPooledBuffer buffer;
        // `OpenRead` refuses a source whose known size is over the limit before anything is read.
        // `ReadAllAsync` also receives the limit, which covers sources whose size is unknown.
        await using (var stream = source.OpenRead(MaxSourceBytes, cancellationToken))
        {
            // An unknown size gives a hint of 0, and a size beyond `int.MaxValue` is clamped so
            // the cast cannot overflow.
            var sizeHint = (int)Math.Min(source.Size ?? 0, int.MaxValue);
            buffer = await BraretorPooledBuffer.ReadAllAsync(stream, sizeHint, MaxSourceBytes, cancellationToken).ConfigureAwait(false);
        }

        // Awaiting inside the using block keeps the pooled memory alive for the whole decode.
        using (buffer)
        {
            return await DecodeAsync(buffer.Memory, source.FileName, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Opens the image on the system clipboard; null when it holds none.</summary>
    public async ValueTask<BraretorImageBuffer?> LoadFromClipboardAsync(CancellationToken cancellationToken = default)
    {
        // The browser hands the bytes back as a stream, so a large image never travels as one message.
        var reference = await interop.InvokeAsync<IJSStreamReference>("readClipboardImage", cancellationToken).ConfigureAwait(false);
        BraretorPooledBuffer buffer;
        await using (reference)
        {
            // An empty stream means the clipboard held no image, so the result is null rather than
            // a decode error.
            if (reference.Length == 0)
            {
                return null;
            }

            await using var stream = await reference.OpenReadStreamAsync(MaxSourceBytes, cancellationToken).ConfigureAwait(false);
            buffer = await BraretorPooledBuffer.ReadAllAsync(stream, (int)Math.Min(reference.Length, int.MaxValue), MaxSourceBytes, cancellationToken).ConfigureAwait(false);
        }

        using (buffer)
        {
            // Clipboard images have no file name to pass on.
            return await DecodeAsync(buffer.Memory, null, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, string? fileName, CancellationToken cancellationToken)
    {
        // The format comes from the content, not from the file name, so an unrecognised signature
        // fails here.
        var format = BraretorImageFormats.Detect(data.Span) ?? throw new BraretorImageDecodeException("The file is not an image in a known format.");
        var known = await capabilities.GetAsync(cancellationToken).ConfigureAwait(false);
        // A format that is detected but outside this environment's decodable list is refused
        // before any processor is created.
        if (!known.DecodableFormats.Contains(format))
        {
            throw new BraretorImageDecodeException($"{format} images cannot be opened here.");
        }

        var processor = await factory.GetAsync(cancellationToken).ConfigureAwait(false);
        // Limits and parallelism are taken from the processor, so decoding obeys the same settings
        // as the editing that follows.
        var options = new BraretorDecodeOptions { Limits = processor.Limits, FileName = fileName, MaxDegreeOfParallelism = processor.MaxDegreeOfParallelism };
        return await processor.DecodeAsync(data, options, cancellationToken).ConfigureAwait(false);
    }
}
