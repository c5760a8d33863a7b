/*
 * One health check of a project as sent to the client: its texts, category and icon, the latest
 * status and timing, when it was last verified, and its recent runs as ProjectCheckRoundDto
 * entries.
 */
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// One health check of a project, with its last result.
/// </summary>
public class ProjectCheckDto
{
    public string? Key { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    public string? About { get; set; }

    public string? Category { get; set; }

    public string? IconName { get; set; }

    public HealthCheckStatus Status { get; set; }

    public bool IsNotConfigured { get; set; }

    public int DurationMs { get; set; }

    public int? TimeoutMs { get; set; }

    public DateTimeOffset? Since { get; set; }

    public DateTimeOffset? VerifiedAt { get; set; }

    /// <summary>
    /// Recent runs, each with its time, status and optional duration.
    /// </summary>
    public ProjectCheckRoundDto[] Recent { get; set; } = [];
}
