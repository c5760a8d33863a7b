/*
 * Turns the browser part of a consented support response, given as JSON, into a Result holding
 * validated events, a few browser facts and drop counters. Read looks at the optional "dropped",
 * "resource" and "events" properties in that order and hands each event to ReadEvent. ReadEvent
 * rejects an event when its category is not enabled, its time is out of range, its exception
 * cannot be built, or its feature bits miss what RequiredFeatures asks for. Each kept string
 * passes through the hub's sanitizer, and the per-event counters become Redactions and Truncated.
 * A rejected or throwing event only raises the browser.malformed counter, so one bad item never
 * stops the rest.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Converts browser diagnostic evidence nested in the consented support response.
/// Already-sanitized browser events still pass through the interop sanitizer again
/// so URL, attribute, event-count, and evidence limits are authoritative.
/// </summary>
internal static partial class BelemetryBrowserEvidence
{
    /// <summary>Structurally parsed browser evidence and its per-reason outer drop counters.</summary>
    public sealed class Result
    {
        /// <summary>Validated browser diagnostic events.</summary>
        public List<BelemetryDiagnosticEvent> Events { get; } = [];

        /// <summary>Fixed runtime facts collected only when browser diagnostics were consented.</summary>
        public Dictionary<string, string> Browser { get; } = new(StringComparer.Ordinal);

        /// <summary>Outer browser drop counters.</summary>
        public Dictionary<string, int> Dropped { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Attribute keys copied even when the sanitizer's own allow list would refuse them; their
    /// values still go through Scalar.
    /// </summary>
    private static readonly HashSet<string> _keptAttributes = new(StringComparer.Ordinal)
    {
        "http.request.method", "http.response.status_code", "server.address", "server.port",
        "error.type", "browser.navigation.type", "event.type", "target.element",
        "visibility.state", "reconnect.state", "reconnect.attempt", "longtask.duration"
    };

    /// <summary>Reads the optional browser object without allowing malformed evidence to crash capture.</summary>
    public static Result Read(JsonElement root, BelemetryDiagnosticHub hub)
    {
        var result = new Result();
        if (root.ValueKind != JsonValueKind.Object) return result;
        // The event cap is twice BrowserMaxEvents, at least 2 and at most 1000: 50 gives 100, 0 or
        // a negative value gives 2, and 600 gives 1000.
        var maximum = Math.Min(1000, Math.Max(1, hub.Options.BrowserMaxEvents) * 2);
        var sanitizer = hub.Sanitizer;
        if (root.TryGetProperty("dropped", out var dropped) && dropped.ValueKind == JsonValueKind.Object)
        {
            // Only the first 16 entries are read, and non-integer or non-positive counts are
            // ignored. Names are cut to 32 characters and prefixed with "browser.", so two names
            // that become the same after cutting overwrite each other.
            foreach (var p in dropped.EnumerateObject().Take(16))
                if (p.Value.TryGetInt32(out var n) && n > 0) result.Dropped["browser." + Safe(p.Name, 32)] = n;
        }
        if (root.TryGetProperty("resource", out var resource) && resource.ValueKind == JsonValueKind.Object)
        {
            // Only these four resource keys are read; any other resource property is ignored.
            foreach (var key in new[] { "browser.brands", "browser.platform", "browser.mobile", "browser.language" })
            {
                if (!resource.TryGetProperty(key, out var value)) continue;
                BelemetrySanitizeCounters counters = default;
                // Booleans become "true" or "false". An array joins the string items among its
                // first 8 elements with ", ", so a non-string in those 8 still uses up a slot.
                // Numbers, objects and null give null.
                string? text = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Array => string.Join(", ", value.EnumerateArray().Take(8)
                        .Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString())),
                    _ => null
                };
                var clean = sanitizer.Text(text, 256, ref counters);
                if (clean is not null) result.Browser[key] = clean;
            }
        }
        // With no events array the result still carries the dropped counters and browser facts
        // gathered above.
        if (!root.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array) return result;
        var rejected = 0;
        foreach (var browserEvent in events.EnumerateArray())
        {
            // Once the cap is reached, every remaining item is counted as rejected without being
            // parsed.
            if (result.Events.Count >= maximum) { rejected++; continue; }
            try
            {
                var e = ReadEvent(browserEvent, hub);
                if (e is null) rejected++;
                else result.Events.Add(e);
            }
            catch
            {
                // An exception thrown while reading an event counts as one rejected item, just
                // like a null result.
                rejected++;
            }
        }
        // Cap overflow, null results and exceptions all end up in this one counter.
        if (rejected > 0) result.Dropped["browser.malformed"] = rejected;
        return result;
    }

    /// <summary>
    /// Returns null to reject the event; Read counts every null as malformed.
    /// </summary>
    private static BelemetryDiagnosticEvent? ReadEvent(JsonElement e, BelemetryDiagnosticHub hub)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var sanitizer = hub.Sanitizer;
        BelemetrySanitizeCounters counters = default;
        var category = BelemetryDiagnosticJson.ParseCategory(BelemetryDiagnosticJson.String(e, "cat"));
        // The parsed category must share a bit with Options.Categories, otherwise the event is
        // dropped before any other parsing.
        if ((hub.Options.Categories & category) == 0) return null;
        var time = BelemetryDiagnosticJson.Double(e, "time");
        // A missing or non-positive time fails "not > 0". The upper bound keeps the milliseconds
        // at or below long.MaxValue divided by 1,000,000, which matters because the time becomes
        // TimeUnixNano.
        if (time is not > 0 or > 9_223_372_036_853) return null;
        BelemetryDiagnosticException? exception = null;
        if (e.TryGetProperty("exc", out var exc) && exc.ValueKind == JsonValueKind.Object)
        {
            exception = hub.Factory.FromText(
                BelemetryDiagnosticJson.String(exc, "type"), BelemetryDiagnosticJson.String(exc, "message"),
                BelemetryDiagnosticJson.String(exc, "stack"), "browser", ref counters);
            // When an "exc" object is present but the factory returns null, the whole event is
            // dropped rather than kept without its exception.
            if (exception is null) return null;
        }
        var attributes = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (e.TryGetProperty("attrs", out var attrs) && attrs.ValueKind == JsonValueKind.Object)
        {
            // At most 32 attribute properties are examined, and skipped keys still use up that
            // budget.
            foreach (var property in attrs.EnumerateObject().Take(32))
            {
                var key = property.Name;
                // url.template skips both allow lists and goes through the URL sanitizer instead;
                // a value that is not a string is dropped.
                if (key == "url.template")
                {
                    if (property.Value.ValueKind == JsonValueKind.String &&
                        sanitizer.Url(property.Value.GetString(), ref counters) is { } url) attributes[key] = url;
                    continue;
                }
                if (!_keptAttributes.Contains(key) && !sanitizer.IsAllowedAttribute(key)) continue;
                // Whole numbers that fit become long and others become double: 404 gives 404L and
                // 12.5 gives 12.5. Arrays, objects and null give null before Scalar runs.
                var value = property.Value.ValueKind switch
                {
                    JsonValueKind.String => (object?)property.Value.GetString(),
                    JsonValueKind.Number => property.Value.TryGetInt64(out var i) ? (object)i : property.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
                var clean = sanitizer.Scalar(key, value, ref counters, 256);
                if (clean is not null) attributes[key] = clean;
            }
        }
        var route = BelemetryDiagnosticJson.String(e, "route");
        var trace = BelemetryDiagnosticJson.String(e, "traceId");
        var span = BelemetryDiagnosticJson.String(e, "spanId");
        var parent = BelemetryDiagnosticJson.String(e, "parentSpanId");
        // A missing name defaults to "event", and that default is also what RequiredFeatures sees.
        var name = BelemetryDiagnosticJson.String(e, "name") ?? "event";
        // Only the low 12 bits of "feature" are kept, and a missing value gives 0, which always
        // fails the next check.
        var requested = (BelemetryFeatures)((uint)(BelemetryDiagnosticJson.Int(e, "feature") ?? 0) & 0xfff);
        // Any overlap with the required bits is enough. An Http event needs Dependencies, while a
        // Log event passes with either Errors or Logs. A category that maps to None is always
        // rejected.
        if ((requested & RequiredFeatures(category, name)) == 0) return null;
        return new()
        {
            Sequence = BelemetryDiagnosticJson.Long(e, "seq") ?? 0,
            TimeUnixNano = BelemetryTime.FromUnixMilliseconds(time.Value),
            ElapsedMilliseconds = BelemetryDiagnosticJson.Double(e, "elapsed"),
            Category = category,
            Name = sanitizer.Text(Safe(name, 64), 64, ref counters) ?? "event",
            Severity = SeverityOf(BelemetryDiagnosticJson.Int(e, "sev")),
            Outcome = BelemetryDiagnosticJson.ParseOutcome(BelemetryDiagnosticJson.String(e, "outcome")),
            Source = BelemetryDiagnosticSource.Browser,
            Feature = requested,
            TraceId = IsHex(trace, 32) ? trace : null,
            SpanId = IsHex(span, 16) ? span : null,
            ParentSpanId = IsHex(parent, 16) ? parent : null,
            Route = route is null ? null : sanitizer.Text(BelemetryUrlTemplate.TemplateRoute(route), 512, ref counters),
            RouteSource = route is null ? null : "inferred",
            DurationMilliseconds = BelemetryDiagnosticJson.Double(e, "dur") is { } d && d >= 0 ? d : null,
            Exception = exception,
            Message = sanitizer.Text(BelemetryDiagnosticJson.String(e, "msg"), 512, ref counters),
            Attributes = attributes,
            Redactions = counters.Redactions,
            Truncated = counters.Truncations > 0,
            PreviousPage = e.TryGetProperty("prev", out var prev) && prev.ValueKind == JsonValueKind.True
        };
    }

    /// <summary>
    /// Maps a category to the feature bits an event must claim. For Browser the name decides:
    /// "long_task" gives Performance, "page.view" gives PageViews, and any other name gives Events.
    /// </summary>
    internal static BelemetryFeatures RequiredFeatures(
        BelemetryDiagnosticCategories category, string name) => category switch
    {
        BelemetryDiagnosticCategories.Exception or BelemetryDiagnosticCategories.Circuit => BelemetryFeatures.Errors,
        BelemetryDiagnosticCategories.Http => BelemetryFeatures.Dependencies,
        BelemetryDiagnosticCategories.Navigation => BelemetryFeatures.PageViews,
        BelemetryDiagnosticCategories.Log => BelemetryFeatures.Errors | BelemetryFeatures.Logs,
        BelemetryDiagnosticCategories.Custom => BelemetryFeatures.Events,
        BelemetryDiagnosticCategories.Browser => name == "long_task" ? BelemetryFeatures.Performance :
            name.StartsWith("page.", StringComparison.Ordinal) ? BelemetryFeatures.PageViews : BelemetryFeatures.Events,
        _ => BelemetryFeatures.None
    };

    /// <summary>
    /// Bands by threshold: 5–8 Debug, 9–12 Info, 13–16 Warn, 17–20 Error and 21 or more Fatal.
    /// Missing values and values below 5 fall back to Info.
    /// </summary>
    private static BelemetrySeverity SeverityOf(int? number) => number switch
    {
        >= 21 => BelemetrySeverity.Fatal,
        >= 17 => BelemetrySeverity.Error,
        >= 13 => BelemetrySeverity.Warn,
        >= 9 => BelemetrySeverity.Info,
        >= 5 => BelemetrySeverity.Debug,
        _ => BelemetrySeverity.Info
    };
    /// <summary>
    /// Keeps at most max characters and replaces each control character with '?', so "a\nb" becomes
    /// "a?b".
    /// </summary>
    private static string Safe(string value, int max) => new(value.Take(max).Select(c => char.IsControl(c) ? '?' : c).ToArray());
}
