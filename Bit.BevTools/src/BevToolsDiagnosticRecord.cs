namespace Bit.BevTools;

/// <summary>
/// Mutable per-session record tracking a diagnostic's lifecycle (occurrence count, first
/// and last seen, dismissal state, associated timeline event). The persisted summary in
/// <c>ApplicationData.DiagnosticSummary</c> is built from these records.
/// </summary>
public sealed class BevToolsDiagnosticRecord
{
    /// <summary>
    /// Gets the underlying diagnostic payload.
    /// </summary>
    public required BevToolsDiagnostic Diagnostic { get; set; }

    /// <summary>
    /// Gets the timestamp of the first occurrence in this session.
    /// </summary>
    public DateTimeOffset FirstSeen { get; init; }

    /// <summary>
    /// Gets the timestamp of the most recent occurrence in this session.
    /// </summary>
    public DateTimeOffset LastSeen { get; set; }

    /// <summary>
    /// Gets a value indicating whether the user dismissed the diagnostic.
    /// </summary>
    public bool Dismissed { get; set; }

    /// <summary>
    /// Gets the associated timeline event identifier, or <c>0</c> when none exists.
    /// </summary>
    public long TimelineEventId { get; set; }

    /// <summary>
    /// Gets the highest severity recorded for this diagnostic in the session. It is internal, so it
    /// stays off the public surface, and it is stored apart from the settable Diagnostic payload,
    /// which can be replaced.
    /// </summary>
    internal BevToolsDiagnosticSeverity HighestSeverity { get; set; }
}
