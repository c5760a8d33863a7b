using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// When a project is scanned.
/// </summary>
public class ProjectScanSettingsDto
{
    public Guid ProjectId { get; set; }

    public bool ScanAfterDeployments { get; set; }

    public bool WeeklyScans { get; set; }

    public bool WeeklyEmail { get; set; }
}
