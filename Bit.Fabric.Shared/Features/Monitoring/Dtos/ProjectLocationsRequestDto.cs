using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Sets the places a project is checked from.
/// </summary>
public class ProjectLocationsRequestDto
{
    public Guid ProjectId { get; set; }

    public string[] Locations { get; set; } = [];
}
