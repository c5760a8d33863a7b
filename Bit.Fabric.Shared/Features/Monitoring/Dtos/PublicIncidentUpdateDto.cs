using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// An update of an incident in the reader's language (IsFallback when in the page's main language instead).
/// </summary>
public class PublicIncidentUpdateDto
{
    public ProjectIncidentPhase Phase { get; set; }

    public string? Text { get; set; }

    public bool IsFallback { get; set; }

    public DateTimeOffset At { get; set; }
}
