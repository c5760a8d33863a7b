using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// Configures the .NET host's own diagnostics.
/// </summary>
public sealed class BelemetryServerOptions
{
    /// <summary>
    /// The default is false, so OpenTelemetry instrumentation for .NET itself stays off unless this
    /// is enabled.
    /// </summary>
    private bool collectDotnetTelemetry;

    /// <summary>
    /// Gets whether OpenTelemetry instrumentation and resource detectors for .NET itself are enabled.
    /// Default <c>false</c>.
    /// </summary>
    public bool CollectDotnetTelemetry { get => collectDotnetTelemetry; set => collectDotnetTelemetry = value; }

    /// <summary>Gets exact health, metrics, probe, or asset paths excluded from server trace collection.</summary>
    public List<string> IgnoredRequestPaths { get; } = new();

    /// <summary>
    /// Gets the server telemetry signals shipped by the .NET host: errors,
    /// logs, traces, and metrics by default.
    /// </summary>
    public BelemetryFeatures Features { get => configuredFeatures; set => configuredFeatures = value; }

    /// <summary>Backing store for <see cref="Features"/>.</summary>
    private BelemetryFeatures configuredFeatures =
        BelemetryFeatures.Errors | BelemetryFeatures.Logs |
        BelemetryFeatures.Traces | BelemetryFeatures.Metrics;
}
