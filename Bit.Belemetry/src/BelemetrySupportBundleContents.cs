namespace Bit.Belemetry;

/// <summary>
/// A parsed live-capture bundle.
/// </summary>
public sealed class BelemetrySupportBundleContents
{
    /// <summary>
    /// True only when the bundle schema, evidence parts, and retained-log signatures all validated.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Validation failures.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Non-fatal validation warnings.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Support-bundle schema version.
    /// </summary>
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Unique capture identifier.
    /// </summary>
    public string? CaptureId { get; init; }

    /// <summary>
    /// Bundle creation time declared in the manifest.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// Belemetry package that emitted the bundle.
    /// </summary>
    public string? Generator { get; init; }

    /// <summary>
    /// Deterministic structured issue report generated from the retained consent-time events.
    /// </summary>
    public BelemetryIssueReport? Report { get; init; }

    /// <summary>
    /// Human-readable support summary matching <see cref="Report"/>.
    /// </summary>
    public string? ReportMarkdown { get; init; }

    /// <summary>
    /// Retained consent-time diagnostic events.
    /// </summary>
    public IReadOnlyList<BelemetryDiagnosticEvent> Events { get; init; } = Array.Empty<BelemetryDiagnosticEvent>();

    /// <summary>
    /// Exception events organised by stack-trace fingerprint and trace id.
    /// </summary>
    public IReadOnlyList<BelemetryExceptionGroup> ExceptionGroups { get; init; } = Array.Empty<BelemetryExceptionGroup>();

    /// <summary>
    /// Evidence referenced by the profile but absent from the archive.
    /// </summary>
    public IReadOnlyList<string> MissingEvidence { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Archive member names and uncompressed byte lengths.
    /// </summary>
    public IReadOnlyDictionary<string, long> Files { get; init; } = new Dictionary<string, long>();

    /// <summary>
    /// Builds a failed result carrying one error; every other member keeps its default, so IsValid
    /// stays false and the collections stay empty rather than null.
    /// </summary>
    internal static BelemetrySupportBundleContents Invalid(string error)
    {
        return new BelemetrySupportBundleContents
        {
            Errors = [error],
        };
    }

    /// <summary>
    /// Uses the caller's list as Errors without copying it, so the caller must not change that list
    /// after this call.
    /// </summary>
    internal static BelemetrySupportBundleContents Invalid(List<string> errors)
    {
        return new BelemetrySupportBundleContents
        {
            Errors = errors,
        };
    }
}
