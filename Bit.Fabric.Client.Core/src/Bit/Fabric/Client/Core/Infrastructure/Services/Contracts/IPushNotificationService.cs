/*
 * The contract for a device's push notification subscription. Each host supplies its own
 * implementation, and every member takes a cancellation token.
 */
using Bit.Fabric.Shared.Features.PushNotification;

namespace Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;

/// <summary>
/// Subscribes this device to push notifications.
/// </summary>
public interface IPushNotificationService
{
    Task<bool> IsAvailable(CancellationToken cancellationToken);

    Task RequestPermission(CancellationToken cancellationToken);

    /// <summary>
    /// Nullable, so a call may yield no subscription.
    /// </summary>
    Task<PushNotificationSubscriptionDto?> GetSubscription(CancellationToken cancellationToken);

    Task Subscribe(CancellationToken cancellationToken);

    Task Unsubscribe(CancellationToken cancellationToken);
}
