namespace Bit.Belemetry;

/// <summary>`!` A collected span. All numeric fields use OTLP-JSON conventions.</summary>
public sealed class BelemetrySpan
{
    /// <summary>`!` 32 hex chars, OTLP-JSON conventions. Required.</summary>
    public required string TraceId { get; set; }

    /// <summary>`!` 16 hex chars, OTLP-JSON conventions. Required.</summary>
    public required string SpanId { get; set; }

    /// <summary>`?` 16 hex chars, OTLP-JSON conventions. Not set for root spans.</summary>
    public string? ParentSpanId { get; set; }

    /// <summary>`?` W3C tracestate value.</summary>
    public string? TraceState { get; set; }

    /// <summary>`!` Operation name, for example "POST /orders" or "Database.Query".</summary>
    public required string Name { get; set; }

    /// <summary>`?` Kind of span.</summary>
    public BelemetrySpanKind Kind { get; set; } = BelemetrySpanKind.Internal;

    /// <summary>`?` Start timestamp.</summary>
    public long StartTimeUnixNano { get; set; }

    /// <summary>`?` End timestamp.</summary>
    public long EndTimeUnixNano { get; set; }

    /// <summary>`!` How the span completed.</summary>
    public BelemetryStatusCode Status { get; set; }

    /// <summary>`?` Error description.</summary>
    public string? StatusMessage { get; set; }

    /// <summary>
    /// Exceptions recorded on the span surface as events, not as attributes here.
    /// </summary>
    public BelemetryAttributes Attributes { get; } = new();

    public List<BelemetrySpanEvent> Events { get; } = [];

    /// <summary>`?` Links to spans in other traces.</summary>
    public List<BelemetrySpanLink> Links { get; } = [];

    /// <summary>
    /// Nanoseconds are divided by 100 to get ticks; an end before the start gives zero, not a
    /// negative duration. Example: 1,500 ns gives 15 ticks.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromTicks(Math.Max(0, EndTimeUnixNano - StartTimeUnixNano) / 100);

    /// <summary>`?` W3C trace flags; bit 0 is the sampled flag. Default: 1.</summary>
    public int Flags { get; set; } = 1;

    /// <summary>`?` Activity source that produced the span.</summary>
    public BelemetryScope Scope { get; set; } = BelemetryScope.Default;

    /// <summary>`?` Package feature that produced the span.</summary>
    public BelemetryFeatures Feature { get; set; } = BelemetryFeatures.Traces;

    /// <summary>`?` Pre-sampling probability in range 0..1; serialized as 1/ratio item count.</summary>
    public double SamplingRatio { get; set; } = 1;
}
