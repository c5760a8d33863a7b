using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Completes the link with what the approval sent back.
/// </summary>
public class CompleteConnectRequestDto
{
    public string? State { get; set; }

    public string? Code { get; set; }

    public string? Error { get; set; }

    public string? Iss { get; set; }

    public string? TimeZoneId { get; set; }
}
