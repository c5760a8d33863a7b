/*
 * An incident as shown to users: title, impact, start and end, acknowledgement, a link to a
 * deployment or maintenance, the titles of its checks, the alerts sent for it and the updates
 * posted on it.
 */
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// An incident of a project: from its start until it ended (EndedAt null while ongoing).
/// </summary>
public class ProjectIncidentDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// ProjectIncidentUpdateRequestDto carries a Version alongside the IncidentId.
    /// </summary>
    public int Version { get; set; }

    public string? Title { get; set; }

    public ProjectHealth Impact { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }

    public DateTimeOffset? AcknowledgedAt { get; set; }

    public string? AcknowledgedBy { get; set; }

    public DateTimeOffset? AfterDeployAt { get; set; }

    public bool DuringMaintenance { get; set; }

    public string? AgentPrompt { get; set; }

    public string[] CheckTitles { get; set; } = [];

    public ProjectAlertDto[] Alerts { get; set; } = [];

    public ProjectIncidentUpdateDto[] Updates { get; set; } = [];
}
