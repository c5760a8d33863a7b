using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The bars of one check (from one region).
/// </summary>
public class ProjectPerformanceSeriesDto
{
    public string Key { get; set; } = "";

    public string? Region { get; set; }

    public ProjectPerformancePointDto[] Points { get; set; } = [];
}
