/*
 * Turns telemetry batches into HTTP requests for a Sentry envelope endpoint. The serializer
 * context is built once from the options and DSN, and both CreateRequests and CountItems pass that
 * same context to the envelope serializer. Every request posts to the DSN's envelope URL. The
 * exporter adds no headers, does no per-message preparation and never reports partial success.
 */
using System.Net.Http.Headers;


namespace Bit.Belemetry;

internal sealed class BelemetrySentryExporter(
    BelemetrySentryExporterOptions options,
    BelemetrySentryDsn dsn,
    string name) : IBelemetryHttpExporter
{
    private readonly BelemetrySentryExporterOptions _options = options;

    public string Name { get; } = name;
    public BelemetrySentryDsn Dsn { get; } = dsn;
    /// <summary>
    /// Shared by every serialize and count call; a blank release becomes null, otherwise it is
    /// trimmed, so "  web  " is sent as "web".
    /// </summary>
    internal BelemetrySentryEnvelopeSerializer.Context Context { get; } = new(
        dsn,
        string.IsNullOrWhiteSpace(options.Release) ? null : options.Release.Trim(),
        BelemetryLogger.ToMinimumSeverity(options.MinimumEventLevel),
        options.IncludeUnhandledExceptions,
        options.MaskIp);
    public IReadOnlyDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    public TimeSpan Timeout => _options.Timeout;
    public BelemetrySeverity? MinimumSeverity { get; } = BelemetryLogger.ToMinimumSeverity(options.MinimumEventLevel);

    public IEnumerable<BelemetryHttpRequest> CreateRequests(BelemetryBatch batch)
    {
        foreach (var body in BelemetrySentryEnvelopeSerializer.Serialize(batch, Context))
        {
            // One request per envelope body the serializer yields, each counted as one item; the
            // encoding is "gzip" only when gzip compression is configured.
            yield return new BelemetryHttpRequest
            {
                Exporter = Name,
                Url = Dsn.EnvelopeUrl,
                ContentType = "application/x-sentry-envelope",
                ContentEncoding = _options.Compression == BelemetryCompression.Gzip ? "gzip" : null,
                Body = body,
                Count = 1
            };
        }
    }

    public int CountItems(BelemetryBatch batch) => BelemetrySentryEnvelopeSerializer.Count(batch, Context);

    /// <summary>
    /// Exact ordinal match, so a URL differing only in case or a trailing slash does not count.
    /// </summary>
    public bool PostsTo(string url) => string.Equals(url, Dsn.EnvelopeUrl, StringComparison.Ordinal);

    public ValueTask PrepareAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        return ValueTask.CompletedTask;
    }

    public bool IsRetryable(int statusCode) => BelemetryHttpSender.IsOtlpRetryable(statusCode);
    /// <summary>
    /// Sentry response bodies are not inspected: zero rejected and no description.
    /// </summary>
    public string? DescribePartialSuccess(string? mediaType, ReadOnlySpan<byte> body, out long rejected)
    {
        rejected = 0;
        return null;
    }

    public BelemetryHttpRequest? GetRetryForPartialSuccess(
        BelemetryHttpRequest request,
        int statusCode,
        string? responseBody,
        out int rejected)
    {
        rejected = 0;
        return null;
    }
}
