using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A span in which a part of the project was not healthy.
/// </summary>
public class ProjectHealthPeriodDto
{
    public string? Part { get; set; }

    public ProjectHealth Health { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }
}
