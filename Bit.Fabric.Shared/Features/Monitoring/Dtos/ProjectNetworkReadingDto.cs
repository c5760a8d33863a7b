using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// How fast the project answered from one place.
/// </summary>
public class ProjectNetworkReadingDto
{
    public string Location { get; set; } = "";

    public string? Colo { get; set; }

    public int? ResponseMs { get; set; }

    public DateTimeOffset At { get; set; }
}
