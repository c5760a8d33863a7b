namespace Bit.Belemetry;

/// <summary>
/// An <see cref="IBelemetryRequestStore"/> that keeps nothing in the browser tab: undelivered
/// requests are handed to the service worker over a JavaScript bridge. Nothing is loaded,
/// deleted or cleared here.
/// </summary>
internal sealed class BelemetryBrowserRequestStore(BelemetryBrowserBridgeRegistry registry) : IBelemetryRequestStore
{
    public async ValueTask SaveAsync(BelemetryHttpRequest request, CancellationToken cancellationToken)
    {
        // With no bridge registered yet, the request is dropped without error.
        if (registry.SendRequests is { } send)
        {
            await send([request]);
        }
    }

    /// <summary>
    /// Always empty: the service worker does its own resending.
    /// </summary>
    public ValueTask<IReadOnlyList<BelemetryHttpRequest>> LoadAsync(int max, CancellationToken cancellationToken) =>
        ValueTask.FromResult<IReadOnlyList<BelemetryHttpRequest>>([]);

    public ValueTask DeleteAsync(string id, CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public ValueTask ClearAsync() => ValueTask.CompletedTask;
}
