using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A planned maintenance of a project; incidents in it alert nobody.
/// </summary>
public class ProjectMaintenanceWindowDto
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public Guid ProjectId { get; set; }

    public string? Title { get; set; }

    public DateTimeOffset StartsAt { get; set; }

    public DateTimeOffset EndsAt { get; set; }

    public bool RepeatsWeekly { get; set; }

    public double Minutes { get; set; }
}
