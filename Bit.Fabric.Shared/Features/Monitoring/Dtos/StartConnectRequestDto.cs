using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Starts linking the app at an address to Fabric: its owner approves in the browser.
/// </summary>
public class StartConnectRequestDto
{
    public string Address { get; set; } = "";

    public string? Name { get; set; }

    public int? LocalHttpPort { get; set; }

    public string? LocalHttpNonce { get; set; }
}
