using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The availability of the app or of one of its parts in the month.
/// </summary>
public class ProjectSlaRowDto
{
    public string? Key { get; set; }

    public string? Title { get; set; }

    public double? Availability { get; set; }

    public double CountedMinutes { get; set; }

    public double DownMinutes { get; set; }

    public double DegradedMinutes { get; set; }

    public double PartialMinutes { get; set; }

    public double WeightedMinutes { get; set; }
}
