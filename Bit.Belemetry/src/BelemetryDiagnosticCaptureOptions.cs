namespace Bit.Belemetry;

/// <summary>
/// What one capture takes in. The Include flags default to true, except IncludeSnapshots.
/// </summary>
public sealed class BelemetryDiagnosticCaptureOptions
{
    public string? Reason { get; set; }
    public string? Description { get; init; }
    public Exception? Exception { get; init; }

    public bool IncludeRecentActivity { get; init; } = true;
    public TimeSpan? Lookback { get; init; }

    public bool IncludeBrowserEvidence { get; init; } = true;
    public bool IncludeComponentContext { get; init; } = true;
    public bool IncludeSnapshots { get; init; }
    public IReadOnlyCollection<string>? SnapshotProviders { get; init; }
}
