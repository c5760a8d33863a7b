namespace Bit.Belemetry;

/// <summary>
/// Only Reason has a setter; every other member keeps its initializer, so the Include flags stay
/// true and IncludeSnapshots stays false.
/// </summary>
public sealed class BelemetryDiagnosticCaptureOptions
{
    public string? Reason { get; set; }
    public string? Description { get; }
    public Exception? Exception { get; }

    public bool IncludeRecentActivity { get; } = true;
    public TimeSpan? Lookback { get; }

    public bool IncludeBrowserEvidence { get; } = true;
    public bool IncludeComponentContext { get; } = true;
    public bool IncludeSnapshots { get; }
    public IReadOnlyCollection<string>? SnapshotProviders { get; }
}
