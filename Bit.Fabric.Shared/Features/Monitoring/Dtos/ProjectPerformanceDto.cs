using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The performance of a project: one series of bars per check, and the starts of its server.
/// </summary>
public class ProjectPerformanceDto
{
    public int StepMinutes { get; set; }

    public ProjectPerformanceSeriesDto[] Series { get; set; } = [];

    public ProjectStartDto[] Starts { get; set; } = [];
}
