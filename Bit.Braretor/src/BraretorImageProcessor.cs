/*
 * Gives callers one place to decode, encode and run pipelines with a shared codec registry, pixel
 * allocator, size limits and parallelism setting. Decoding detects the format from the bytes,
 * looks up the registered decoder and throws a decode exception when either step finds nothing.
 * Encoding looks up the encoder by the export options' format. Processing passes the pipeline the
 * same allocator, limits and parallelism, together with the caller's progress reporter and
 * cancellation token.
 */
namespace Bit.Braretor;

/// <summary>Decodes, processes and encodes images through a codec registry.</summary>
public sealed class BraretorImageProcessor
{
    public BraretorImageProcessor(BraretorImageCodecRegistry registry, IBraretorPixelAllocator? allocator = null, BraretorImageLimits? limits = null)
    {
        // A null registry is rejected here, so every later lookup can use it without a check.
        Registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // Without an allocator, buffers come from the shared pooled allocator.
        Allocator = allocator ?? BraretorPooledPixelAllocator.Shared;
        Limits = limits ?? BraretorImageLimits.Default;
    }

    public BraretorImageCodecRegistry Registry { get; }

    public IBraretorPixelAllocator Allocator { get; }

    public BraretorImageLimits Limits { get; }

    /// <summary>
    /// Copied unchanged into default decode options and pipeline execution options; a null value is
    /// passed on as null.
    /// </summary>
    public int? MaxDegreeOfParallelism { get; init; }

    /// <summary>Reads the size and format without decoding, or null when no decoder knows the data.</summary>
    public BraretorImageInfo? Identify(ReadOnlySpan<byte> data) =>
        BraretorImageFormats.Detect(data) is { } format ? Registry.GetDecoder(format)?.Identify(data) : null;

    public ValueTask<BraretorImageBuffer> DecodeAsync(ReadOnlyMemory<byte> data, BraretorDecodeOptions? options = null, CancellationToken cancellationToken = default)
    {
        var format = BraretorImageFormats.Detect(data.Span) ?? throw new BraretorImageDecodeException("The image format is not recognised.");
        var decoder = Registry.GetDecoder(format) ?? throw new BraretorImageDecodeException($"No decoder is registered for {format}.");
        // Options the caller supplies are used exactly as given, so their own Limits and
        // parallelism replace the processor's; the processor's values apply only when no options
        // are passed.
        options ??= new BraretorDecodeOptions { Limits = Limits, MaxDegreeOfParallelism = MaxDegreeOfParallelism };
        return decoder.DecodeAsync(data, options, Allocator, cancellationToken);
    }

    public ValueTask<BraretorEncodedImage> EncodeAsync(BraretorImageBuffer image, BraretorImageExportOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Without options, the image is exported as PNG.
        options ??= BraretorImageExportOptions.Png;
        var encoder = Registry.GetEncoder(options.Format) ?? throw new BraretorImageEncodeException($"No encoder is registered for {options.Format}.");
        return encoder.EncodeAsync(image, options, cancellationToken);
    }

    /// <summary>Runs a pipeline into a new buffer the caller owns.</summary>
    public ValueTask<BraretorImageBuffer> ProcessAsync(BraretorImageBuffer image, BraretorImagePipeline pipeline, IProgress<double>? progress = null, CancellationToken cancellationToken = default) =>
        pipeline.ExecuteAsync(image, new BraretorPipelineExecutionOptions
        {
            Allocator = Allocator,
            Limits = Limits,
            CancellationToken = cancellationToken,
            Progress = progress,
            MaxDegreeOfParallelism = MaxDegreeOfParallelism,
        });
}
