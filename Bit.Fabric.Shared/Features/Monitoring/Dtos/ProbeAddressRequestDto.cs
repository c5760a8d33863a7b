using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Asks the server to look at an address.
/// </summary>
public class ProbeAddressRequestDto
{
    public string Address { get; set; } = "";
}
