namespace Bit.Fabric.Shared.Features.PushNotification;

/// <summary>
/// A device's web push subscription.
/// </summary>
public class PushNotificationSubscriptionDto
{
    public string? DeviceId { get; set; }

    public string? Platform { get; set; }

    public string? Endpoint { get; set; }

    public string? P256dh { get; set; }

    public string? Auth { get; set; }
}
