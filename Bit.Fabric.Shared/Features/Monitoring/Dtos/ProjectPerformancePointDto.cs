using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The checks of one bar of the performance chart.
/// </summary>
public class ProjectPerformancePointDto
{
    public DateTimeOffset Start { get; set; }

    public int Count { get; set; }

    public int Failed { get; set; }

    public int Degraded { get; set; }

    public int? AverageMs { get; set; }

    public int? MaxMs { get; set; }
}
