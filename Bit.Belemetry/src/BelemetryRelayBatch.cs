using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Wire shape of one batch the browser script relays through the circuit. Every member is optional.
/// </summary>
internal sealed class BelemetryRelayBatch
{
    public List<BelemetryRelayLog>? Logs { get; set; }
    public List<BelemetryRelaySpan>? Spans { get; set; }
    /// <summary>The session sampling ratio the browser applied, when it sampled.</summary>
    public double? SessionRatio { get; set; }
    public Dictionary<string, JsonElement>? Resource { get; set; }
}

/// <summary>
/// The consent decision the browser script keeps in localStorage: format version, granted flags
/// and the Unix milliseconds of the decision.
/// </summary>
internal sealed class BelemetryConsentRecord
{
    public int V { get; set; }
    public int Features { get; set; }
    public long Time { get; set; }
}
