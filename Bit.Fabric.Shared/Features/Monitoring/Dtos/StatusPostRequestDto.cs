using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Posts an incident, notice or announcement (or an update of one) on the status page.
/// </summary>
public class StatusPostRequestDto
{
    public Guid ProjectId { get; set; }

    public Guid? IncidentId { get; set; }

    public int Version { get; set; }

    public ProjectIncidentKind Kind { get; set; }

    public ProjectIncidentPhase Phase { get; set; }

    public ProjectHealth Impact { get; set; }

    public Dictionary<string, string> Title { get; set; } = [];

    public Dictionary<string, string> Text { get; set; } = [];

    public Guid[] ComponentIds { get; set; } = [];

    public bool NotifiesFollowers { get; set; }
}
