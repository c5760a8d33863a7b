/*
 * Turns one flushed telemetry batch into a single UTF-8 JSON array of Application Insights
 * envelopes, or only counts how many envelopes that batch would yield. Serialize walks spans, then
 * logs, then metrics; each Write method appends complete envelopes to one shared Utf8JsonWriter
 * and returns how many it wrote. Count repeats the same filtering through the two IsItem overloads
 * without writing anything, so its result and Serialize's count must stay in step. Every envelope
 * is written in the same order: BeginEnvelope opens it, WriteTags adds iKey and tags, a
 * data/baseData pair is filled, and the caller closes three objects. ResourceTags is resolved once
 * per batch and shared by every envelope.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Serializes a flushed batch as the Application Insights <c>POST /v2/track</c> body:
/// a JSON array of telemetry envelopes, written straight to the wire. Attribute
/// payloads and exception details live in the item's <c>properties</c> map.
/// </summary>
internal static class BelemetryAzureMonitorEnvelopeSerializer
{
    public static byte[] Serialize(BelemetryBatch batch, Context context, out int count)
    {
        // Starts at 4 KiB and grows as the writer needs more room, so a batch of any size fits.
        var buffer = new ArrayBufferWriter<byte>(initialCapacity: 4 * 1024);

        count = 0;

        // The writer keeps bytes in its own buffer until flushed; the using declaration disposes
        // it only after the return expression has run.
        using var writer = new Utf8JsonWriter(buffer);

        // Built once here so the resource attributes are read once per batch, not once per
        // envelope.
        var resource = new ResourceTags(batch.Resource, context);

        writer.WriteStartArray();

        foreach (var span in batch.Spans)
        {
            // A span can add more than one envelope, because each of its named events and
            // exception events becomes its own item.
            count += WriteSpan(writer, span, resource, context);
        }

        foreach (var log in batch.Logs)
        {
            // WriteLog always writes exactly one envelope, whatever kind of log it is, so the
            // count goes up by one.
            WriteLog(writer, log, resource);

            count++;
        }

        foreach (var metric in batch.Metrics)
        {
            count += WriteMetric(writer, metric, resource);
        }

        writer.WriteEndArray();
        // Without this flush the last bytes could still sit inside the writer, and WrittenSpan
        // would hold a cut-off array.
        writer.Flush();
        // Copies the written bytes into an array sized exactly to the output, apart from the
        // writer's larger backing buffer.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// The number of envelopes a batch produces after filtering: unnamed span
    /// events, exception events already sent as logs, and metric points that
    /// changed nothing in their interval are left out. No bytes are allocated.
    /// </summary>
    public static int Count(BelemetryBatch batch, Context context)
    {
        // Each log becomes exactly one envelope in WriteLog, so logs can be counted without
        // looking at them.
        var count = batch.Logs.Count;

        foreach (var span in batch.Spans)
        {
            count++; // the request or dependency envelope itself

            foreach (var spanEvent in span.Events)
            {
                // Uses the same test as WriteSpan, so this count matches the events that are
                // actually written.
                if (IsItem(spanEvent, context))
                {
                    count++;
                }
            }
        }

        foreach (var metric in batch.Metrics)
        {
            foreach (var point in metric.Points)
            {
                // Uses the same test as WriteMetric, so points that would be skipped are not
                // counted.
                if (IsItem(metric.Type, point))
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Decides whether a span event becomes its own envelope; WriteSpan and Count both rely on it.
    /// </summary>
    internal static bool IsItem(BelemetrySpanEvent spanEvent, Context context)
    {
        // An event named exception counts only if it carries exception attributes and is not
        // Limited. It also needs no logged copy, or a logged copy that the context would not send.
        // An exception event without exception attributes is dropped even though it has a name.
        if (spanEvent.Name == "exception")
        {
            return spanEvent.Attributes.HasException
                && !spanEvent.Limited
                && (spanEvent.LoggedAs is not { } logged || !context.Sends(logged));
        }

        // Any other event needs a non-empty name, because that name becomes the message text.
        return !string.IsNullOrEmpty(spanEvent.Name);
    }

    /// <remarks>
    /// A delta sum whose window raised nothing is a steady state, and forwarding
    /// it would fabricate a zero data point on dashboards that otherwise measure
    /// "no data". A gauge is the last reading, so it is never suppressed.
    /// </remarks>
    private static bool IsItem(BelemetryMetricType type, BelemetryMetricPoint point)
        => type switch
        {
            BelemetryMetricType.Gauge => true,

            BelemetryMetricType.Sum => point.HasDeltaUpdate || point.DeltaValue != 0 || point.DeltaLongValue != 0,

            _ => point.DeltaCount != 0,
        };

    /// <returns>The number of telemetry items the envelope stands for.</returns>
    private static int WriteSpan(Utf8JsonWriter writer, BelemetrySpan span, ResourceTags resource, Context context)
    {
        // Server and consumer spans become Request envelopes; every other kind becomes
        // RemoteDependency.
        var isRequest = IsRequest(span);

        var attributes = span.Attributes;

        var statusCode = attributes.GetInt64("http.response.status_code");

        // The URL is the reported url.full or one rebuilt from its parts; it may be null. It feeds
        // the request url, the dependency type, data and target.
        var url = GetUrl(attributes);

        var isSuccess = IsSuccess(span, isRequest, statusCode);

        // A request is named after its method and route when both exist, for example "GET
        // /orders/{id}". Otherwise, and for dependencies, the span name is used.
        var operationName = isRequest ? GetRequestName(span) : span.Name;

        // The same rate is stamped on the span envelope and on every event envelope it produces.
        var sampleRate = SampleRate(span.SamplingRatio);

        BeginEnvelope(writer, isRequest ? "Request" : "RemoteDependency", span.StartTimeUnixNano, sampleRate);

        // The span envelope's parent is the span's parent. Only requests set ai.operation.name, so
        // dependencies carry no operation name tag.
        WriteTags(writer, resource, span.TraceId, span.ParentSpanId, isRequest ? operationName : null, attributes);

        writer.WriteStartObject("data");
        writer.WriteString("baseType", isRequest ? "RequestData" : "RemoteDependencyData");
        writer.WriteStartObject("baseData");
        writer.WriteNumber("ver", 2);
        writer.WriteString("id", span.SpanId);
        writer.WriteString("name", Truncate(operationName, 1024));
        writer.WriteString("duration", FormatDuration(span.Duration));
        writer.WriteBoolean("success", isSuccess);

        if (isRequest)
        {
            // A request always carries a responseCode; without a status code it is written as "0".
            writer.WriteString("responseCode", (statusCode ?? 0).ToString(CultureInfo.InvariantCulture));

            if (url is not null)
            {
                writer.WriteString("url", Truncate(url, 2048));
            }
        }
        else
        {
            // The dependency type is chosen from the URL, the HTTP method, the database system or
            // the span kind, as worked out in GetDependencyType.
            writer.WriteString("type", GetDependencyType(span, url));

            if (statusCode is not null)
            {
                writer.WriteString("resultCode", statusCode.Value.ToString(CultureInfo.InvariantCulture));
            }

            var data = GetDependencyData(attributes, url);

            if (data is not null)
            {
                writer.WriteString("data", Truncate(data, 8192));
            }

            var target = GetTarget(attributes, url);

            if (target is not null)
            {
                writer.WriteString("target", Truncate(target, 1024));
            }
        }

        // The properties map is written inside baseData, before the three objects are closed.
        WriteProperties(writer, BelemetryAzureMonitorProperties.OfSpan(span));

        writer.WriteEndObject(); // baseData
        writer.WriteEndObject(); // data
        writer.WriteEndObject(); // envelope

        // Starts at one for the request or dependency envelope just written.
        var items = 1;

        foreach (var spanEvent in span.Events)
        {
            // Only named events become items, and an exception event already sent
            // as a log is skipped so the exception is not reported twice.
            if (!IsItem(spanEvent, context)) continue;

            if (spanEvent.Name == "exception")
            {
                // The event's parent id is this span's id, not the span's parent, so the exception
                // nests under the span in the trace.
                WriteException(writer, resource, spanEvent.TimeUnixNano, sampleRate, span.TraceId, span.SpanId, isRequest ? operationName : null, attributes, spanEvent.Attributes);
            }
            else
            {
                // A named, non-exception event becomes a trace message whose text is the event
                // name.
                BeginEnvelope(writer, "Message", spanEvent.TimeUnixNano, sampleRate);

                WriteTags(writer, resource, span.TraceId, span.SpanId, isRequest ? operationName : null, attributes);

                writer.WriteStartObject("data");
                writer.WriteString("baseType", "MessageData");
                writer.WriteStartObject("baseData");
                writer.WriteNumber("ver", 2);
                writer.WriteString("message", Truncate(spanEvent.Name, 32768));
                WriteProperties(writer, BelemetryAzureMonitorProperties.Of(spanEvent.Attributes));
                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();
            }

            items++;
        }

        return items;
    }

    /// <summary>
    /// Writes one complete Exception envelope holding a single exception entry, with id 1 and
    /// outerId 0. Spans and exception logs share it; only logs pass a body and a severity.
    /// </summary>
    private static void WriteException(
        Utf8JsonWriter writer,
        ResourceTags resource,
        long timeUnixNano,
        double sampleRate,
        string? traceId,
        string? parentId,
        string? operationName,
        BelemetryAttributes idAttributes,
        BelemetryAttributes attributes,
        string? body = null,
        BelemetrySeverity severity = BelemetrySeverity.Error)
    {
        BeginEnvelope(writer, "Exception", timeUnixNano, sampleRate);

        WriteTags(writer, resource, traceId, parentId, operationName, idAttributes);

        writer.WriteStartObject("data");
        writer.WriteString("baseType", "ExceptionData");
        writer.WriteStartObject("baseData");
        writer.WriteNumber("ver", 2);
        writer.WriteStartArray("exceptions");
        writer.WriteStartObject();
        writer.WriteNumber("id", 1);
        writer.WriteNumber("outerId", 0);
        // When exception.type is missing, the type falls back to "Error".
        writer.WriteString("typeName", Truncate(attributes.GetString("exception.type") ?? "Error", 1024));
        // The message falls back from exception.message to the log body, then to an empty string.
        writer.WriteString("message", Truncate(attributes.GetString("exception.message") ?? body ?? string.Empty, 32768));

        var stack = attributes.GetString("exception.stacktrace");

        // hasFullStack is true exactly when a stack trace string is present; the stack may still
        // be truncated to 32768 characters.
        writer.WriteBoolean("hasFullStack", stack is not null);

        if (stack is not null)
        {
            writer.WriteString("stack", Truncate(stack, 32768));
        }

        writer.WriteEndObject();
        writer.WriteEndArray();
        // An unset severity, the enum's zero value, is reported as Error, so an exception is never
        // written below error level by default.
        writer.WriteNumber("severityLevel", ToSeverityLevel(severity == default ? BelemetrySeverity.Error : severity));

        WriteProperties(writer, BelemetryAzureMonitorProperties.OfException(attributes));

        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes exactly one envelope per log. The envelope type depends on the log: exception logs
    /// become Exception, known browser event names get their own types, other named events become
    /// Event, and the rest become Message.
    /// </summary>
    private static void WriteLog(Utf8JsonWriter writer, BelemetryLogRecord log, ResourceTags resource)
    {
        var attributes = log.Attributes;

        var sampleRate = SampleRate(log.SamplingRatio);

        if (log.HasException)
        {
            // An exception log has no operation name, and its own attributes serve both for the
            // tags and for the exception fields.
            WriteException(writer, resource, log.TimeUnixNano, sampleRate, log.TraceId, log.SpanId, null, attributes, attributes, log.Body, log.Severity);

            return;
        }

        // The switch checks the cases in order. A null or empty event name matches none of them
        // and falls through to the Message envelope below.
        switch (log.EventName)
        {
            case "browser.page_view":
            {
                var url = attributes.GetString("url.full");

                // The page name is the first non-empty value among the body, page.title and
                // url.template. After that come url.path, then url.full, then "page". For example,
                // an empty body with page.title "Home" yields "Home".
                var name = log.Body is { Length: > 0 } body ? body
                    : attributes.GetString("page.title") is { Length: > 0 } title ? title
                    : attributes.GetString("url.template") is { Length: > 0 } template ? template
                    : attributes.GetString("url.path") ?? url ?? "page";

                BeginEnvelope(writer, "PageView", log.TimeUnixNano, sampleRate);

                WriteTags(writer, resource, log.TraceId, log.SpanId, name, attributes);

                writer.WriteStartObject("data");
                writer.WriteString("baseType", "PageViewData");
                writer.WriteStartObject("baseData");
                writer.WriteNumber("ver", 2);
                // When the log has no span id, a new random span id is generated, so the page view
                // id is never missing.
                writer.WriteString("id", log.SpanId ?? BelemetryHex.NewSpanId());
                writer.WriteString("name", Truncate(name, 1024));

                if (url is not null)
                {
                    writer.WriteString("url", Truncate(url, 2048));
                }

                // A page view is written with zero duration.
                writer.WriteString("duration", FormatDuration(TimeSpan.Zero));

                WriteProperties(writer, BelemetryAzureMonitorProperties.OfLog(log));

                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();

                return;
            }

            case "browser.web_vital":
            {
                var name = attributes.GetString("web_vital.name") ?? "web_vital";

                // A missing value becomes 0, and a NaN or infinite value is also written as 0
                // below.
                var value = attributes.GetDouble("web_vital.value") ?? 0;

                BeginEnvelope(writer, "Metric", log.TimeUnixNano, sampleRate);

                WriteTags(writer, resource, log.TraceId, log.SpanId, null, attributes);

                writer.WriteStartObject("data");
                writer.WriteString("baseType", "MetricData");
                writer.WriteStartObject("baseData");
                writer.WriteNumber("ver", 2);
                writer.WriteStartArray("metrics");
                writer.WriteStartObject();
                writer.WriteString("name", name);
                writer.WriteNumber("kind", 0); // Measurement
                writer.WriteNumber("value", double.IsFinite(value) ? value : 0);
                writer.WriteNumber("count", 1);
                writer.WriteEndObject();
                writer.WriteEndArray();

                WriteProperties(writer, BelemetryAzureMonitorProperties.OfLog(log));

                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();

                return;
            }

            case "browser.page_visit_time":
            {
                BeginEnvelope(writer, "Event", log.TimeUnixNano, sampleRate);

                WriteTags(writer, resource, log.TraceId, log.SpanId, null, attributes);

                writer.WriteStartObject("data");
                writer.WriteString("baseType", "EventData");
                writer.WriteStartObject("baseData");
                writer.WriteNumber("ver", 2);
                writer.WriteString("name", "PageVisitTime");

                WriteProperties(writer, BelemetryAzureMonitorProperties.OfLog(log));

                writer.WriteStartObject("measurements");
                // WriteDouble writes 0 in place of a non-finite duration, just as it does for a
                // missing one.
                WriteDouble(writer, "PageVisitTime", attributes.GetDouble("page.visit.duration") ?? 0);
                writer.WriteEndObject();

                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();

                return;
            }

            // Any other non-empty event name becomes a custom Event with that name, truncated to
            // 512 characters.
            case { Length: > 0 } eventName:
            {
                BeginEnvelope(writer, "Event", log.TimeUnixNano, sampleRate);

                WriteTags(writer, resource, log.TraceId, log.SpanId, null, attributes);

                writer.WriteStartObject("data");
                writer.WriteString("baseType", "EventData");
                writer.WriteStartObject("baseData");
                writer.WriteNumber("ver", 2);
                writer.WriteString("name", Truncate(eventName, 512));

                WriteProperties(writer, BelemetryAzureMonitorProperties.OfLog(log));

                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();

                return;
            }
        }

        // Reached only when the log has no exception and no usable event name.
        BeginEnvelope(writer, "Message", log.TimeUnixNano, sampleRate);

        WriteTags(writer, resource, log.TraceId, log.SpanId, null, attributes);

        writer.WriteStartObject("data");
        writer.WriteString("baseType", "MessageData");
        writer.WriteStartObject("baseData");
        writer.WriteNumber("ver", 2);
        writer.WriteString("message", Truncate(log.Body ?? string.Empty, 32768));
        writer.WriteNumber("severityLevel", ToSeverityLevel(log.Severity));

        WriteProperties(writer, BelemetryAzureMonitorProperties.OfLog(log));

        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes one Metric envelope per point that passes IsItem and returns how many it wrote,
    /// matching what Count adds.
    /// </summary>
    private static int WriteMetric(Utf8JsonWriter writer, BelemetryMetric metric, ResourceTags resource)
    {
        var count = 0;

        foreach (var point in metric.Points)
        {
            if (!IsItem(metric.Type, point)) continue;

            double value;

            // Gauges and sums each report one reading per point; only the default branch replaces
            // this with the interval's count.
            long cumulativeCount = 1;

            double? min = null;

            double? max = null;

            switch (metric.Type)
            {
                case BelemetryMetricType.Gauge:
                    // A gauge sends its current value, while a sum sends only the change in the
                    // interval.
                    value = point.IsInteger ? point.LongValue : point.Value;
                    break;

                case BelemetryMetricType.Sum:
                    value = point.IsInteger ? point.DeltaLongValue : point.DeltaValue;
                    break;

                default:
                    // Any type other than gauge or sum is treated as a distribution: it sends the
                    // delta sum, count, min and max.
                    value = point.DeltaSum;
                    cumulativeCount = point.DeltaCount;
                    min = point.DeltaMin;
                    max = point.DeltaMax;
                    break;
            }

            // Metric points are never sampled, so the rate is fixed at 100.
            BeginEnvelope(writer, "Metric", point.TimeUnixNano, sampleRate: 100);

            // Metrics carry no trace or operation tags; session and user tags can still come from
            // the point's attributes.
            WriteTags(writer, resource, traceId: null, parentId: null, operationName: null, point.Attributes);

            writer.WriteStartObject("data");
            writer.WriteString("baseType", "MetricData");
            writer.WriteStartObject("baseData");
            writer.WriteNumber("ver", 2);
            writer.WriteStartArray("metrics");
            writer.WriteStartObject();
            writer.WriteString("name", Truncate(metric.Name, 1024));

            if (!string.IsNullOrEmpty(metric.Scope.Name))
            {
                writer.WriteString("ns", Truncate(metric.Scope.Name, 256));
            }

            // A histogram is distribution data; its value is the interval's sum.
            writer.WriteNumber("kind", metric.Type == BelemetryMetricType.Histogram ? 1 : 0);

            // WriteDouble turns a NaN or infinite value into 0, which keeps the JSON writer from
            // rejecting it.
            WriteDouble(writer, "value", value);

            writer.WriteNumber("count", cumulativeCount);

            if (min is not null)
            {
                WriteDouble(writer, "min", min.Value);
            }

            if (max is not null)
            {
                WriteDouble(writer, "max", max.Value);
            }

            writer.WriteEndObject();
            writer.WriteEndArray();

            WriteProperties(writer, BelemetryAzureMonitorProperties.Of(point.Attributes));

            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            count++;
        }

        return count;
    }

    /// <summary>
    /// Opens the envelope object and leaves it open. The caller must next call WriteTags, then
    /// write data and baseData, and finally close all three objects.
    /// </summary>
    private static void BeginEnvelope(Utf8JsonWriter writer, string type, long timeUnixNano, double sampleRate)
    {
        writer.WriteStartObject();
        writer.WriteNumber("ver", 1);
        writer.WriteString("name", "Microsoft.ApplicationInsights." + type);

        // A zero or negative timestamp counts as unset and is replaced by the current UTC time.
        var time = timeUnixNano > 0 ? BelemetryTime.ToDateTime(timeUnixNano) : DateTime.UtcNow;

        // Formats the time in UTC with seven fractional digits and a literal Z.
        writer.WriteString("time", time.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));
        writer.WriteNumber("sampleRate", sampleRate);
    }

    /// <summary>
    /// The percentage of the represented dataset the telemetry item stands for.
    /// A ratio outside the open interval (0, 1) maps to 100: the item is fully
    /// represented.
    /// </summary>
    internal static double SampleRate(double ratio) => 100d / ItemCount(ratio);

    /// <summary>
    /// How many telemetry items the ingestion service counts a sampled record as.
    /// A ratio of zero (the exporter is the only sampler) or one maps to one: the
    /// item is fully represented.
    /// </summary>
    internal static double ItemCount(double ratio) =>
        ratio is > 0 and < 1 ? Math.Min(Math.Round(1d / ratio, MidpointRounding.AwayFromZero), int.MaxValue) : 1;

    /// <summary>
    /// Writes iKey into the open envelope, then the whole tags object, so it must run right after
    /// BeginEnvelope and before data.
    /// </summary>
    private static void WriteTags(
        Utf8JsonWriter writer,
        ResourceTags resource,
        string? traceId,
        string? parentId,
        string? operationName,
        BelemetryAttributes attributes)
    {
        writer.WriteString("iKey", resource.InstrumentationKey);

        writer.WriteStartObject("tags");

        writer.WriteString("ai.cloud.role", resource.Role);
        writer.WriteString("ai.cloud.roleInstance", resource.RoleInstance);
        writer.WriteString("ai.device.type", resource.DeviceType);
        writer.WriteString("ai.internal.sdkVersion", resource.SdkVersion);

        if (resource.ApplicationVersion is not null)
        {
            writer.WriteString("ai.application.ver", resource.ApplicationVersion);
        }

        if (resource.MaskIp)
        {
            // When masking is on, the IP tag is always set to all zeros, whatever the item holds.
            writer.WriteString("ai.location.ip", "0.0.0.0");
        }

        if (resource.UserAgent is not null)
        {
            writer.WriteString("ai.user.agent", Truncate(resource.UserAgent, 1024));
        }

        if (resource.Locale is not null)
        {
            writer.WriteString("ai.device.locale", Truncate(resource.Locale, 64));
        }

        if (traceId is not null)
        {
            writer.WriteString("ai.operation.id", traceId);
        }

        if (parentId is not null)
        {
            writer.WriteString("ai.operation.parentId", parentId);
        }

        if (operationName is not null)
        {
            writer.WriteString("ai.operation.name", Truncate(operationName, 1024));
        }

        // These three attribute keys are the ones listed in _contextAttributes; they become tags
        // here instead of properties.
        if (attributes.GetString("session.id") is { } sessionId)
        {
            writer.WriteString("ai.session.id", sessionId);
        }

        if (attributes.GetString("enduser.pseudo.id") is { } pseudoId)
        {
            writer.WriteString("ai.user.id", pseudoId);
        }

        if (attributes.GetString("user.id") is { } userId)
        {
            writer.WriteString("ai.user.authUserId", userId);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Must be called while baseData is open. Each key is cut to 150 characters and each value to
    /// 8192.
    /// </summary>
    private static void WriteProperties(Utf8JsonWriter writer, BelemetryAzureMonitorProperties properties)
    {
        writer.WriteStartObject("properties");

        foreach (var (key, value) in properties)
        {
            writer.WriteString(Truncate(key, 150), Truncate(value, 8192));
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// The duration in the constant ("c") <see cref="TimeSpan"/> format under the
    /// invariant culture; a negative duration is written as zero.
    /// </summary>
    internal static string FormatDuration(TimeSpan duration)
        => (duration < TimeSpan.Zero ? TimeSpan.Zero : duration).ToString("c", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps severities onto levels 0 to 4 by range, using the enum's ordering. Anything above Error
    /// becomes 4, and anything at or below Debug becomes 0.
    /// </summary>
    internal static int ToSeverityLevel(BelemetrySeverity severity) => severity switch
    {
        <= BelemetrySeverity.Debug => 0,

        <= BelemetrySeverity.Info => 1,

        <= BelemetrySeverity.Warn => 2,

        <= BelemetrySeverity.Error => 3,

        _ => 4,
    };

    /// <summary>
    /// Server and consumer spans are requests; all other kinds, internal included, become
    /// dependencies.
    /// </summary>
    internal static bool IsRequest(BelemetrySpan span)
        => span.Kind is BelemetrySpanKind.Server or BelemetrySpanKind.Consumer;

    /// <summary>
    /// The request URL: the span's <c>url.full</c> when it reported one, otherwise
    /// the URL rebuilt from <c>url.scheme</c>, <c>server.address</c>,
    /// <c>server.port</c>, <c>url.path</c> and <c>url.query</c>.
    /// </summary>
    internal static string? GetUrl(BelemetryAttributes attributes)
        => attributes.GetString("url.full") ?? BuildServerUrl(attributes);

    /// <summary>
    /// A span with Error status always fails. Otherwise a missing or zero status code counts as
    /// success. A request fails from 500 upward and a dependency from 400 upward, so a 404 fails a
    /// dependency but not a request.
    /// </summary>
    internal static bool IsSuccess(BelemetrySpan span, bool isRequest, long? statusCode)
        => span.Status != BelemetryStatusCode.Error
            && (statusCode is null or 0 || statusCode < (isRequest ? 500 : 400));

    /// <summary>
    /// Both the method and the route must be non-empty; if either is missing, the span name is
    /// used.
    /// </summary>
    internal static string GetRequestName(BelemetrySpan span)
    {
        var attributes = span.Attributes;

        return attributes.GetString("http.request.method") is
            { Length: > 0 } method &&
            attributes.GetString("http.route") is { Length: > 0 } route
                ? method + " " + route
                : span.Name;
    }

    /// <summary>
    /// Any span with a URL or an HTTP method is HTTP, or Ajax when its scope name starts with
    /// "bit.belemetry". Other spans use db.system.name, then db.system. After that an internal span
    /// is InProc, and any other kind uses its enum name.
    /// </summary>
    internal static string GetDependencyType(BelemetrySpan span, string? url)
    {
        if (url is not null || span.Attributes.GetString("http.request.method") is not null)
        {
            return span.Scope.Name.StartsWith("bit.belemetry", StringComparison.Ordinal) ? "Ajax" : "HTTP";
        }

        return span.Attributes.GetString("db.system.name")
            ?? span.Attributes.GetString("db.system")
            ?? (span.Kind == BelemetrySpanKind.Internal ? "InProc" : span.Kind.ToString());
    }

    /// <summary>
    /// The data field holds the URL when there is one; otherwise it holds the database query text,
    /// which may be null.
    /// </summary>
    internal static string? GetDependencyData(BelemetryAttributes attributes, string? url)
        => url ?? attributes.GetString("db.query.text");

    /// <summary>
    /// Rebuilds a URL from its convention parts. Scheme and host are both
    /// required; the port appears only when one was reported and it is not the
    /// scheme's default; the query is appended when present.
    /// </summary>
    private static string? BuildServerUrl(BelemetryAttributes attributes)
    {
        // The path is optional: when it is null, the interpolation leaves it out and the URL ends
        // after the host or port.
        var scheme = attributes.GetString("url.scheme");

        var host = attributes.GetString("server.address");

        var path = attributes.GetString("url.path");

        if (scheme is null || host is null)
        {
            return null;
        }

        var port = attributes.GetInt64("server.port");

        // Only 443 for https and 80 for http are left out. For example, http on port 443 keeps
        // ":443".
        var defaultPort = scheme == "https" && port == 443 || scheme == "http" && port == 80;

        var query = attributes.GetString("url.query");

        return $"{scheme}://{host}{(port is null || defaultPort ? string.Empty : ":" + port)}{path}{(string.IsNullOrEmpty(query) ? string.Empty : "?" + query.TrimStart('?'))}";
    }

    /// <summary>
    /// server.address is preferred over the URL. Ports 80 and 443 are left out whatever the scheme,
    /// so host "h" with port 8080 gives "h:8080", and with port 443 gives "h".
    /// </summary>
    internal static string? GetTarget(BelemetryAttributes attributes, string? url)
    {
        if (attributes.GetString("server.address") is { } host)
        {
            return attributes.GetInt64("server.port") is { } port and not (80 or 443) ? $"{host}:{port}" : host;
        }

        // Without a server address, the target is the authority of an absolute URL, or null when
        // the URL is missing or not absolute.
        return url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : null;
    }

    /// <summary>
    /// The attribute keys written as envelope tags rather than as properties.
    /// </summary>
    internal static bool IsContextAttribute(string key) => _contextAttributes.Contains(key);

    /// <summary>
    /// These must match the attribute keys WriteTags reads, or a value would be sent both as a tag
    /// and as a property, or not at all.
    /// </summary>
    private static readonly HashSet<string> _contextAttributes =
    [
        "session.id",

        "user.id",

        "enduser.pseudo.id",
    ];

    private static void WriteDouble(Utf8JsonWriter writer, string name, double value)
        => writer.WriteNumber(name, double.IsFinite(value) ? value : 0);

    /// <summary>
    /// Every string limit in this serializer goes through this one helper.
    /// </summary>
    private static string Truncate(string value, int max)
        => BelemetryValueLimit.Truncate(value, max);

    /// <summary>
    /// Flush-scoped settings <see cref="Serialize"/> passes through envelope
    /// serialization.
    /// </summary>
    /// <param name="Logs">Whether exported logs are sent to the same service;
    /// an exception already sent as a log is then not repeated as a span
    /// event.</param>
    /// <param name="MinimumSeverity">The severity floor logs are exported at,
    /// used to decide whether a logged exception is actually sent.</param>
    public sealed record Context(string InstrumentationKey, bool MaskIp, bool Logs = true, BelemetrySeverity? MinimumSeverity = null)
    {
        /// <summary>
        /// A logged exception counts as sent only if logs are exported, it was not dropped, and it
        /// passes the severity floor. Only then does IsItem skip the matching span event.
        /// </summary>
        public bool Sends(BelemetryLoggedException logged)
            => Logs && !logged.IsDropped && logged.Passes(MinimumSeverity);
    }

    /// <summary>
    /// The <c>tags</c> of every envelope built from a resource, resolved once
    /// per resource instead of once per envelope.
    /// </summary>
    private sealed class ResourceTags
    {
        /// <summary>
        /// Reads the resource attributes and copies the context values once, so every envelope in
        /// the batch shares the same tag values.
        /// </summary>
        public ResourceTags(BelemetryResource resource, Context context)
        {
            var attributes = resource.Attributes;

            // A service with no name is reported under the role "unknown_service".
            var serviceName = attributes.GetString("service.name") ?? "unknown_service";

            var serviceNamespace = attributes.GetString("service.namespace");

            var sdkLanguage = attributes.GetString("telemetry.sdk.language");

            var operatingSystem = attributes.GetString("os.type");

            InstrumentationKey = context.InstrumentationKey;
            MaskIp = context.MaskIp;

            // "[namespace]/name" when the service has a namespace.
            Role = string.IsNullOrEmpty(serviceNamespace) ? serviceName : $"[{serviceNamespace}]/{serviceName}";

            // The instance falls back from the instance id to the host name, then to an empty
            // string, so the tag is always written.
            RoleInstance = attributes.GetString("service.instance.id")
                ?? attributes.GetString("host.name")
                ?? string.Empty;

            ApplicationVersion = attributes.GetString("service.version");

            // A browser SDK reports the browser device type; otherwise android and
            // ios count as phones and everything else as a PC.
            var browser = sdkLanguage == "webjs";

            DeviceType = browser ? "Browser" : operatingSystem is "android" or "ios" ? "Phone" : "PC";

            // The prefix tells browser and non-browser SDKs apart. The version comes from the
            // resource attribute when present, otherwise from BelemetrySettings.
            SdkVersion = (browser ? "bitblmjs:" : "bitblm:")
                + (attributes.GetString("telemetry.sdk.version") ?? BelemetrySettings.SdkVersion);

            UserAgent = attributes.GetString("user_agent.original");

            Locale = attributes.GetString("browser.language");
        }

        public string InstrumentationKey { get; }

        public bool MaskIp { get; }

        public string Role { get; }

        public string RoleInstance { get; }

        public string? ApplicationVersion { get; }

        public string DeviceType { get; }

        public string SdkVersion { get; }

        public string? UserAgent { get; }

        public string? Locale { get; }
    }
}
