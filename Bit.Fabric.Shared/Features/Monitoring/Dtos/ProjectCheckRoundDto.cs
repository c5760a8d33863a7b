using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// One run of a health check.
/// </summary>
public class ProjectCheckRoundDto
{
    public DateTimeOffset At { get; set; }

    public HealthCheckStatus Status { get; set; }

    public int? DurationMs { get; set; }
}
