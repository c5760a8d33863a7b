namespace Bit.Belemetry;

/// <summary>`?` A link from a span to a span in another trace.</summary>
public sealed class BelemetrySpanLink
{
    /// <summary>`!` 32 hex chars of the linked trace id, OTLP-JSON conventions.</summary>
    public required string TraceId { get; set; }

    /// <summary>`!` 16 hex chars of the linked span id, OTLP-JSON conventions.</summary>
    public required string SpanId { get; set; }

    /// <summary>`?` W3C tracestate value attached to the link, when present.</summary>
    public string? TraceState { get; set; }

    public BelemetryAttributes Attributes { get; } = new();
}
