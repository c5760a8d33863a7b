using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A span in which a part of the project was not healthy.
/// </summary>
public class ProjectHealthPeriodDto
{
    public string? Part { get; set; }

    public ProjectHealth Health { get; set; }

    public string? CheckKey { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    public HealthCheckStatus Status { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }
}
