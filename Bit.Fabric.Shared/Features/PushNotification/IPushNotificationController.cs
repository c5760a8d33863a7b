using Microsoft.AspNetCore.Mvc;

namespace Bit.Fabric.Shared.Features.PushNotification;

/// <summary>
/// Web push notifications of the devices of the user. Called at api/v1/PushNotification/{Action}.
/// </summary>
public interface IPushNotificationController : IAppController
{
    Task TestPushNotificationSetup(PushNotificationSubscriptionDto subscription, CancellationToken cancellationToken);
}
