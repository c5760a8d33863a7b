using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// When a project is scanned.
/// </summary>
public class ProjectScanSettingsDto
{
    public Guid ProjectId { get; set; }
}
