using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// What happened to a project in a span of time.
/// </summary>
public class ProjectHistoryDto
{
    public DateTimeOffset WatchedSince { get; set; }

    public ProjectCheckDto[] Parts { get; set; } = [];

    public ProjectIncidentDto[] Incidents { get; set; } = [];

    public ProjectStartDto[] Starts { get; set; } = [];

    public ProjectHealthPeriodDto[] Periods { get; set; } = [];
}
