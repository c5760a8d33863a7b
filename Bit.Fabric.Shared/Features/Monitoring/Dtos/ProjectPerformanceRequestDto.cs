using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Asks for the performance of a project in a span, in bars of StepMinutes.
/// </summary>
public class ProjectPerformanceRequestDto
{
    public Guid ProjectId { get; set; }

    public DateTimeOffset From { get; set; }

    public DateTimeOffset To { get; set; }

    public int StepMinutes { get; set; }
}
