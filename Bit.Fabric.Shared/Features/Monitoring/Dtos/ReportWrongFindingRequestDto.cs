using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Says a scan finding is wrong.
/// </summary>
public class ReportWrongFindingRequestDto
{
    public Guid FindingId { get; set; }
}
