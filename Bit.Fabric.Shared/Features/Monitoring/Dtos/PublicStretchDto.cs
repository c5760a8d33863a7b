using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A stretch of time in which a component was not healthy (To null while ongoing).
/// </summary>
public class PublicStretchDto
{
    public DateTimeOffset From { get; set; }

    public DateTimeOffset? To { get; set; }

    public ProjectHealth Impact { get; set; }
}
