using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Bit.Belemetry;

/// <summary>
/// A client-side view of a telemetry item that Azure Monitor live metrics aggregates, which
/// <see cref="BelemetryAzureMonitorEnvelopeSerializer"/> writes as a fine-grained item, extracted
/// once per collected item: the same metric values and properties are computed for the
/// DocumentStreams projections and for the filters. Values that never change are computed at most
/// once and remembered.
/// </summary>
internal sealed class BelemetryAzureMonitorLiveItem
{
    private readonly BelemetrySpan? _span;
    private readonly BelemetryAzureMonitorProperties _properties;

    private string? _name;
    private string? _url;
    private string? _code;
    private string? _target;
    private string? _dependencyType;
    private string? _data;
    private long? _statusCode;
    /// <summary>
    /// These flags let a missing status code or URL, which is null, be cached as well; a
    /// null-coalescing cache would read it again every time.
    /// </summary>
    private bool _statusCodeRead;
    private bool _urlRead;
    private bool? _success;

    /// <summary>
    /// The exception type of an exception item, such as <c>InvalidOperationException</c>, and an
    /// empty string for every other type of item.
    /// </summary>
    public string ExceptionType { get; private init; } = string.Empty;

    /// <summary>
    /// The message of an exception item, and an empty string for every other type of item.
    /// </summary>
    public string ExceptionMessage { get; private init; } = string.Empty;

    /// <summary>
    /// The stack trace of an exception item, and an empty string for every other type of item.
    /// </summary>
    public string StackTrace { get; private init; } = string.Empty;

    /// <summary>
    /// The body of a trace item, and an empty string for every other type of item.
    /// </summary>
    public string Message { get; private init; } = string.Empty;

    private BelemetryAzureMonitorLiveItem(BelemetryAzureMonitorLiveTelemetryType type,
        BelemetryAzureMonitorProperties properties, double samplingRatio, BelemetrySpan? span = null, string? name = null)
    {
        Type = type;
        _properties = properties;
        _span = span;
        _name = name;
        // ItemCount is fixed when the item is built, and the sampling ratio is not kept.
        ItemCount = BelemetryAzureMonitorEnvelopeSerializer.ItemCount(samplingRatio);
    }

    public BelemetryAzureMonitorLiveTelemetryType Type { get; }

    /// <summary>
    /// The name of a request, a dependency or an event item, which is empty for every other type of item.
    /// </summary>
    public string Name => _name ??= Type switch
    {
        BelemetryAzureMonitorLiveTelemetryType.Request => BelemetryAzureMonitorEnvelopeSerializer.GetRequestName(_span!),
        BelemetryAzureMonitorLiveTelemetryType.Dependency => _span!.Name,
        _ => string.Empty,
    };

    /// <summary>
    /// The URL of a request, or an empty string for every other type of item.
    /// </summary>
    public string Url => Type == BelemetryAzureMonitorLiveTelemetryType.Request ? SpanUrl ?? string.Empty : string.Empty;

    /// <summary>
    /// The HTTP status code of a request or a dependency item as a string, which is empty for every
    /// other type of item. A request without a status code has <c>0</c>, a dependency without one an
    /// empty string.
    /// </summary>
    public string Code => _code ??= Type switch
    {
        BelemetryAzureMonitorLiveTelemetryType.Request => StatusCode.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
        BelemetryAzureMonitorLiveTelemetryType.Dependency => StatusCode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// The HTTP status code of a request or a dependency item; a request without one has <c>0</c>.
    /// </summary>
    public long? CodeNumber => Type == BelemetryAzureMonitorLiveTelemetryType.Request ? StatusCode ?? 0 : StatusCode;

    /// <summary>
    /// Items without a span, such as logs and span events, are never successful.
    /// </summary>
    public bool Success => _success ??= _span is not null &&
        BelemetryAzureMonitorEnvelopeSerializer.IsSuccess(_span, Type == BelemetryAzureMonitorLiveTelemetryType.Request, StatusCode);

    /// <summary>
    /// Items without a span have a zero duration. Filters see 0 ms and documents see "PT0S".
    /// </summary>
    public TimeSpan Duration => _span?.Duration ?? TimeSpan.Zero;

    public string Target => _target ??= Type == BelemetryAzureMonitorLiveTelemetryType.Dependency
        ? BelemetryAzureMonitorEnvelopeSerializer.GetTarget(_span!.Attributes, SpanUrl) ?? string.Empty
        : string.Empty;

    public string DependencyType => _dependencyType ??= Type == BelemetryAzureMonitorLiveTelemetryType.Dependency
        ? BelemetryAzureMonitorEnvelopeSerializer.GetDependencyType(_span!, SpanUrl)
        : string.Empty;

    public string Data => _data ??= Type == BelemetryAzureMonitorLiveTelemetryType.Dependency
        ? BelemetryAzureMonitorEnvelopeSerializer.GetDependencyData(_span!.Attributes, SpanUrl) ?? string.Empty
        : string.Empty;

    /// <summary>
    /// The number that the item stands for in aggregated live metrics, derived from the sampling
    /// ratio of the item.
    /// </summary>
    public double ItemCount { get; }

    /// <summary>
    /// The HTTP status code of the span, which is read from the attributes once.
    /// </summary>
    private long? StatusCode
    {
        get
        {
            if (!_statusCodeRead)
            {
                _statusCode = _span?.Attributes.GetInt64("http.response.status_code");
                _statusCodeRead = true;
            }
            return _statusCode;
        }
    }

    /// <summary>
    /// The URL of the span, reconstructed from the attributes once, as it backs the URL, the target,
    /// the type and the data of the item.
    /// </summary>
    private string? SpanUrl
    {
        get
        {
            if (!_urlRead)
            {
                _url = _span is null ? null : BelemetryAzureMonitorEnvelopeSerializer.GetUrl(_span.Attributes);
                _urlRead = true;
            }
            return _url;
        }
    }

    /// <summary>
    /// Every span that is not a request counts as a dependency.
    /// </summary>
    public static BelemetryAzureMonitorLiveTelemetryType TypeOf(BelemetrySpan span)
    {
        return BelemetryAzureMonitorEnvelopeSerializer.IsRequest(span)
            ? BelemetryAzureMonitorLiveTelemetryType.Request
            : BelemetryAzureMonitorLiveTelemetryType.Dependency;
    }

    public static BelemetryAzureMonitorLiveTelemetryType? TypeOf(BelemetryLogRecord log)
    {
        // An exception takes precedence over the event name, so a log with both is an exception.
        if (log.HasException)
        {
            return BelemetryAzureMonitorLiveTelemetryType.Exception;
        }

        return log.EventName switch
        {
            "browser.page_view" or "browser.web_vital" => null,
            { Length: > 0 } => BelemetryAzureMonitorLiveTelemetryType.Event,
            _ => BelemetryAzureMonitorLiveTelemetryType.Trace,
        };
    }

    public static BelemetryAzureMonitorLiveItem FromSpan(BelemetrySpan span) => new(
        TypeOf(span), BelemetryAzureMonitorProperties.OfSpan(span), span.SamplingRatio, span: span);

    public static BelemetryAzureMonitorLiveItem FromException(BelemetryAttributes attributes, string? body, double samplingRatio) => new(
        BelemetryAzureMonitorLiveTelemetryType.Exception, BelemetryAzureMonitorProperties.OfException(attributes), samplingRatio)
    {
        ExceptionType = attributes.GetString("exception.type") ?? "Error",
        ExceptionMessage = attributes.GetString("exception.message") ?? body ?? string.Empty,
        StackTrace = attributes.GetString("exception.stacktrace") ?? string.Empty,
    };

    public static BelemetryAzureMonitorLiveItem? FromLog(BelemetryLogRecord log) => TypeOf(log) switch
    {
        BelemetryAzureMonitorLiveTelemetryType.Exception => FromException(log.Attributes, log.Body, log.SamplingRatio),

        BelemetryAzureMonitorLiveTelemetryType.Event => new(
            BelemetryAzureMonitorLiveTelemetryType.Event, BelemetryAzureMonitorProperties.OfLog(log), log.SamplingRatio,
            name: log.EventName == "browser.page_visit_time" ? "PageVisitTime" : log.EventName),

        BelemetryAzureMonitorLiveTelemetryType.Trace => new(
            BelemetryAzureMonitorLiveTelemetryType.Trace, BelemetryAzureMonitorProperties.OfLog(log), log.SamplingRatio)
        {
            Message = log.Body ?? string.Empty,
        },

        _ => null,
    };

    /// <summary>
    /// A span event is sent as a fine-grained trace of the span whose message is its name.
    /// </summary>
    public static BelemetryAzureMonitorLiveItem FromSpanEvent(BelemetrySpanEvent spanEvent, double samplingRatio) => new(
        BelemetryAzureMonitorLiveTelemetryType.Trace, BelemetryAzureMonitorProperties.Of(spanEvent.Attributes), samplingRatio)
    {
        Message = spanEvent.Name,
    };

    /// <summary>
    /// Returns the value of a custom dimension, when the item has it.
    /// </summary>
    public bool TryGetDimension(string key, [NotNullWhen(true)] out string? value) => _properties.TryGetValue(key, out value);

    /// <summary>
    /// Returns whether some field of the item contains a piece of text, ignoring case, which is the
    /// meaning of the <c>*</c> field of the Live Events filter grammar.
    /// </summary>
    public bool AnyFieldContains(string text)
    {
        bool Has(string value) => value.Contains(text, StringComparison.OrdinalIgnoreCase);

        bool HasField() => Type switch
        {
            BelemetryAzureMonitorLiveTelemetryType.Request => Has(Name) || Has(Url) || Has(Code),
            BelemetryAzureMonitorLiveTelemetryType.Dependency => Has(Name) || Has(Target) || Has(DependencyType) || Has(Data) || Has(Code),
            BelemetryAzureMonitorLiveTelemetryType.Exception => Has(ExceptionType) || Has(ExceptionMessage) || Has(StackTrace),
            BelemetryAzureMonitorLiveTelemetryType.Event => Has(Name),
            _ => Has(Message),
        };

        // The named fields are checked before the property values, so the properties are only
        // scanned when no field matches.
        if (HasField())
        {
            return true;
        }

        foreach (var (_, value) in _properties)
        {
            if (Has(value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Serializes the item as a Live Events document, which names the streams that the document is
    /// sent to. The properties are the same as those of the envelope of the item.
    /// </summary>
    public byte[] ToDocument(IReadOnlyList<BelemetryAzureMonitorLiveConfiguration.DocumentStream> streams)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>(512);
        using var writer = new Utf8JsonWriter(buffer);

        writer.WriteStartObject();

        switch (Type)
        {
            case BelemetryAzureMonitorLiveTelemetryType.Request:
                writer.WriteString("DocumentType", "Request");
                writer.WriteString("Name", Truncate(Name, 1024));
                // The Url key is left out when the URL is empty, unlike the other keys, which are
                // always written.
                if (Url.Length > 0) writer.WriteString("Url", Truncate(Url, 2048));
                writer.WriteString("ResponseCode", Truncate(Code, 1024));
                writer.WriteString("Duration", FormatDuration(Duration));
                break;

            case BelemetryAzureMonitorLiveTelemetryType.Dependency:
                writer.WriteString("DocumentType", "RemoteDependency");
                writer.WriteString("Name", Truncate(Name, 1024));
                // The dependency data is written under the document key "CommandName".
                writer.WriteString("CommandName", Truncate(Data, 2048));
                writer.WriteString("ResultCode", Truncate(Code, 1024));
                writer.WriteString("Duration", FormatDuration(Duration));
                break;

            case BelemetryAzureMonitorLiveTelemetryType.Exception:
                writer.WriteString("DocumentType", "Exception");
                writer.WriteString("ExceptionType", Truncate(ExceptionType, 1024));
                writer.WriteString("ExceptionMessage", Truncate(ExceptionMessage, 32 * 1024));
                break;

            case BelemetryAzureMonitorLiveTelemetryType.Event:
                writer.WriteString("DocumentType", "Event");
                writer.WriteString("Name", Truncate(Name, 512));
                break;

            default:
                writer.WriteString("DocumentType", "Trace");
                writer.WriteString("Message", Truncate(Message, 32 * 1024));
                break;
        }

        // An empty stream list still writes an empty array.
        writer.WriteStartArray("DocumentStreamIds");
        foreach (var stream in streams) writer.WriteStringValue(stream.Id);
        writer.WriteEndArray();

        writer.WriteStartArray("Properties");
        foreach (var (key, value) in _properties)
        {
            writer.WriteStartObject();
            // Keys are limited to 150 characters and values to 8192. Two long keys that share a
            // prefix can therefore collide after truncation.
            writer.WriteString("key", Truncate(key, 150));
            writer.WriteString("value", Truncate(value, 8192));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        // Flush has to run before the buffer is read; otherwise bytes still held by the writer
        // would be missing.
        writer.Flush();

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Formats a duration as the <c>xsd:duration</c> that documents use, in seconds only and never
    /// negative.
    /// </summary>
    internal static string FormatDuration(TimeSpan duration) =>
        "PT" + Math.Max(0, duration.TotalSeconds).ToString("0.#######", CultureInfo.InvariantCulture) + "S";

    private static string Truncate(string value, int max) => BelemetryValueLimit.Truncate(value, max);
}
