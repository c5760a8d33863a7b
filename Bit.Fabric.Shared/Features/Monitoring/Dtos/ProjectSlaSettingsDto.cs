using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// How a project's availability is counted and what it promises.
/// </summary>
public class ProjectSlaSettingsDto
{
    public Guid ProjectId { get; set; }

    public double TargetPercent { get; set; } = 99.9;

    public double PartialWeight { get; set; } = 0.5;

    public double DegradedWeight { get; set; } = 0.25;

    public ProjectSlaCreditDto[] Credits { get; set; } = [];
}
