using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// What the server found at an address the user wants to watch.
/// </summary>
public class AddressProbeResultDto
{
    public AddressProbeOutcome Outcome { get; set; }

    public string Address { get; set; } = "";

    public string? ServerAddress { get; set; }

    public string? AppTitle { get; set; }

    public string? TemplateVersion { get; set; }

    public bool IsAlreadyAdded { get; set; }
}
