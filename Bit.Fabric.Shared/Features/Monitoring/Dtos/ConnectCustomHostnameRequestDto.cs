using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Serves a project's status page under the user's own host name.
/// </summary>
public class ConnectCustomHostnameRequestDto
{
    public Guid ProjectId { get; set; }

    public string Hostname { get; set; } = "";
}
