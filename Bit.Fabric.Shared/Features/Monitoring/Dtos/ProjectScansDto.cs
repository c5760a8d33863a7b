using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The scans tab of a project: the latest run of each kind and the runs waiting.
/// </summary>
public class ProjectScansDto
{
    public string? Address { get; set; }

    public DateTimeOffset? CanRunAgainAt { get; set; }

    public ProjectScanDto[] Latest { get; set; } = [];

    public ProjectScanDto[] Pending { get; set; } = [];

    public ProjectScanSettingsDto Settings { get; set; } = new();
}
