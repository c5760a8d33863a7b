using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A member of the project's team.
/// </summary>
public class ProjectTeamMemberDto
{
    public Guid UserId { get; set; }

    public string? Name { get; set; }

    public bool HasEmail { get; set; }

    public bool HasPhoneNumber { get; set; }
}
