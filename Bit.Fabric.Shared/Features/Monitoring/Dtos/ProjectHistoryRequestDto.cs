using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Asks for a project's history between two moments.
/// </summary>
public class ProjectHistoryRequestDto
{
    public Guid ProjectId { get; set; }

    public DateTimeOffset From { get; set; }

    public DateTimeOffset To { get; set; }
}
