/*
 * One scan run of a project: kind and trigger, the app version scanned, request, start, finish and
 * expiry times, outcome, verdict, score and grade, three counts, findings and pages.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// One scan run of a project.
/// </summary>
public class ProjectScanDto
{
    public Guid Id { get; set; }

    public ProjectScanKind Kind { get; set; }

    public ProjectScanTrigger Trigger { get; set; }

    public string? ApplicationVersion { get; set; }

    public DateTimeOffset RequestedAt { get; set; }

    /// <summary>
    /// Unlike RequestedAt, these times and the results below may be null.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? FinishedAt { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public ProjectScanOutcome? Outcome { get; set; }

    public ProjectScanVerdict? Verdict { get; set; }

    public int? Score { get; set; }

    public string? Grade { get; set; }

    public int UrgentCount { get; set; }

    public int ImportantCount { get; set; }

    public int ImprovementCount { get; set; }

    public ProjectScanFindingDto[] Findings { get; set; } = [];

    public ProjectScanPageDto[] Pages { get; set; } = [];
}
