using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The availability of one month.
/// </summary>
public class ProjectSlaMonthDto
{
    public int Year { get; set; }

    public int Month { get; set; }

    public double? Availability { get; set; }
}
