using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The latest scan of one kind, as the project card shows it.
/// </summary>
public class ProjectScanSummaryDto
{
    public ProjectScanKind Kind { get; set; }

    public bool IsRunning { get; set; }

    public DateTimeOffset? FinishedAt { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public ProjectScanOutcome? Outcome { get; set; }

    public ProjectScanVerdict? Verdict { get; set; }

    public int? Score { get; set; }

    public string? Grade { get; set; }

    public ProjectScanFindingDto? TopFinding { get; set; }
}
