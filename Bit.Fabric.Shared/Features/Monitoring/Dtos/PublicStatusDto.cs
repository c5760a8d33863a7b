/*
 * Holds everything a project's public status page shows, as IPublicStatusController.Get returns it
 * for a slug and language: the overall state, components with their stretches, active and past
 * incidents, and maintenance windows.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The public status page of a project.
/// </summary>
public class PublicStatusDto
{
    public string? Name { get; set; }

    public Guid? IconId { get; set; }

    public string? AppAddress { get; set; }

    public string? SupportAddress { get; set; }

    public ProjectHealth State { get; set; }

    public bool InMaintenance { get; set; }

    public DateTimeOffset? CheckedAt { get; set; }

    public DateTimeOffset WatchedSince { get; set; }

    public int? MedianResponseMs { get; set; }

    /// <summary>
    /// These are the languages the page can be read in, and an update that lacks the reader's
    /// language comes with IsFallback set.
    /// </summary>
    public string[] Languages { get; set; } = [];

    public string? PushPublicKey { get; set; }

    public PublicComponentDto[] Components { get; set; } = [];

    public PublicIncidentDto[] Active { get; set; } = [];

    public PublicIncidentDto[] History { get; set; } = [];

    public PublicMaintenanceDto[] Maintenance { get; set; } = [];
}
