/*
 * Decodes one format by trying a preferred decoder, then retrying with the same data, options,
 * allocator and token on a fallback decoder if the preferred one throws a decode or limit-exceeded
 * exception.
 */
namespace Bit.Braretor;

internal sealed class BraretorFallbackImageDecoder(BraretorImageFormat format, IBraretorImageDecoder preferred, IBraretorImageDecoder fallback, Func<ReadOnlyMemory<byte>, bool>? prefersFallback = null) : IBraretorImageDecoder
{
    public IReadOnlyCollection<BraretorImageFormat> Formats { get; } = [format];

    public async ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, BraretorDecodeOptions options, IBraretorPixelAllocator allocator, CancellationToken cancellationToken = default)
    {
        // A null predicate gives null rather than true, so the direct route to the fallback is
        // skipped.
        if (prefersFallback?.Invoke(data) == true)
            return await fallback.DecodeAsync(data, options, allocator, cancellationToken).ConfigureAwait(false);
        try
        {
            return await preferred.DecodeAsync(data, options, allocator, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is BraretorImageDecodeException or BraretorImageLimitExceededException)
        {
            return await fallback.DecodeAsync(data, options, allocator, cancellationToken).ConfigureAwait(false);
        }
    }
}
