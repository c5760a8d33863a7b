using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Bit.Butil;

/// <summary>
/// One change of an observed element's visibility in the viewport.
/// </summary>
public class IntersectionObserverEntry
{
    public bool IsIntersecting { get; set; }

    public double IntersectionRatio { get; set; }

    public double Time { get; set; }
}

public static class ElementReferenceExtensions
{
    /// <summary>
    /// Calls <paramref name="callback"/> whenever the element enters or leaves the viewport, until
    /// the returned subscription is disposed.
    /// </summary>
    public static async Task<ButilSubscription> ObserveIntersection(this ElementReference element, IJSRuntime js, Action<IntersectionObserverEntry[]> callback)
    {
        var receiver = DotNetObjectReference.Create(new IntersectionReceiver(callback));
        var id = Guid.NewGuid().ToString("N");

        await ButilModule.InvokeVoid(js, "observeIntersection", id, element, receiver);

        return new ButilSubscription(async () =>
        {
            try
            {
                await ButilModule.InvokeVoid(js, "unobserveIntersection", id);
            }
            catch (JSDisconnectedException)
            {
            }
            receiver.Dispose();
        });
    }

    private class IntersectionReceiver(Action<IntersectionObserverEntry[]> callback)
    {
        [JSInvokable]
        public void OnIntersection(IntersectionObserverEntry[] entries) => callback(entries);
    }
}

/// <summary>
/// Ends a subscription to browser events when disposed.
/// </summary>
public class ButilSubscription(Func<ValueTask> unsubscribe) : IAsyncDisposable
{
    private Func<ValueTask>? unsubscribe = unsubscribe;

    public async ValueTask DisposeAsync()
    {
        var action = Interlocked.Exchange(ref unsubscribe, null);
        if (action is not null)
        {
            await action();
        }
    }
}
