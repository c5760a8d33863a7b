using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// Configures trace collection through OpenTelemetry ActivitySource names.
/// </summary>
public sealed class BelemetryTracingOptions
{
    /// <summary>Backing store for <see cref="SamplingRatio"/>; 1.0 keeps every trace.</summary>
    private double samplingRatio = 1.0;
    /// <summary>Backing store for <see cref="MaxEventsPerSpan"/>.</summary>
    private int maxEventsPerSpan = 128;
    /// <summary>Backing store for <see cref="MaxLinksPerSpan"/>.</summary>
    private int maxLinksPerSpan = 128;
    /// <summary>Gets the ActivitySource names and wildcard patterns to collect.</summary>
    public List<string> Sources { get; } = new()
    {
        "System.Net.Http",
        "Microsoft.AspNetCore.Components*",
        "Bit.Belemetry.*"
    };

    /// <summary>
    /// Gets ActivitySource names whose spans are never collected. Ignoring a
    /// source here overrides an inclusive <see cref="Sources"/> pattern.
    /// </summary>
    public List<string> IgnoredActivityNames { get; } = new();

    /// <summary>Gets the trace sampling ratio applied independently of recent span retention.</summary>
    public double SamplingRatio { get => samplingRatio; set => samplingRatio = value; }

    /// <summary>Gets the exact per-span event ceiling; negative retains every event.</summary>
    public int MaxEventsPerSpan { get => maxEventsPerSpan; set => maxEventsPerSpan = value; }

    /// <summary>Gets the exact per-span link ceiling; negative retains every link.</summary>
    public int MaxLinksPerSpan { get => maxLinksPerSpan; set => maxLinksPerSpan = value; }
}
