using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Asks for the SLA report of a month (the current one when Year/Month are left out).
/// </summary>
public class ProjectSlaRequestDto
{
    public Guid ProjectId { get; set; }

    public int? Year { get; set; }

    public int? Month { get; set; }
}
