using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The alert routes of a project and the team members they may go to.
/// </summary>
public class ProjectAlertSettingsDto
{
    public Guid ProjectId { get; set; }

    public ProjectAlertRouteDto[] Routes { get; set; } = [];

    public ProjectTeamMemberDto[] Members { get; set; } = [];
}
