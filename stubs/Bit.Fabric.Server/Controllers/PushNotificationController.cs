using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.PushNotification;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// Web push of the user's devices. The stand-in sends no push: it checks that the subscription is whole.
/// </summary>
[Authorize]
public class PushNotificationController : AppControllerBase, IPushNotificationController
{
    [HttpPost]
    public Task TestPushNotificationSetup(PushNotificationSubscriptionDto subscription, CancellationToken cancellationToken)
    {
        EnsureWhole(subscription);
        return Task.CompletedTask;
    }

    public static void EnsureWhole(PushNotificationSubscriptionDto subscription)
    {
        if (string.IsNullOrEmpty(subscription.Endpoint) || string.IsNullOrEmpty(subscription.P256dh) || string.IsNullOrEmpty(subscription.Auth))
            throw new KnownException("The push subscription is incomplete.");
    }
}
