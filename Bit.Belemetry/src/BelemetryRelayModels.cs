/*
 * Defines the shapes that relay JSON is deserialized into. Times are Unix milliseconds held as
 * doubles, and attributes stay as raw JsonElement values until the converter normalizes them.
 */
using System.Text.Json;

namespace Bit.Belemetry;

internal sealed class BelemetryRelayLog
{
    public double Time { get; set; }
    /// <summary>
    /// The converter clamps this to 0–24.
    /// </summary>
    public int SeverityNumber { get; set; }
    public string? SeverityText { get; set; }
    public string? Body { get; set; }
    public string? EventName { get; set; }
    public Dictionary<string, JsonElement>? Attributes { get; set; }
    public string? TraceId { get; set; }
    public string? SpanId { get; set; }
    public string? Scope { get; set; }
    /// <summary>
    /// This is kept only if it names exactly one known feature bit.
    /// </summary>
    public int Feature { get; set; }
}

/// <summary>
/// Pairs a fixed rate limiter with a mutable resource, its key and a dropped count.
/// </summary>
internal sealed class BelemetryRelaySource(BelemetryRateLimiter limiter)
{
    public BelemetryRateLimiter Limiter { get; } = limiter;
    public string? ResourceKey { get; set; }
    public BelemetryResource? Resource { get; set; }
    public long Dropped { get; set; }
}

internal sealed class BelemetryRelaySpan
{
    public string? TraceId { get; set; }
    public string? SpanId { get; set; }
    public string? ParentSpanId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Values outside 0–5 become Internal.
    /// </summary>
    public int Kind { get; set; }
    public double StartTime { get; set; }
    public double EndTime { get; set; }
    public Dictionary<string, JsonElement>? Attributes { get; set; }
    public BelemetryRelayStatus? Status { get; set; }
    public List<BelemetryRelaySpanEvent>? Events { get; set; }
    public string? Scope { get; set; }
    public int Feature { get; set; }
}

internal sealed class BelemetryRelaySpanEvent
{
    public string? Name { get; set; }
    public double Time { get; set; }
    public Dictionary<string, JsonElement>? Attributes { get; set; }
    public bool? Limited { get; set; }
}

internal sealed class BelemetryRelayStatus
{
    /// <summary>
    /// Codes outside 0–2 become Unset.
    /// </summary>
    public int Code { get; set; }
    public string? Message { get; set; }
}
