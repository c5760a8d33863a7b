/*
 * Maps relay DTOs to telemetry objects through lazy iterators, so no work happens until a caller
 * enumerates, and each enumeration builds new objects. Input is capped at 5000 spans or logs and
 * 128 events per span, and excess items are ignored without being counted. Attribute dictionaries
 * pass through Fill and ToValue, which reduce JSON to the kinds that BelemetryAttributes.Set
 * stores.
 */
using System.Globalization;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>Converts a decoded relay envelope into typed telemetry. Spans with malformed trace/span IDs
/// are skipped; malformed parent span IDs and log correlation IDs are treated as absent.</summary>
internal static class BelemetryRelayConverter
{
    public static IEnumerable<BelemetrySpan> ToSpans(BelemetryRelayBatch batch)
    {
        // A null span list is treated as empty.
        foreach (var item in (batch.Spans ?? []).Take(5000))
        {
            if (!BelemetryHex.IsValidId(item.TraceId, 16) || !BelemetryHex.IsValidId(item.SpanId, 8)) continue;

            // IDs are lowercased so that hex case does not matter. Kind outside 0–5 becomes
            // Internal and status code outside 0–2 becomes Unset. The end time is raised to at
            // least the start, so an end of 100 with a start of 200 gives a zero-length span at
            // 200.
            var span = new BelemetrySpan
            {
                TraceId = item.TraceId!.ToLowerInvariant(),
                SpanId = item.SpanId!.ToLowerInvariant(),
                ParentSpanId = BelemetryHex.IsValidId(item.ParentSpanId, 8) ? item.ParentSpanId!.ToLowerInvariant() : null,
                Name = string.IsNullOrEmpty(item.Name) ? "span" : item.Name!,
                Kind = item.Kind is >= 0 and <= 5 ? (BelemetrySpanKind)item.Kind : BelemetrySpanKind.Internal,
                StartTimeUnixNano = BelemetryTime.FromUnixMilliseconds(item.StartTime),
                EndTimeUnixNano = BelemetryTime.FromUnixMilliseconds(Math.Max(item.StartTime, item.EndTime)),
                Status = item.Status?.Code is >= 0 and <= 2 ? (BelemetryStatusCode)item.Status.Code : BelemetryStatusCode.Unset,
                StatusMessage = item.Status?.Message,
                Scope = new BelemetryScope(string.IsNullOrEmpty(item.Scope) ? "bit.belemetry.browser" : item.Scope!),
                Feature = ToFeature(item.Feature, BelemetryFeatures.Dependencies)
            };
            
            Fill(span.Attributes, item.Attributes);
            if (item.Events is not null)
            {
                // Events past the first 128 are ignored.
                foreach (var evt in item.Events.Take(128))
                {
                    // A missing name becomes "event" and a missing Limited flag becomes false.
                    var e = new BelemetrySpanEvent { Name = evt.Name ?? "event", TimeUnixNano = BelemetryTime.FromUnixMilliseconds(evt.Time), Limited = evt.Limited ?? false };
                    Fill(e.Attributes, evt.Attributes);
                    span.Events.Add(e);
                }
            }
            yield return span;
        }
    }

    public static IEnumerable<BelemetryLogRecord> ToLogs(BelemetryRelayBatch batch)
    {
        if (batch.Logs is null) yield break;

        // Taken once when enumeration starts rather than when ToLogs is called, so every log in
        // one pass shares the same observed time.
        var observed = BelemetryTime.NowUnixNano();
        foreach (var item in batch.Logs.Take(5000))
        {
            // The severity number is clamped, so 30 becomes 24 and -1 becomes 0.
            var log = new BelemetryLogRecord
            {
                TimeUnixNano = BelemetryTime.FromUnixMilliseconds(item.Time),
                ObservedTimeUnixNano = observed,
                Severity = (BelemetrySeverity)Math.Clamp(item.SeverityNumber, 0, 24),
                SeverityText = item.SeverityText,
                Body = item.Body,
                EventName = item.EventName,
                TraceId = BelemetryHex.IsValidId(item.TraceId, 16) ? item.TraceId!.ToLowerInvariant() : null,
                SpanId = BelemetryHex.IsValidId(item.SpanId, 8) ? item.SpanId!.ToLowerInvariant() : null,
                Scope = new BelemetryScope(string.IsNullOrEmpty(item.Scope) ? "bit.belemetry.browser" : item.Scope!),
                Feature = ToFeature(item.Feature, BelemetryFeatures.Logs)
            };
            Fill(log.Attributes, item.Attributes);
            yield return log;
        }
    }

    /// <summary>
    /// Uses the default limit of 128, so distinct keys past that are dropped and counted.
    /// </summary>
    public static BelemetryAttributes ToAttributes(Dictionary<string, JsonElement>? values)
    {
        var attributes = new BelemetryAttributes();
        Fill(attributes, values);
        return attributes;
    }

    // Wire values are untrusted: accept only one known single-bit feature. Unknown, empty, or
    // combined values keep the type-specific fallback so capability mapping remains deterministic.
    private static BelemetryFeatures ToFeature(int value, BelemetryFeatures fallback)
    {
        var feature = (BelemetryFeatures)value;
        // The expression value & (value - 1) is zero only for a single bit. For example, 4 passes
        // (4 & 3 = 0), while 6 fails (6 & 5 = 4) and so does 0. A bit outside All also fails the
        // mask check.
        return value > 0 && (value & (value - 1)) == 0 && (feature &
            BelemetryFeatures.All) == feature
            ? feature
            : fallback;
    }

    // Attribute values from the wire are untrusted JSON. Null and undefined values are dropped.
    private static void Fill(BelemetryAttributes target, Dictionary<string, JsonElement>? values)
    {
        if (values is null) return;
        // A null result from ToValue reaches Set, which removes that key instead of storing it.
        foreach (var (key, element) in values) target.Set(key, ToValue(element));
    }

    internal static object? ToValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // Integers that fit in a long stay exact; 1.5 or 1e30 becomes a double.
                if (value.TryGetInt64(out var i)) return i;
                return value.GetDouble();
            case JsonValueKind.Array:
                // Null items are discarded before the array type is chosen.
                var items = value.EnumerateArray().Select(ToValue).Where(v => v is not null).ToList();
                // An empty or all-null array becomes an empty string array.
                if (items.Count == 0) return Array.Empty<string>();
                if (items.All(v => v is long)) return items.Cast<long>().ToArray();
                // Mixed numbers widen to doubles, so [1, 2.5] becomes [1.0, 2.5].
                if (items.All(v => v is long or double)) return items.Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();
                if (items.All(v => v is bool)) return items.Cast<bool>().ToArray();
                // Any other mix is stringified, so [1, "a", true] becomes ["1", "a", "true"].
                return items.Select(BelemetryAttributes.ToInvariantString).ToArray();
            case JsonValueKind.Object:
                // Objects are kept as their raw JSON text.
                return value.GetRawText();
            default:
                return null;
        }
    }
}
