using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Who is told about an incident, how, and after how many minutes (Step 0 first).
/// </summary>
public class ProjectAlertRouteDto
{
    public int Step { get; set; }

    public int DelayMinutes { get; set; }

    public ProjectAlertChannel Channel { get; set; }

    public Guid? UserId { get; set; }

    public string? UserName { get; set; }

    public string? Address { get; set; }

    public ProjectWebhookFormat? WebhookFormat { get; set; }
}
