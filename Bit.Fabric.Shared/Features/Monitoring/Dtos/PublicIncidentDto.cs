using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// An incident as the public status page shows it.
/// </summary>
public class PublicIncidentDto
{
    public Guid Id { get; set; }

    public ProjectIncidentKind Kind { get; set; }

    public string? Title { get; set; }

    public ProjectHealth Impact { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }

    public Guid[] ComponentIds { get; set; } = [];

    public PublicIncidentUpdateDto[] Updates { get; set; } = [];
}
