using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// How a project did on one day.
/// </summary>
public class ProjectDayDto
{
    public DateOnly Date { get; set; }

    public ProjectDayTone Tone { get; set; }

    public int DownMinutes { get; set; }

    public int DegradedMinutes { get; set; }
}
