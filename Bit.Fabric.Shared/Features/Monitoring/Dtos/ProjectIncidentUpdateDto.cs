using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A note posted on an incident.
/// </summary>
public class ProjectIncidentUpdateDto
{
    public ProjectIncidentPhase Phase { get; set; }

    public string? Text { get; set; }

    public string? Author { get; set; }

    public DateTimeOffset At { get; set; }
}
