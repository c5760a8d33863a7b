/*
 * An immutable description, set through init-only properties, of the service, build, host and
 * runtime behind a capture; only ServiceName is required.
 */
namespace Bit.Belemetry;

/// <summary>
/// What build, host and runtime produced a capture.
/// </summary>
public sealed class BelemetryReleaseInfo
{
    public required string ServiceName { get; init; }
    public string? ServiceVersion { get; init; }
    public string? ServiceNamespace { get; init; }
    public string? Environment { get; init; }
    public string? Commit { get; init; }
    public string? BuildId { get; init; }
    public string? ConfigurationVersion { get; init; }
    public BelemetryHostKind Host { get; init; }
    public string? Runtime { get; init; }
    public string? OperatingSystem { get; init; }
    public string? Architecture { get; init; }
    public string? SdkVersion { get; init; }
    /// <summary>
    /// Both maps start as empty dictionaries, so an instance built without them still enumerates as
    /// empty rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Browser { get; init; } = new Dictionary<string, string>();
}
