/*
 * Request to add a maintenance window to a project, running from StartsAt to EndsAt, optionally
 * repeating every week.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Adds a maintenance window.
/// </summary>
public class MaintenanceWindowRequestDto
{
    public Guid ProjectId { get; set; }

    public string? Title { get; set; }

    public DateTimeOffset StartsAt { get; set; }

    public DateTimeOffset EndsAt { get; set; }

    public bool RepeatsWeekly { get; set; }
}
