namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

public class ProjectTeamMemberDto
{
}
