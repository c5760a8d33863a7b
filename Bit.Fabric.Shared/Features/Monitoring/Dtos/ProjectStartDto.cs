using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A start of the project's server (e.g. after a deploy).
/// </summary>
public class ProjectStartDto
{
    public DateTimeOffset At { get; set; }

    public string? ApplicationVersion { get; set; }

    public bool IsDeploy { get; set; }
}
