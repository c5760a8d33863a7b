/*
 * A watched project as it appears in lists: its address and server, current health and connection
 * state, failing checks, latest timing figures, uptime, the last 30 days by day, any ongoing
 * incident, scan summaries and check locations.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A watched project as listed.
/// </summary>
public class ProjectDto
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? Address { get; set; }

    public string? ServerAddress { get; set; }

    public string? TemplateVersion { get; set; }

    public Guid? IconId { get; set; }

    public DateTimeOffset CreatedOn { get; set; }

    public ProjectHealth Health { get; set; }

    public ProjectConnectionStatus ConnectionStatus { get; set; }

    public string? ConnectionProblem { get; set; }

    /// <summary>
    /// The arrays in this class start empty rather than null.
    /// </summary>
    public string[] FailingChecks { get; set; } = [];

    public bool HasCacheWarning { get; set; }

    public DateTimeOffset? LastCheckedAt { get; set; }

    public int? MedianMs { get; set; }

    public int? P95Ms { get; set; }

    public double? Uptime30Days { get; set; }

    public int[] ResponseLast24Hours { get; set; } = [];

    /// <summary>
    /// Days, each with its tone and its minutes down and degraded.
    /// </summary>
    public ProjectDayDto[] Last30Days { get; set; } = [];

    /// <summary>The title of the incident going on now.</summary>
    public string? OngoingIncident { get; set; }

    public DateTimeOffset? OngoingIncidentSince { get; set; }

    public ProjectScanSummaryDto[] Scans { get; set; } = [];

    public string[] Locations { get; set; } = [];
}
