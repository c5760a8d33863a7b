/*
 * Builds an OTLP JSON request body for one signal: a single resource entry whose records are
 * grouped into one entry per scope. Write gives every serializer a Utf8JsonWriter over a growable
 * buffer and returns the finished bytes. The shared helpers emit resource, scope, attribute and
 * AnyValue objects the same way for spans, logs and metrics. 64-bit numbers pass through WriteNano
 * or ToString, and doubles pass through WriteDouble. Metric points are filtered by
 * BelemetryOtlpMetricPoints.Select before anything is written.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Serializes a <see cref="BelemetryBatch"/> to the OTLP/HTTP <b>JSON</b> protocol. OTLP/JSON follows
/// protojson mapping: <b>64-bit integers are JSON strings</b> (nanosecond timestamps, int/long attribute
/// values, counts), enums are numbers, trace/span ids are lowercase hex, and non-finite doubles are the
/// strings "NaN"/"Infinity"/"-Infinity". This is the protojson projection of the same model the protobuf
/// writer emits (the <see cref="BelemetryOtlpProtobufSerializer"/>).
/// </summary>
internal static class BelemetryOtlpJsonSerializer
{
    /// <summary>
    /// The output shape is
    /// {"resourceSpans":[{"resource":{…},"scopeSpans":[{"scope":{…},"spans":[…]}]}]}. GroupBy keeps
    /// scopes in the order they first appear and keeps spans in batch order within each scope.
    /// </summary>
    public static byte[] SerializeTraces(BelemetryBatch batch) => Write(w =>
    {
        w.WriteStartObject();
        w.WriteStartArray("resourceSpans");
        w.WriteStartObject();
        WriteResource(w, batch.Resource);

        w.WriteStartArray("scopeSpans");
        foreach (var group in batch.Spans.GroupBy(s => s.Scope))
        {
            w.WriteStartObject();
            WriteScope(w, group.Key);

            w.WriteStartArray("spans");
            foreach (var span in group)
                WriteSpan(w, span);
            w.WriteEndArray();

            w.WriteEndObject(); // scopeSpans
        }
        w.WriteEndArray();

        w.WriteEndObject(); // resourceSpans
        w.WriteEndArray();
        w.WriteEndObject();
    });

    /// <summary>
    /// Has the same shape as the trace body, using the resourceLogs, scopeLogs and logRecords
    /// names.
    /// </summary>
    public static byte[] SerializeLogs(BelemetryBatch batch) => Write(w =>
    {
        w.WriteStartObject();
        w.WriteStartArray("resourceLogs");
        w.WriteStartObject();
        WriteResource(w, batch.Resource);

        w.WriteStartArray("scopeLogs");
        foreach (var group in batch.Logs.GroupBy(l => l.Scope))
        {
            w.WriteStartObject();
            WriteScope(w, group.Key);

            w.WriteStartArray("logRecords");
            foreach (var log in group)
                WriteLog(w, log);
            w.WriteEndArray();

            w.WriteEndObject(); // scopeLogs
        }
        w.WriteEndArray();

        w.WriteEndObject(); // resourceLogs
        w.WriteEndArray();
        w.WriteEndObject();
    });

    /// <summary>
    /// A scope whose metrics are all idle still gets a scope entry, with an empty "metrics" array,
    /// because WriteMetric writes nothing for such metrics.
    /// </summary>
    public static byte[] SerializeMetrics(BelemetryBatch batch, BelemetryMetricTemporality temporality) => Write(w =>
    {
        w.WriteStartObject();
        w.WriteStartArray("resourceMetrics");
        w.WriteStartObject();
        WriteResource(w, batch.Resource);

        w.WriteStartArray("scopeMetrics");
        foreach (var group in batch.Metrics.GroupBy(m => m.Scope))
        {
            w.WriteStartObject();
            WriteScope(w, group.Key);

            w.WriteStartArray("metrics");
            foreach (var metric in group)
                WriteMetric(w, metric, temporality);
            w.WriteEndArray();

            w.WriteEndObject(); // scopeMetrics
        }
        w.WriteEndArray();

        w.WriteEndObject(); // resourceMetrics
        w.WriteEndArray();
        w.WriteEndObject();
    });

    /// <summary>
    /// The using block disposes the writer, which flushes its pending bytes into the buffer, before
    /// WrittenSpan is read. Reading earlier could return truncated JSON. The buffer starts at 4096
    /// bytes and grows as needed.
    /// </summary>
    private static byte[] Write(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>(4096);
        using (var writer = new Utf8JsonWriter(buffer))
            write(writer);

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// The "attributes" array is always written, even when empty; "droppedAttributesCount" appears
    /// only when something was dropped.
    /// </summary>
    private static void WriteResource(Utf8JsonWriter w, BelemetryResource resource)
    {
        w.WriteStartObject("resource");
        WriteAttributes(w, resource.Attributes);
        if (resource.Attributes.DroppedCount > 0)
            w.WriteNumber("droppedAttributesCount", resource.Attributes.DroppedCount);
        w.WriteEndObject();
    }

    /// <summary>
    /// The name is always written, even when empty, while the version is left out when null or
    /// empty.
    /// </summary>
    private static void WriteScope(Utf8JsonWriter w, BelemetryScope scope)
    {
        w.WriteStartObject("scope");
        w.WriteString("name", scope.Name);
        if (!string.IsNullOrEmpty(scope.Version))
            w.WriteString("version", scope.Version);
        w.WriteEndObject();
    }

    /// <summary>
    /// The ids are written as the span already holds them, with no conversion here.
    /// </summary>
    private static void WriteSpan(Utf8JsonWriter w, BelemetrySpan span)
    {
        w.WriteStartObject();
        w.WriteString("traceId", span.TraceId);
        w.WriteString("spanId", span.SpanId);
        // Omitted when absent.
        if (!string.IsNullOrEmpty(span.TraceState))
            w.WriteString("traceState", span.TraceState);
        // Only a null check guards this field, so an empty ParentSpanId is still written, unlike
        // traceState.
        if (span.ParentSpanId is not null)
            w.WriteString("parentSpanId", span.ParentSpanId);
        // fixed32 masked to its low 8 flag bits.
        w.WriteNumber("flags", span.Flags & 0xFF);
        w.WriteString("name", span.Name);
        // The kind is written as the enum's integer value.
        w.WriteNumber("kind", (int)span.Kind);
        WriteNano(w, "startTimeUnixNano", span.StartTimeUnixNano);
        WriteNano(w, "endTimeUnixNano", span.EndTimeUnixNano);
        WriteAttributes(w, span.Attributes);
        if (span.Attributes.DroppedCount > 0)
            w.WriteNumber("droppedAttributesCount", span.Attributes.DroppedCount);

        // The events and links arrays are left out entirely when empty. Events carry no
        // dropped-attributes count.
        if (span.Events.Count > 0)
        {
            w.WriteStartArray("events");
            foreach (var ev in span.Events)
            {
                w.WriteStartObject();
                WriteNano(w, "timeUnixNano", ev.TimeUnixNano);
                w.WriteString("name", ev.Name);
                WriteAttributes(w, ev.Attributes);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        if (span.Links.Count > 0)
        {
            w.WriteStartArray("links");
            foreach (var link in span.Links)
            {
                w.WriteStartObject();
                w.WriteString("traceId", link.TraceId);
                w.WriteString("spanId", link.SpanId);
                if (!string.IsNullOrEmpty(link.TraceState))
                    w.WriteString("traceState", link.TraceState);
                WriteAttributes(w, link.Attributes);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        // Status is omitted for UNSET (the default).
        if (span.Status != BelemetryStatusCode.Unset)
        {
            w.WriteStartObject("status");
            // A message is written only for Error, so an Ok status with a message produces just
            // {"code":…}.
            if (span.Status == BelemetryStatusCode.Error && !string.IsNullOrEmpty(span.StatusMessage))
                w.WriteString("message", span.StatusMessage);
            w.WriteNumber("code", (int)span.Status);
            w.WriteEndObject();
        }

        w.WriteEndObject();
    }

    private static void WriteLog(Utf8JsonWriter w, BelemetryLogRecord log)
    {
        w.WriteStartObject();
        WriteNano(w, "timeUnixNano", log.TimeUnixNano);
        // timeUnixNano is always written, even when 0, but the observed time is left out when 0.
        if (log.ObservedTimeUnixNano != 0)
            WriteNano(w, "observedTimeUnixNano", log.ObservedTimeUnixNano);
        if (log.Severity != BelemetrySeverity.Unspecified)
            w.WriteNumber("severityNumber", (int)log.Severity);
        if (!string.IsNullOrEmpty(log.SeverityText))
            w.WriteString("severityText", log.SeverityText);
        // The body is always written as a string AnyValue.
        if (log.Body is not null)
        {
            w.WriteStartObject("body");
            w.WriteString("stringValue", log.Body);
            w.WriteEndObject();
        }
        WriteAttributes(w, log.Attributes);
        if (log.Attributes.DroppedCount > 0)
            w.WriteNumber("droppedAttributesCount", log.Attributes.DroppedCount);
        // fixed32 masked to its low 8 flag bits.
        if (log.Flags != 0)
            w.WriteNumber("flags", log.Flags & 0xFF);
        // Correlation ids are omitted when absent (not emitted as empty strings).
        if (log.TraceId is not null)
            w.WriteString("traceId", log.TraceId);
        if (log.SpanId is not null)
            w.WriteString("spanId", log.SpanId);
        if (!string.IsNullOrEmpty(log.EventName))
            w.WriteString("eventName", log.EventName);

        w.WriteEndObject();
    }

    private static void WriteMetric(Utf8JsonWriter w, BelemetryMetric metric, BelemetryMetricTemporality temporality)
    {
        // Selection depends on temporality, so the same metric can be written under a cumulative
        // export and skipped under a delta one.
        var points = BelemetryOtlpMetricPoints.Select(metric, temporality);
        if (points.Count == 0)
            return;   // an idle instrument produces nothing (rather than a dataless gauge/sum/histogram)

        w.WriteStartObject();
        w.WriteString("name", metric.Name);
        if (!string.IsNullOrEmpty(metric.Description))
            w.WriteString("description", metric.Description);
        if (!string.IsNullOrEmpty(metric.Unit))
            w.WriteString("unit", metric.Unit);

        // A type matching none of these cases leaves a metric object holding only name,
        // description and unit.
        switch (metric.Type)
        {
            case BelemetryMetricType.Gauge:
                w.WriteStartObject("gauge");
                w.WriteStartArray("dataPoints");
                foreach (var point in points)
                    WriteNumberPoint(w, point, metric, temporality);
                w.WriteEndArray();
                w.WriteEndObject();
                break;

            case BelemetryMetricType.Sum:
                w.WriteStartObject("sum");
                w.WriteStartArray("dataPoints");
                foreach (var point in points)
                    WriteNumberPoint(w, point, metric, temporality);
                w.WriteEndArray();
                // The temporality is written as the enum's integer value, after the points, and
                // only for sum and histogram.
                w.WriteNumber("aggregationTemporality", (int)temporality);
                w.WriteBoolean("isMonotonic", metric.IsMonotonic);
                w.WriteEndObject();
                break;

            case BelemetryMetricType.Histogram:
                w.WriteStartObject("histogram");
                w.WriteStartArray("dataPoints");
                foreach (var point in points)
                    WriteHistogramPoint(w, point, temporality);
                w.WriteEndArray();
                w.WriteNumber("aggregationTemporality", (int)temporality);
                w.WriteEndObject();
                break;
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// Delta values apply only to sums, because gauges are point-in-time readings. Example: a Delta
    /// Sum with LongValue 10 and DeltaLongValue 3 writes "asInt":"3".
    /// </summary>
    private static void WriteNumberPoint(Utf8JsonWriter w, BelemetryMetricPoint p, BelemetryMetric metric, BelemetryMetricTemporality temporality)
    {
        // Delta counters report the increment since the previous export.
        var delta = temporality == BelemetryMetricTemporality.Delta && metric.Type == BelemetryMetricType.Sum;
        w.WriteStartObject();
        WriteAttributes(w, p.Attributes);
        // Gauges carry no start time, while sums get the delta or the cumulative start time.
        if (metric.Type != BelemetryMetricType.Gauge)
            WriteNano(w, "startTimeUnixNano", delta ? p.DeltaStartTimeUnixNano : p.StartTimeUnixNano);
        WriteNano(w, "timeUnixNano", p.TimeUnixNano);
        // IsInteger selects a string asInt (int64 under protojson) or a numeric asDouble; only one
        // of the two is ever written.
        if (p.IsInteger)
            w.WriteString("asInt", (delta ? p.DeltaLongValue : p.LongValue).ToString(CultureInfo.InvariantCulture));
        else
            WriteDouble(w, "asDouble", delta ? p.DeltaValue : p.Value);
        w.WriteEndObject();
    }

    /// <summary>
    /// This is called only for histograms, so delta depends on temporality alone.
    /// </summary>
    private static void WriteHistogramPoint(Utf8JsonWriter w, BelemetryMetricPoint p, BelemetryMetricTemporality temporality)
    {
        var delta = temporality == BelemetryMetricTemporality.Delta;
        var count = delta ? p.DeltaCount : p.Count;
        w.WriteStartObject();
        WriteAttributes(w, p.Attributes);
        WriteNano(w, "startTimeUnixNano", delta ? p.DeltaStartTimeUnixNano : p.StartTimeUnixNano);
        WriteNano(w, "timeUnixNano", p.TimeUnixNano);
        // The count is an int64, so it is written as a JSON string.
        w.WriteString("count", count.ToString(CultureInfo.InvariantCulture));
        WriteDouble(w, "sum", delta ? p.DeltaSum : p.Sum);

        w.WriteStartArray("bucketCounts");
        // Bucket counts are 64-bit and are written as strings, one per bucket, taken from the same
        // delta or cumulative set as count and sum.
        foreach (var bucketCount in delta ? p.DeltaBucketCounts : p.BucketCounts)
            w.WriteStringValue(bucketCount.ToString(CultureInfo.InvariantCulture));
        w.WriteEndArray();

        w.WriteStartArray("explicitBounds");
        // The bounds are doubles written as plain JSON numbers and are the same under both
        // temporalities.
        foreach (var bound in p.ExplicitBounds)
            w.WriteNumberValue(bound);
        w.WriteEndArray();

        // Min and max are written only when the window saw at least one value. With count 0 they
        // are left out, so no meaningless extremes are reported.
        if (count > 0)
        {
            WriteDouble(w, "min", delta ? p.DeltaMin : p.Min);
            WriteDouble(w, "max", delta ? p.DeltaMax : p.Max);
        }

        w.WriteEndObject();
    }

    private static void WriteAttributes(Utf8JsonWriter w, BelemetryAttributes attributes)
    {
        // The "attributes" array is always written, so an empty collection produces
        // "attributes":[].
        w.WriteStartArray("attributes");
        foreach (var (key, value) in attributes)
        {
            w.WriteStartObject();
            w.WriteString("key", key);
            w.WritePropertyName("value");
            WriteAnyValue(w, value);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes an OTLP AnyValue: a tagged oneof. Any other value (null included) falls back to its
    /// invariant string form.
    /// </summary>
    private static void WriteAnyValue(Utf8JsonWriter w, object? value)
    {
        w.WriteStartObject();

        // Only the listed types match. An int, for example, is not a long, so it goes through the
        // default string branch.
        switch (value)
        {
            case string s:
                w.WriteString("stringValue", s);
                break;
            case bool b:
                w.WriteBoolean("boolValue", b);
                break;
            case long l:
                // intValue is an int64, serialized as a JSON string per protojson.
                w.WriteString("intValue", l.ToString(CultureInfo.InvariantCulture));
                break;
            case double d:
                WriteDouble(w, "doubleValue", d);
                break;
            case byte[] bytes:
                // The bytes are written as a base64 string.
                w.WriteBase64String("bytesValue", bytes);
                break;
            case string[] strings:
                // Each typed array is boxed element by element and written recursively, giving
                // {"arrayValue":{"values":[{"stringValue":…},…]}}.
                WriteArray(w, strings.Cast<object?>());
                break;
            case long[] longs:
                WriteArray(w, longs.Cast<object?>());
                break;
            case double[] doubles:
                WriteArray(w, doubles.Cast<object?>());
                break;
            case bool[] bools:
                WriteArray(w, bools.Cast<object?>());
                break;
            default:
                w.WriteString("stringValue", BelemetryAttributes.ToInvariantString(value));
                break;
        }

        w.WriteEndObject();
    }

    private static void WriteArray(Utf8JsonWriter w, IEnumerable<object?> values)
    {
        // arrayValue is a property of the AnyValue object that WriteAnyValue opened, so it must be
        // called between that object's start and end.
        w.WriteStartObject("arrayValue");
        w.WriteStartArray("values");
        foreach (var value in values)
            WriteAnyValue(w, value);
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Timestamps are int64 and are written as invariant decimal strings, e.g. 42 gives "42".
    /// </summary>
    private static void WriteNano(Utf8JsonWriter w, string name, long value) =>
        w.WriteString(name, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Finite values go through WriteNumber as ordinary JSON numbers.
    /// </summary>
    private static void WriteDouble(Utf8JsonWriter w, string name, double value)
    {
        // OTLP/JSON encodes non-finite doubles as quoted strings (JSON has no literal for them).
        if (double.IsNaN(value))
            w.WriteString(name, "NaN"u8);
        else if (double.IsPositiveInfinity(value))
            w.WriteString(name, "Infinity"u8);
        else if (double.IsNegativeInfinity(value))
            w.WriteString(name, "-Infinity"u8);
        else
            w.WriteNumber(name, value);
    }
}
