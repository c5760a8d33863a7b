using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Posts an update on an incident.
/// </summary>
public class ProjectIncidentUpdateRequestDto
{
    public Guid IncidentId { get; set; }

    public int Version { get; set; }

    public ProjectIncidentPhase Phase { get; set; }

    public string? Text { get; set; }
}
