using System.Collections.Generic;

namespace Bit.Belemetry;

/// <summary>
/// Build and configuration identity stamped on captured activities, enabling
/// error grouping and comparison of captures across releases.
/// </summary>
public sealed class BelemetryReleaseOptions
{
    /// <summary>
    /// The field is null unless assigned. A null commit leaves belemetry.release.commit without a
    /// value.
    /// </summary>
    private string? commit;
    /// <summary>
    /// The field is null unless assigned, which leaves belemetry.release.build_id empty.
    /// </summary>
    private string? buildId;
    /// <summary>
    /// The field is null unless assigned, which leaves belemetry.release.configuration_version
    /// empty.
    /// </summary>
    private string? configurationVersion;

    /// <summary>Gets the source control commit identifier (<c>belemetry.release.commit</c>).</summary>
    public string? Commit { get => commit; set => commit = value; }

    /// <summary>Gets the CI build identifier (<c>belemetry.release.build_id</c>).</summary>
    public string? BuildId { get => buildId; set => buildId = value; }

    /// <summary>Gets a configuration version (<c>belemetry.release.configuration_version</c>).</summary>
    public string? ConfigurationVersion { get => configurationVersion; set => configurationVersion = value; }

    /// <summary>Gets extra key-value metadata stamped alongside the typed properties.</summary>
    public Dictionary<string, string> Metadata { get; } = new();
}
