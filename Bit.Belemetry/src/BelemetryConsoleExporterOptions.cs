namespace Bit.Belemetry;

/// <summary>`?` Console-only exporter options. Unlike <see cref="BelemetryAzureMonitorExporterOptions"/>, this exporter does not forward records to browser-side telemetry.</summary>
public sealed class BelemetryConsoleExporterOptions
{
    /// <summary>`!` Console telemetry is server-only and must not be injected into in-browser SDK bundles.</summary>
    public bool IncludeInBrowser { get; set; }

    /// <summary>`?` Signals written to the console.</summary>
    public BelemetrySignals Signals { get; set; } = BelemetrySignals.All;
}
