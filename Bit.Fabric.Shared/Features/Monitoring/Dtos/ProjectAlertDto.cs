using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// One alert sent (or not) for an incident.
/// </summary>
public class ProjectAlertDto
{
    public ProjectAlertChannel Channel { get; set; }

    public string? Target { get; set; }

    public bool Succeeded { get; set; }

    public DateTimeOffset SentAt { get; set; }

    public ProjectAlertProblem? Problem { get; set; }

    public int? ProblemStatusCode { get; set; }
}
