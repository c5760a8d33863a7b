using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Where the user approves the link.
/// </summary>
public class StartConnectResponseDto
{
    public string AuthorizeUrl { get; set; } = "";
}
