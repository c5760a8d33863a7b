/*
 * Turns one telemetry batch into OTLP HTTP requests, one per signal (traces, logs, metrics). A
 * request is made only when the batch holds items of that signal and the options enable it. The
 * configured protocol picks both the content type and the serializer; gRPC also uses the protobuf
 * serializer. Resolve builds each signal's URL and is shared by CreateRequests and PostsTo, so the
 * URLs posted to and the URLs recognised stay identical. CountItems uses the same per-signal
 * counts that CreateRequests stamps on each request.
 */
using System.IO.Compression;

namespace Bit.Belemetry;

/// <summary>
/// The built-in OTLP exporter (shared by the HTTP and gRPC transport componentes). Serializes a
/// <see cref="BelemetryBatch"/> into per-signal OTLP messages ready to POST.
/// </summary>
internal sealed class BelemetryOtlpExporter : IBelemetryHttpExporter
{
    /// <summary>
    /// Read on every call for protocol, endpoints, enabled signals and compression, not copied into
    /// fields.
    /// </summary>
    private readonly BelemetryOtlpExporterOptions _options;
    /// <summary>
    /// Passed unchanged to both metric serializers, which choose cumulative or delta point values
    /// from it.
    /// </summary>
    private readonly BelemetryMetricTemporality _temporality;

    public BelemetryOtlpExporter(BelemetryOtlpExporterOptions options, BelemetryMetricTemporality temporality, string name)
    {
        _options = options;
        _temporality = temporality;
        Name = name;
        // Computed once at construction from the configured minimum log level, not per batch.
        MinimumSeverity = BelemetryLogger.ToMinimumSeverity(_options.MinimumLogLevel);
    }

    public string Name { get; }

    public TimeSpan Timeout => _options.Timeout;

    public IReadOnlyDictionary<string, string>? Headers => _options.Headers;

    public BelemetrySeverity? MinimumSeverity { get; }

    /// <summary>
    /// This is an iterator, so each signal is serialized only when the caller advances the
    /// enumeration, and in the order traces, logs, metrics.
    /// </summary>
    public IEnumerable<BelemetryHttpRequest> CreateRequests(BelemetryBatch batch)
    {
        var protocol = _options.Protocol;
        var isJson = protocol == BelemetryOtlpProtocol.HttpJson;
        // For Grpc, isJson is false, so the body comes from the protobuf serializer while the
        // content type is "application/grpc".
        var contentType = protocol == BelemetryOtlpProtocol.Grpc ? "application/grpc"
            : isJson ? "application/json"
            : "application/x-protobuf";

        // One request per signal.
        if (batch.Spans.Count > 0 && _options.Signals.HasFlag(BelemetrySignals.Traces))
        {
            yield return Create(
                Resolve(_options.TracesEndpoint, _options.Endpoint, protocol, BelemetrySignals.Traces),
                contentType,
                isJson ? BelemetryOtlpJsonSerializer.SerializeTraces(batch) : BelemetryOtlpProtobufSerializer.SerializeTraces(batch),
                batch.Spans.Count);
        }

        if (batch.Logs.Count > 0 && _options.Signals.HasFlag(BelemetrySignals.Logs))
        {
            yield return Create(
                Resolve(_options.LogsEndpoint, _options.Endpoint, protocol, BelemetrySignals.Logs),
                contentType,
                isJson ? BelemetryOtlpJsonSerializer.SerializeLogs(batch) : BelemetryOtlpProtobufSerializer.SerializeLogs(batch),
                batch.Logs.Count);
        }

        // The count is the total number of points across all metrics, e.g. metrics with 3 and 2
        // points give 5, even if the serializer leaves idle delta points out.
        if (batch.Metrics.Count > 0 && _options.Signals.HasFlag(BelemetrySignals.Metrics))
        {
            yield return Create(
                Resolve(_options.MetricsEndpoint, _options.Endpoint, protocol, BelemetrySignals.Metrics),
                contentType,
                isJson ? BelemetryOtlpJsonSerializer.SerializeMetrics(batch, _temporality) : BelemetryOtlpProtobufSerializer.SerializeMetrics(batch, _temporality),
                batch.Metrics.Sum(m => m.Points.Count));
        }
    }

    /// <summary>
    /// Sums the same per-signal counts as CreateRequests over the enabled signals; empty lists add
    /// 0, so no emptiness check is needed.
    /// </summary>
    public int CountItems(BelemetryBatch batch)
    {
        var count = 0;

        if (_options.Signals.HasFlag(BelemetrySignals.Traces)) count += batch.Spans.Count;
        if (_options.Signals.HasFlag(BelemetrySignals.Logs)) count += batch.Logs.Count;
        if (_options.Signals.HasFlag(BelemetrySignals.Metrics)) count += batch.Metrics.Sum(m => m.Points.Count);

        return count;
    }

    public bool PostsTo(string url)
    {
        if (_options.Signals.HasFlag(BelemetrySignals.Traces) &&
            url == Resolve(_options.TracesEndpoint, _options.Endpoint, _options.Protocol, BelemetrySignals.Traces))
            return true;
        if (_options.Signals.HasFlag(BelemetrySignals.Logs) &&
            url == Resolve(_options.LogsEndpoint, _options.Endpoint, _options.Protocol, BelemetrySignals.Logs))
            return true;
        if (_options.Signals.HasFlag(BelemetrySignals.Metrics) &&
            url == Resolve(_options.MetricsEndpoint, _options.Endpoint, _options.Protocol, BelemetrySignals.Metrics))
            return true;

        return false;
    }

    public ValueTask PrepareAsync(HttpRequestMessage message, CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public bool IsRetryable(int statusCode) => BelemetryHttpSender.IsOtlpRetryable(statusCode);

    /// <summary>
    /// rejected is set before the empty check so the out value is 0 when there is no body; a null
    /// media type or one without "json" is parsed as protobuf.
    /// </summary>
    public string? DescribePartialSuccess(string? mediaType, ReadOnlySpan<byte> body, out long rejected)
    {
        rejected = 0;

        if (body.IsEmpty)
            return null;

        return BelemetryOtlpPartialSuccess.Describe(body, json: mediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true, out rejected);
    }

    public BelemetryHttpRequest? GetRetryForPartialSuccess(BelemetryHttpRequest request, int statusCode, string? responseBody, out int rejected)
    {
        // Re-POSTing a collector's OTLP partial success is wrong: it accepted the rest deliberately.
        rejected = 0;
        return null;
    }

    /// <summary>
    /// Only sets the "gzip" content-encoding label when Gzip compression is configured; the body is
    /// stored exactly as passed in.
    /// </summary>
    private BelemetryHttpRequest Create(string url, string contentType, byte[] body, int count) => new(
    )
    {
        Exporter = Name,
        Url = url,
        ContentType = contentType,
        ContentEncoding = _options.Compression == BelemetryCompression.Gzip ? "gzip" : null,
        Body = body,
        Count = count,
    };

    /// <summary>
    /// The resolved POST URL for a signal. A signal-specific endpoint is used as-is (when not gRPC). For gRPC
    /// the connecting address is the base (gRPC routes by service, so a per-signal path is invalid)
    /// and the method hangs off it.
    /// </summary>
    internal static string Resolve(Uri? signalEndpoint, Uri? baseEndpoint, BelemetryOtlpProtocol protocol, BelemetrySignals signal)
    {
        var grpc = protocol == BelemetryOtlpProtocol.Grpc;
        // Any signal other than Traces or Logs falls to the metrics arm.
        var method = signal switch
        {
            BelemetrySignals.Traces => grpc ? "opentelemetry.proto.collector.trace.v1.TraceService/Export" : "v1/traces",
            BelemetrySignals.Logs => grpc ? "opentelemetry.proto.collector.logs.v1.LogsService/Export" : "v1/logs",
            _ => grpc ? "opentelemetry.proto.collector.metrics.v1.MetricsService/Export" : "v1/metrics",
        };

        // A non-gRPC signal endpoint is returned verbatim, with no "v1/..." path appended.
        if (signalEndpoint is not null && !grpc)
            return signalEndpoint.ToString();

        // For gRPC, a signal endpoint still wins over the base, but the service method is appended
        // to it.
        var address = (signalEndpoint ?? baseEndpoint ?? DefaultEndpoint(protocol)).ToString();
        return address.EndsWith('/') ? address + method : address + "/" + method;
    }

    /// <summary>
    /// Port 4317 is the usual OTLP gRPC port and 4318 the OTLP/HTTP port.
    /// </summary>
    internal static Uri DefaultEndpoint(BelemetryOtlpProtocol protocol) =>
        new(protocol == BelemetryOtlpProtocol.Grpc ? "http://localhost:4317" : "http://localhost:4318");
}
