using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Names the project of a scans call.
/// </summary>
public class ProjectScanRequestDto
{
    public Guid ProjectId { get; set; }
}
