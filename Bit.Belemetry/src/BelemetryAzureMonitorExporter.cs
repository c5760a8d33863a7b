/*
 * Turns a telemetry batch into at most one JSON POST to the connection string's track URL, and
 * builds retries for partially accepted sends. Filter blanks out disabled signals, and the
 * serializer writes the envelopes and reports how many it kept. CountItems runs the same filter
 * and context, so its count matches the body CreateRequests would send. PrepareAsync adds a bearer
 * header when a token provider is set. After a 206 reply, GetRetryForPartialSuccess sorts the
 * failed envelope indexes by each item's status and rebuilds the body from only the retryable
 * envelopes of the original request.
 */
using System.Net;
using System.Buffers;
using System.Text.Json;
using System.Net.Http.Headers;

namespace Bit.Belemetry;

/// <summary>
/// Internal <see cref="IBelemetryHttpExporter"/> that translates each
/// <see cref="BelemetryBatch"/> into an Application Insights track envelope POST,
/// with per-signal filtering, the bearer token hook and partial-success retry-vs-drop applied.
/// </summary>
internal sealed class BelemetryAzureMonitorExporter : IBelemetryHttpExporter
{
    private readonly BelemetryAzureMonitorExporterOptions _options;
    private readonly BelemetryAzureMonitorEnvelopeSerializer.Context _context;

    public BelemetryAzureMonitorExporter(BelemetryAzureMonitorExporterOptions options, string name)
    {
        _options = options;
        Name = name;
        ConnectionString = BelemetryAzureMonitorConnectionString.Parse(options.ConnectionString);
        MinimumSeverity = BelemetryLogger.ToMinimumSeverity(options.MinimumLogLevel);
        // The context is built once from the options and shared by CreateRequests and CountItems.
        _context = new BelemetryAzureMonitorEnvelopeSerializer.Context(ConnectionString.InstrumentationKey,
                                                                       options.MaskIp,
                                                                       options.Signals.HasFlag(BelemetrySignals.Logs),
                                                                       MinimumSeverity);
        // Stays empty, so this exporter adds no custom headers of its own.
        Headers = new Dictionary<string, string>();
    }

    public string Name { get; }

    public TimeSpan Timeout => _options.Timeout;

    public BelemetryAzureMonitorConnectionString ConnectionString { get; }

    internal BelemetryAzureMonitorExporterOptions Options => _options;

    internal BelemetryAzureMonitorEnvelopeSerializer.Context Context => _context;

    public IReadOnlyDictionary<string, string> Headers { get; }

    public BelemetrySeverity? MinimumSeverity { get; }

    public IEnumerable<BelemetryHttpRequest> CreateRequests(BelemetryBatch batch)
    {
        // This is an iterator, so filtering and serializing only run when the caller enumerates
        // the result.
        var filtered = Filter(batch);

        if (filtered.IsEmpty)
        {
            yield break;
        }

        // The count is the number of envelopes actually written, and it can be zero even when the
        // filtered batch is not empty.
        byte[] body = BelemetryAzureMonitorEnvelopeSerializer.Serialize(filtered, _context, out int count);

        if (count == 0)
        {
            // Every envelope was dropped - nothing to send.
            yield break;
        }

        yield return new BelemetryHttpRequest
        {
            Exporter = Name,
            Url = ConnectionString.TrackUrl,
            ContentType = "application/json",
            ContentEncoding = _options.Compression == BelemetryCompression.Gzip ? "gzip" : null,
            Body = body,
            Count = count
        };
    }

    public int CountItems(BelemetryBatch batch) => BelemetryAzureMonitorEnvelopeSerializer.Count(Filter(batch), _context);

    private BelemetryBatch Filter(BelemetryBatch batch)
    {
        // Per-signal filtering: a signal not enabled is handed to nothing.
        var resource = batch.Resource;
        var spans = _options.Signals.HasFlag(BelemetrySignals.Traces) ? batch.Spans : Array.Empty<BelemetrySpan>();
        var logs = _options.Signals.HasFlag(BelemetrySignals.Logs) ? batch.Logs : Array.Empty<BelemetryLogRecord>();
        var metrics = _options.Signals.HasFlag(BelemetrySignals.Metrics) ? batch.Metrics : Array.Empty<BelemetryMetric>();

        // The resource is kept even when every signal is disabled; the IsEmpty check in
        // CreateRequests then stops the send.
        return new BelemetryBatch(resource, spans, logs, metrics);
    }

    /// <summary>
    /// An ordinal, case-sensitive match against the exact track URL.
    /// </summary>
    public bool PostsTo(string url) => url == ConnectionString.TrackUrl;

    public async ValueTask PrepareAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        // Bearer hook: the consumer owns credential acquisition; we never request or cache a token.
        if (_options.AccessTokenProvider is null)
        {
            return;
        }

        // The provider is called on every PrepareAsync. A null or empty token leaves the
        // Authorization header unset.
        string? token = await _options.AccessTokenProvider(cancellationToken);

        if (!string.IsNullOrEmpty(token))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    public bool IsRetryable(int statusCode) => BelemetryHttpSender.IsRetryable((HttpStatusCode)statusCode);

    public string? DescribePartialSuccess(string mediaType, ReadOnlySpan<byte> body, out long rejected)
    {
        // Application Insights replies with its own, non-OTLP JSON shape (itemsReceived /
        // itemsAccepted / errors), not OTLP's rejected_* protobuf - so no shared extractor
        // applies and it stays on the JSON path regardless of the media type.
        rejected = 0;
        // Always reports nothing; for this exporter, partial success is handled only by
        // GetRetryForPartialSuccess.
        return null;
    }

    public BelemetryHttpRequest? GetRetryForPartialSuccess(BelemetryHttpRequest request, int statusCode, string? responseBody, out int rejected)
    {
        rejected = 0;

        // A 206 partial-success reply lists the envelopes that failed ingestion.
        if (statusCode != 206 || string.IsNullOrEmpty(responseBody))
        {
            // Any reply other than 206, or one with no body, gives no retry and zero rejected.
            return null;
        }

        try
        {
            using var messageDoc = JsonDocument.Parse(responseBody!);

            if (!messageDoc.RootElement.TryGetProperty("errors", out var errors) || errors.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // Sets collapse repeated indexes. An index reported with both kinds of status lands in
            // both sets.
            var retryableIndexes = new HashSet<int>();
            var droppedIndexes = new HashSet<int>();

            foreach (var error in errors.EnumerateArray())
            {
                // Entries missing either property are skipped and counted neither way.
                if (!error.TryGetProperty("index", out var indexElement) || !error.TryGetProperty("statusCode", out var statusElement))
                {
                    continue;
                }

                // A non-number or out-of-range value throws, and the catch below turns that into
                // no retry.
                int itemStatus = statusElement.GetInt32();
                int index = indexElement.GetInt32();

                if (BelemetryHttpSender.IsRetryable((HttpStatusCode)itemStatus))
                {
                    retryableIndexes.Add(index);
                }
                else
                {
                    droppedIndexes.Add(index);
                }
            }

            // Distinct permanently failed indexes, set even when nothing is left to retry.
            rejected = droppedIndexes.Count;

            if (retryableIndexes.Count == 0)
            {
                // Everything that failed failed permanently - nothing to retry.
                return null;
            }

            // Indexes refer to positions in this array. For example, with three envelopes, a
            // retryable status at index 1 and a non-retryable one at index 2 give a body of only
            // envelope 1, Count 1 and rejected 1. A root that is not an array throws
            // InvalidOperationException.
            using var originalDoc = JsonDocument.Parse(request.Body);
            var buffer = new ArrayBufferWriter<byte>();
            int count = 0;

            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartArray();

                int envelopeIndex = 0;

                foreach (var envelope in originalDoc.RootElement.EnumerateArray())
                {
                    // The index advances for every envelope so it stays aligned with the reply.
                    // Indexes past the end match nothing.
                    if (retryableIndexes.Contains(envelopeIndex++))
                    {
                        envelope.WriteTo(writer);
                        count++;
                    }
                }

                writer.WriteEndArray();
            }

            // Time is copied from the original request, so the retry keeps the first request's
            // timestamp.
            return new BelemetryHttpRequest
            {
                Exporter = request.Exporter,
                Url = request.Url,
                ContentType = request.ContentType,
                ContentEncoding = request.ContentEncoding,
                Headers = request.Headers,
                Body = buffer.WrittenSpan.ToArray(),
                Time = request.Time,
                Count = count
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed reply - fall back to reporting, not retrying.
            rejected = 0;
            // Clears any rejected count set before the failure, so a malformed reply reports
            // nothing.
            return null;
        }
    }
}
