using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// A part of the app as the public status page shows it, with its stretches of trouble.
/// </summary>
public class PublicComponentDto
{
    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public ProjectHealth State { get; set; }

    public PublicStretchDto[] Stretches { get; set; } = [];
}
