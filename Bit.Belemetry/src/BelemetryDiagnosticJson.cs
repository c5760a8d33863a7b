/*
 * Writes diagnostic events and exceptions as JSON with Utf8JsonWriter, and reads them back from
 * JsonElement into the same record types. Writing starts at WriteEvent, which calls WriteException
 * for the exception tree and WriteValue for attribute values; both recurse. The *Name helpers turn
 * enums into fixed lowercase names. Reading starts at ReadEvent, which calls ReadException, the
 * typed getters String, Int, Long, Double and Time, and the Parse* helpers; a missing property,
 * one of the wrong JSON kind, or an unknown name becomes null or a default value instead of an
 * exception. The reader also caps counts, nesting depth and string lengths. The class keeps no
 * state between calls.
 */
using System.Globalization;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Converts diagnostic event and exception records to and from an explicit JSON schema. No
/// reflection is used, so serialization remains under Belemetry's control.
/// </summary>
internal static class BelemetryDiagnosticJson
{
    /// <summary>
    /// A null value leaves the key out rather than writing a JSON null; String reads both cases
    /// back as null.
    /// </summary>
    public static void WriteOptional(Utf8JsonWriter json, string name, string? value)
    {
        if (value is not null)
        {
            json.WriteString(name, value);
        }
    }

    /// <summary>
    /// Writes a property name, so the writer must be inside an open object. An empty sequence
    /// produces an empty array.
    /// </summary>
    public static void WriteStrings(Utf8JsonWriter json, string name, IEnumerable<string> values)
    {
        json.WriteStartArray(name);
        foreach (var value in values)
        {
            json.WriteStringValue(value);
        }
        json.WriteEndArray();
    }

    /// <summary>
    /// Each listed category has a name that ParseCategory maps back to it; any other value, Custom
    /// included, is written as "custom", which reads back as Custom.
    /// </summary>
    public static string CategoryName(BelemetryDiagnosticCategories category) => category switch
    {
        BelemetryDiagnosticCategories.Navigation => "navigation",
        BelemetryDiagnosticCategories.Component => "component",
        BelemetryDiagnosticCategories.Exception => "exception",
        BelemetryDiagnosticCategories.Http => "http",
        BelemetryDiagnosticCategories.JsInterop => "js-interop",
        BelemetryDiagnosticCategories.Browser => "browser",
        BelemetryDiagnosticCategories.Circuit => "circuit",
        BelemetryDiagnosticCategories.Log => "log",
        BelemetryDiagnosticCategories.Trace => "trace",
        _ => "custom"
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "Navigation" and unknown text all give
    /// Custom.
    /// </summary>
    public static BelemetryDiagnosticCategories ParseCategory(string? name) => name switch
    {
        "navigation" => BelemetryDiagnosticCategories.Navigation,
        "component" => BelemetryDiagnosticCategories.Component,
        "exception" => BelemetryDiagnosticCategories.Exception,
        "http" => BelemetryDiagnosticCategories.Http,
        "js-interop" => BelemetryDiagnosticCategories.JsInterop,
        "browser" => BelemetryDiagnosticCategories.Browser,
        "circuit" => BelemetryDiagnosticCategories.Circuit,
        "log" => BelemetryDiagnosticCategories.Log,
        "trace" => BelemetryDiagnosticCategories.Trace,
        _ => BelemetryDiagnosticCategories.Custom
    };

    /// <summary>
    /// Values not listed, Dotnet included, become "dotnet", which ParseSource turns back into
    /// Dotnet.
    /// </summary>
    public static string SourceName(BelemetryDiagnosticSource source) => source switch
    {
        BelemetryDiagnosticSource.Framework => "framework",
        BelemetryDiagnosticSource.Browser => "browser",
        BelemetryDiagnosticSource.Application => "application",
        BelemetryDiagnosticSource.Belemetry => "belemetry",
        _ => "dotnet"
    };

    public static BelemetryDiagnosticSource ParseSource(string? name) => name switch
    {
        "framework" => BelemetryDiagnosticSource.Framework,
        "browser" => BelemetryDiagnosticSource.Browser,
        "application" => BelemetryDiagnosticSource.Application,
        "belemetry" => BelemetryDiagnosticSource.Belemetry,
        _ => BelemetryDiagnosticSource.Dotnet
    };

    /// <summary>
    /// Unlisted values, Unknown included, are written as "unknown", and ParseOutcome reads that
    /// back as Unknown.
    /// </summary>
    public static string OutcomeName(BelemetryDiagnosticOutcome outcome) => outcome switch
    {
        BelemetryDiagnosticOutcome.Success => "success",
        BelemetryDiagnosticOutcome.Failure => "failure",
        BelemetryDiagnosticOutcome.Cancelled => "cancelled",
        _ => "unknown"
    };

    public static BelemetryDiagnosticOutcome ParseOutcome(string? name) => name switch
    {
        "success" => BelemetryDiagnosticOutcome.Success,
        "failure" => BelemetryDiagnosticOutcome.Failure,
        "cancelled" => BelemetryDiagnosticOutcome.Cancelled,
        _ => BelemetryDiagnosticOutcome.Unknown
    };

    /// <summary>
    /// The arms are tried top to bottom with &gt;=, so a value between two named levels takes the
    /// name of the nearest level at or below it. Anything below Debug becomes "trace".
    /// </summary>
    public static string SeverityName(BelemetrySeverity severity) => severity switch
    {
        >= BelemetrySeverity.Fatal => "fatal",
        >= BelemetrySeverity.Error => "error",
        >= BelemetrySeverity.Warn => "warn",
        >= BelemetrySeverity.Info => "info",
        >= BelemetrySeverity.Debug => "debug",
        _ => "trace"
    };

    /// <summary>
    /// "info" has no arm of its own and reaches the default, which is Info; null and unknown names
    /// also read as Info.
    /// </summary>
    public static BelemetrySeverity ParseSeverity(string? name) => name switch
    {
        "fatal" => BelemetrySeverity.Fatal,
        "error" => BelemetrySeverity.Error,
        "warn" => BelemetrySeverity.Warn,
        "debug" => BelemetrySeverity.Debug,
        "trace" => BelemetrySeverity.Trace,
        _ => BelemetrySeverity.Info
    };

    /// <summary>
    /// Writes one event. Attributes whose keys are in the redacted set are written masked.
    /// </summary>
    public static void WriteEvent(Utf8JsonWriter json, BelemetryDiagnosticEvent e, ISet<string>? redactedKeys = null)
    {
        // Properties are written in a fixed order, but the reader looks each one up by name, so
        // the order does not matter when reading.
        json.WriteStartObject();
        json.WriteString("id", EventId(e));
        json.WriteNumber("seq", e.Sequence);
        // The reader uses "time" only when "timeUnixNano" is missing or is not an integer that
        // fits in a long.
        json.WriteString("time", BelemetryTime.ToDateTime(e.TimeUnixNano).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture));
        json.WriteNumber("timeUnixNano", e.TimeUnixNano);
        if (e.ElapsedMilliseconds is { } elapsed)
        {
            // Rounds to three decimals, so 12.34567 is written as 12.346; durationMs below is
            // rounded the same way.
            json.WriteNumber("elapsedMs", Math.Round(elapsed, 3));
        }
        json.WriteString("category", CategoryName(e.Category));
        json.WriteString("name", e.Name);
        json.WriteString("severity", SeverityName(e.Severity));
        json.WriteString("outcome", OutcomeName(e.Outcome));
        json.WriteString("source", SourceName(e.Source));
        // Written as the enum's integer value; ReadEvent casts it back only when it fits in an
        // int.
        json.WriteNumber("feature", (int)e.Feature);

        WriteOptional(json, "traceId", e.TraceId);
        WriteOptional(json, "spanId", e.SpanId);
        WriteOptional(json, "parentSpanId", e.ParentSpanId);
        WriteOptional(json, "route", e.Route);
        WriteOptional(json, "routeSource", e.RouteSource);
        WriteOptional(json, "component", e.ComponentType);
        WriteOptional(json, "componentSource", e.ComponentSource);
        if (e.DurationMilliseconds is { } duration)
        {
            json.WriteNumber("durationMs", Math.Round(duration, 3));
        }
        WriteOptional(json, "message", e.Message);

        if (e.Exception is { } exception)
        {
            json.WritePropertyName("exception");
            WriteException(json, exception);
        }

        if (e.Attributes.Count > 0)
        {
            json.WriteStartObject("attributes");
            // Sorting keys ordinally makes the output independent of dictionary order; uppercase
            // sorts before lowercase, so "B" comes before "a".
            foreach (var pair in e.Attributes.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                json.WritePropertyName(pair.Key);
                // Masking replaces only the value, and the key stays visible. A null set disables
                // masking.
                if (redactedKeys is not null && redactedKeys.Contains(pair.Key))
                {
                    json.WriteStringValue("REDACTED");
                }
                else
                {
                    // Starts at depth 0, so nested dictionaries and lists are expanded at most 32
                    // levels deep.
                    WriteValue(json, pair.Value, 0);
                }
            }
            json.WriteEndObject();
        }

        // The privacy object is left out when there is nothing to report; ReadEvent then reads 0
        // redactions and not truncated.
        if (e.Redactions > 0 || e.Truncated)
        {
            json.WriteStartObject("privacy");
            json.WriteNumber("redactions", e.Redactions);
            json.WriteBoolean("truncated", e.Truncated);
            json.WriteEndObject();
        }

        // Only true is written; when the key is absent, ReadEvent reads false.
        if (e.PreviousPage)
        {
            json.WriteBoolean("previousPage", true);
        }

        json.WriteEndObject();
    }

    /// <summary>
    /// Browser-sourced events get a "b" prefix, so sequence 42 becomes "b42" for a browser event
    /// and "42" for any other source. ReadEvent does not read this id back.
    /// </summary>
    public static string EventId(BelemetryDiagnosticEvent e)
        => (e.Source == BelemetryDiagnosticSource.Browser ? "b" : string.Empty) + e.Sequence.ToString(CultureInfo.InvariantCulture);

    public static void WriteException(Utf8JsonWriter json, BelemetryDiagnosticException exception)
    {
        json.WriteStartObject();
        json.WriteString("type", exception.Type);
        WriteOptional(json, "message", exception.Message);
        WriteOptional(json, "messageTemplate", exception.MessageTemplate);
        json.WriteString("fingerprint", exception.Fingerprint);
        // The reader checks only for "custom", so "1" or any other text reads back as not custom.
        json.WriteString("fingerprintVersion", exception.CustomFingerprint ? "custom" : "1");
        WriteOptional(json, "anchor", exception.Anchor);
        json.WriteString("origin", exception.Origin);
        // Handled is tri-state: null leaves the key out, and it reads back as null.
        if (exception.Handled is { } handled)
        {
            json.WriteBoolean("handled", handled);
        }
        WriteOptional(json, "classification", exception.Classification);
        if (exception.Critical)
        {
            json.WriteBoolean("critical", true);
        }
        WriteOptional(json, "stackTrace", exception.StackTrace);
        // Writing recurses without a depth limit, but ReadException keeps only five levels and the
        // first five children at each level.
        if (exception.InnerExceptions.Count > 0)
        {
            json.WriteStartArray("inner");
            foreach (var inner in exception.InnerExceptions)
            {
                WriteException(json, inner);
            }
            json.WriteEndArray();
        }
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes an attribute value with its natural JSON type. Unsupported values are reported as
    /// such rather than serialized through reflection.
    /// </summary>
    public static void WriteValue(Utf8JsonWriter json, object? value, int depth)
    {
        // Only the types listed are written with a JSON type of their own; float, decimal, ulong
        // and other objects reach the default arm.
        switch (value)
        {
            case null:
                json.WriteNullValue();
                break;
            case string text:
                json.WriteStringValue(text);
                break;
            case bool flag:
                json.WriteBooleanValue(flag);
                break;
            case int integer:
                json.WriteNumberValue(integer);
                break;
            case long integer:
                json.WriteNumberValue(integer);
                break;
            // NaN and infinities are not valid JSON numbers; they fail this guard, match no later
            // case and are written as "[unsupported]".
            case double number when double.IsFinite(number):
                json.WriteNumberValue(number);
                break;
            case short or byte or sbyte or ushort or uint:
                // Widened to long, which holds every value of these types, including the whole
                // uint range.
                json.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            // IReadOnlyDictionary is invariant, so a Dictionary<string, string> does not match and
            // is written as "[unsupported]". At depth 32 or more, nested collections also fall to
            // the default arm. Keys here keep enumeration order and are not sorted.
            case IReadOnlyDictionary<string, object?> dictionary when depth < 32:
                json.WriteStartObject();
                foreach (var pair in dictionary)
                {
                    json.WritePropertyName(pair.Key);
                    WriteValue(json, pair.Value, depth + 1);
                }
                json.WriteEndObject();
                break;
            // IReadOnlyList is covariant, so a List<string> matches, but a List<int> does not
            // because int is a value type, and it is written as "[unsupported]".
            case IReadOnlyList<object?> array when depth < 32:
                json.WriteStartArray();
                foreach (var item in array)
                {
                    WriteValue(json, item, depth + 1);
                }
                json.WriteEndArray();
                break;
            default:
                json.WriteStringValue("[unsupported]");
                break;
        }
    }

    /// <summary>
    /// Reads one event back from the schema above. Unknown or missing properties are tolerated; a
    /// bundle is evidence, not a structure Belemetry controls, so it is read defensively.
    /// </summary>
    public static BelemetryDiagnosticEvent? ReadEvent(JsonElement e)
    {
        // Callers get null for a non-object element and can skip it.
        if (e.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var attributes = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (e.TryGetProperty("attributes", out var attributesElement) && attributesElement.ValueKind == JsonValueKind.Object)
        {
            // Only the first 64 attributes are read. Names are cut at 256 characters and string
            // values at 2048. Nested objects and arrays read back as null, so structures written
            // by WriteValue do not survive a round trip, and a masked value comes back as the
            // plain string "REDACTED".
            foreach (var pair in attributesElement.EnumerateObject().Take(64))
            {
                // A duplicate key overwrites the earlier value. A number that fits in a long
                // becomes a long, and any other number becomes a double: 3 reads as long 3, 3.5 as
                // 3.5. Attributes written as int therefore come back as long.
                attributes[Cut(pair.Name, 256)!] = pair.Value.ValueKind switch
                {
                    JsonValueKind.String => Cut(pair.Value.GetString(), 2048),
                    JsonValueKind.Number => pair.Value.TryGetInt64(out var integer) ? (object)integer : pair.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
            }
        }

        // A default JsonElement has ValueKind Undefined, so Int and the truncated check below give
        // null and false instead of throwing when privacy is absent.
        var privacy = e.TryGetProperty("privacy", out var privacyElement) && privacyElement.ValueKind == JsonValueKind.Object ? privacyElement : default;

        // Missing fields take defaults: sequence 0, empty name, Info severity, Custom category,
        // Dotnet source, Unknown outcome. The timestamp comes from timeUnixNano, then from the
        // parsed "time" text, and otherwise is 0.
        return new BelemetryDiagnosticEvent
        {
            Sequence = Long(e, "seq") ?? 0,
            TimeUnixNano = Long(e, "timeUnixNano") ?? (Time(e, "time") is { } time ? BelemetryTime.ToUnixNano(time) : 0),
            ElapsedMilliseconds = Double(e, "elapsedMs"),
            Category = ParseCategory(String(e, "category")),
            Name = String(e, "name") ?? string.Empty,
            Severity = ParseSeverity(String(e, "severity")),
            Outcome = ParseOutcome(String(e, "outcome")),
            Source = ParseSource(String(e, "source")),
            Feature = (BelemetryFeatures)(Int(e, "feature") ?? 0),
            TraceId = String(e, "traceId"),
            SpanId = String(e, "spanId"),
            ParentSpanId = String(e, "parentSpanId"),
            Route = String(e, "route"),
            RouteSource = String(e, "routeSource"),
            ComponentType = String(e, "component"),
            ComponentSource = String(e, "componentSource"),
            DurationMilliseconds = Double(e, "durationMs"),
            Message = String(e, "message"),
            Exception = e.TryGetProperty("exception", out var exceptionElement) ? ReadException(exceptionElement, 0) : null,
            Attributes = attributes,
            Redactions = Int(privacy, "redactions") ?? 0,
            Truncated = privacy.ValueKind == JsonValueKind.Object && privacy.TryGetProperty("truncated", out var truncatedElement) && truncatedElement.ValueKind == JsonValueKind.True,
            PreviousPage = e.TryGetProperty("previousPage", out var previousPageElement) && previousPageElement.ValueKind == JsonValueKind.True
        };
    }

    /// <summary>
    /// Depth starts at 0 and anything past 4 is dropped, so at most five levels are read. Each
    /// level keeps up to five inner entries, and entries that are not objects are skipped. A
    /// missing type reads as "Exception", origin as "log" and fingerprint as empty. Handled is read
    /// only from a true or false literal and otherwise stays null.
    /// </summary>
    public static BelemetryDiagnosticException? ReadException(JsonElement e, int depth)
    {
        if (e.ValueKind != JsonValueKind.Object || depth > 4)
        {
            return null;
        }

        var inner = new List<BelemetryDiagnosticException>();
        if (e.TryGetProperty("inner", out var innerElement) && innerElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in innerElement.EnumerateArray().Take(5))
            {
                if (ReadException(child, depth + 1) is { } item)
                {
                    inner.Add(item);
                }
            }
        }

        return new BelemetryDiagnosticException
        {
            Type = String(e, "type") ?? "Exception",
            Message = String(e, "message"),
            MessageTemplate = String(e, "messageTemplate"),
            StackTrace = String(e, "stackTrace"),
            Fingerprint = String(e, "fingerprint") ?? string.Empty,
            CustomFingerprint = String(e, "fingerprintVersion") == "custom",
            Anchor = String(e, "anchor"),
            Origin = String(e, "origin") ?? "log",
            Handled = e.TryGetProperty("handled", out var handledElement) && handledElement.ValueKind is JsonValueKind.True or JsonValueKind.False ? handledElement.GetBoolean() : null,
            Classification = String(e, "classification"),
            Critical = e.TryGetProperty("critical", out var criticalElement) && criticalElement.ValueKind == JsonValueKind.True,
            InnerExceptions = inner
        };
    }

    /// <summary>
    /// Accepts any element kind: for a non-object, including default, it returns null. Strings
    /// longer than 16384 characters are cut.
    /// </summary>
    public static string? String(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? Cut(value.GetString(), 16384) : null;

    /// <summary>
    /// Returns null for a fractional number or one outside the int range, such as 3.5 or
    /// 3000000000.
    /// </summary>
    public static int? Int(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) ? result : null;

    /// <summary>
    /// Same as Int but with the long range; fractional numbers still give null.
    /// </summary>
    public static long? Long(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) ? result : null;

    /// <summary>
    /// Results that are not finite are rejected, so the event never holds NaN or infinity.
    /// </summary>
    public static double? Double(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var result) && double.IsFinite(result) ? result : null;

    /// <summary>
    /// AssumeUniversal treats text without an offset as UTC. Text that cannot be parsed gives null.
    /// </summary>
    public static DateTimeOffset? Time(JsonElement json, string name)
        => String(json, name) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result) ? result : null;

    /// <summary>
    /// Examines at most 10000 elements and drops any that are not strings, so fewer may come back.
    /// Each kept string is cut to 16384 characters. A missing or non-array property gives an empty
    /// list, not null.
    /// </summary>
    public static List<string> Strings(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Take(10000).Where(v => v.ValueKind == JsonValueKind.String).Select(v => Cut(v.GetString(), 16384)!).ToList()
            : [];

    /// <summary>
    /// Null and strings within the limit are returned unchanged. Only longer strings go through
    /// BelemetryValueLimit.Truncate.
    /// </summary>
    private static string? Cut(string? value, int max)
        => value is null || value.Length <= max ? value : BelemetryValueLimit.Truncate(value, max);
}
