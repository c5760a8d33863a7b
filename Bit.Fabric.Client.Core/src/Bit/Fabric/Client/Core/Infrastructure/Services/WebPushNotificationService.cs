/*
 * Each member forwards to a function on the page's JavaScript App object and passes the
 * cancellation token along. What availability, permission and subscription mean therefore depends
 * on those scripts.
 */
using Microsoft.JSInterop;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Bit.Fabric.Shared.Features.PushNotification;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// Web push through the browser's service worker; unavailable where the page registered none.
/// </summary>
public class WebPushNotificationService(IJSRuntime jsRuntime) : IPushNotificationService
{
    public async Task<bool> IsAvailable(CancellationToken cancellationToken)
        => await jsRuntime.InvokeAsync<bool>("App.isPushAvailable", cancellationToken);

    /// <summary>
    /// The permission string the script returns is discarded. The call only waits until the prompt
    /// is settled.
    /// </summary>
    public async Task RequestPermission(CancellationToken cancellationToken)
        => await jsRuntime.InvokeAsync<string>("App.requestNotificationPermission", cancellationToken);

    /// <summary>
    /// The result is deserialized from the script's return value, and a JavaScript null gives null.
    /// </summary>
    public async Task<PushNotificationSubscriptionDto?> GetSubscription(CancellationToken cancellationToken)
        => await jsRuntime.InvokeAsync<PushNotificationSubscriptionDto?>("App.getPushSubscription", cancellationToken);

    /// <summary>
    /// Unsubscribe below mirrors this call. Neither returns a value, so a failure shows only as a
    /// JavaScript exception.
    /// </summary>
    public async Task Subscribe(CancellationToken cancellationToken)
        => await jsRuntime.InvokeVoidAsync("App.subscribePush", cancellationToken);

    public async Task Unsubscribe(CancellationToken cancellationToken)
        => await jsRuntime.InvokeVoidAsync("App.unsubscribePush", cancellationToken);
}
