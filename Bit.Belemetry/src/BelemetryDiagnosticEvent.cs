using System.Runtime.CompilerServices;

namespace Bit.Belemetry;

/// <summary>Semantics:
/// - W3C Trace Context Level 2: https://www.w3.org/TR/trace-context-2/
/// - OpenTelemetry ExceptionAttributes: https://opentelemetry.io/docs/specs/semconv/exceptions/exceptions-spans/
/// - OpenTelemetry trace events: https://opentelemetry.io/docs/specs/semconv/general/events/
/// - OpenTelemetry HTTP spans: https://opentelemetry.io/docs/specs/semconv/http/http-spans/
/// - OpenTelemetry ASP.NET Core metrics: https://opentelemetry.io/docs/specs/semconv/dotnet/aspnetcore/
/// - System.Diagnostics.Activity naming: https://learn.microsoft.com/dotnet/core/diagnostics/distributed-tracing-concepts
/// - Browser Performance APIs and Web Vitals:
///   https://developer.mozilla.org/en-US/docs/Web/API/PerformanceNavigationTiming
///   https://developer.mozilla.org/en-US/docs/Web/API/PerformancePaintTiming
///   https://web.dev/articles/inp</summary>
public sealed class BelemetryDiagnosticEvent
{
    /// <summary>Process-local FIFO order. OpenTelemetry has no global event ordering primitive across activities/logs.</summary>
    public long Sequence { get; init; }
    /// <summary>Absolute event time. Compare with clock synchronization; the recorder also keeps a monotonic duration.</summary>
    public long TimeUnixNano { get; init; }
    /// <summary>
    /// Recorder-relative milliseconds taken when the event is built, kept beside the absolute time.
    /// </summary>
    public double? ElapsedMilliseconds { get; init; }

    public BelemetryDiagnosticCategories Category { get; init; }
    /// <summary>Category-local name, for example a guarded HTTP method, route handler, metric, log event, or component name.</summary>
    public string Name { get; init; } = string.Empty;
    public BelemetrySeverity Severity { get; init; } = BelemetrySeverity.Info;
    public BelemetryDiagnosticOutcome Outcome { get; init; }
    public BelemetryDiagnosticSource Source { get; init; }

    /// <summary>Product feature the event belongs to.</summary>
    public BelemetryFeatures Feature { get; init; }

    /// <summary>W3C/OpenTelemetry trace id: 32 lowercase hexadecimal digits. Correlation, not authentication.</summary>
    public string? TraceId { get; init; }
    /// <summary>W3C/OpenTelemetry span id: 16 lowercase hexadecimal digits.</summary>
    public string? SpanId { get; init; }
    public string? ParentSpanId { get; init; }

    /// <summary>Application-relative route. Browser navigation is recorded separately under <see cref="BelemetryDiagnosticCategories.Navigation"/>.</summary>
    public string? Route { get; init; }
    public string? RouteSource { get; init; }

    /// <summary>ASP.NET Core component type attribute: https://opentelemetry.io/docs/specs/semconv/dotnet/aspnetcore/</summary>
    public string? ComponentType { get; init; }
    public string? ComponentSource { get; init; }
    public double? DurationMilliseconds { get; init; }

    public BelemetryDiagnosticException? Exception { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Defaults to one shared empty dictionary, so an event built without attributes never holds
    /// null here.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Attributes { get; init; } = EmptyAttributes;

    /// <summary>
    /// Number of values the sanitizer redacted while building this event; zero when nothing was
    /// removed.
    /// </summary>
    public int Redactions { get; init; }
    public bool Truncated { get; init; }
    public bool PreviousPage { get; init; }

    /// <summary>
    /// Non-zero only for log events whose source carried a live Exception instance; WithSequence
    /// copies it, so a resequenced event keeps its occurrence.
    /// </summary>
    internal long OccurrenceId { get; init; }

    /// <summary>Shallow copy with a new sequence. Keep collection contents immutable.</summary>
    internal BelemetryDiagnosticEvent WithSequence(long sequence) => new()
    {
        Sequence = sequence,
        TimeUnixNano = TimeUnixNano,
        ElapsedMilliseconds = ElapsedMilliseconds,
        Category = Category,
        Name = Name,
        Severity = Severity,
        Outcome = Outcome,
        Source = Source,
        Feature = Feature,
        TraceId = TraceId,
        SpanId = SpanId,
        ParentSpanId = ParentSpanId,
        Route = Route,
        RouteSource = RouteSource,
        ComponentType = ComponentType,
        ComponentSource = ComponentSource,
        DurationMilliseconds = DurationMilliseconds,
        Exception = Exception,
        Message = Message,
        Attributes = Attributes,
        Redactions = Redactions,
        Truncated = Truncated,
        PreviousPage = PreviousPage,
        OccurrenceId = OccurrenceId,
    };

    /// <summary>
    /// An event counts as a failure if any one of these holds, so an Error-severity log with no
    /// exception and an Unknown outcome still counts.
    /// </summary>
    public bool IsFailure => Exception is not null || Outcome == BelemetryDiagnosticOutcome.Failure || Severity >= BelemetrySeverity.Error;

    /// <summary>
    /// A rough size budget, not a measured size: it assumes two bytes per character and fixed
    /// overheads.
    /// </summary>
    internal int EstimatedBytes
    {
        get
        {
            // Null strings add nothing, and each character counts as two bytes, so "GET" adds 6.
            static int Size(string? value) => value is null ? 0 : value.Length * 2;

            // 160 is the fixed base cost for an event. Name "log" with no other strings gives 160
            // + 6 = 166.
            var total = 160 + Size(Name) + Size(TraceId) + Size(SpanId) + Size(ParentSpanId)
                + Size(Route) + Size(ComponentType) + Size(Message);
            foreach (var (key, value) in Attributes)
            {
                // Each attribute costs 32 plus its key. A string value adds its own size and any
                // other value adds a flat 8, so ("a", true) costs 32 + 2 + 8 = 42.
                total += 32 + Size(key) + (value is string text ? Size(text) : 8);
            }
            // The nested exception estimate is added last, and nothing is added when there is no
            // exception.
            return total + (Exception?.EstimatedBytes ?? 0);
        }
    }

    public override string ToString() => $"#{Sequence} [{Category}] {Name}";

    /// <summary>
    /// One instance shared by every event, so it must never be cast back and changed.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, object?> EmptyAttributes = new Dictionary<string, object?>();
}
