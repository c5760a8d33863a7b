namespace Bit.Braretor;

/// <summary>Turns encoded bytes of one or more formats into pixels.</summary>
public interface IBraretorImageDecoder
{
    IReadOnlyCollection<BraretorImageFormat> Formats { get; }

    /// <summary>Reads the dimensions without decoding, or null when the data is not understood.</summary>
    BraretorImageInfo? Identify(ReadOnlySpan<byte> data) => null;

    ValueTask<BraretorImageBuffer> DecodeAsync(
        ReadOnlyMemory<byte> data,
        BraretorDecodeOptions options,
        IBraretorPixelAllocator allocator,
        CancellationToken cancellationToken = default);
}
