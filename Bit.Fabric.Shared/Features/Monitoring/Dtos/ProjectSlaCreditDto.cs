using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// The credit owed when availability falls below a level.
/// </summary>
public class ProjectSlaCreditDto
{
    public double BelowPercent { get; set; }

    public double CreditPercent { get; set; }
}
