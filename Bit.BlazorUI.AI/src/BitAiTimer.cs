/*
 * Runs at most one delayed or repeating callback at a time, handing each callback to the supplied
 * dispatcher. After and Every both go through Start, which cancels the previous run before making
 * a fresh token source, so scheduling again replaces the old schedule. Cancel, Dispose and
 * RunAsync share the one token field, and once disposed, new scheduling is ignored.
 */
namespace Bit.BlazorUI;

/// <summary>
/// Timer primitive for AI presentation tasks; callbacks run through the supplied dispatcher.
/// </summary>
internal sealed class BitAiTimer : IDisposable
{
    private readonly Func<Action, Task> _dispatch;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public BitAiTimer (Func<Action, Task> dispatch) => _dispatch = dispatch;

    public void After (TimeSpan delay, Action action) => Start(async token =>
    {
        await Task.Delay(delay, token);
        await DispatchAsync(action, token);
    });

    public void Every (TimeSpan interval, Action tick) => Start(async token =>
    {
        using var timer = new PeriodicTimer(interval);
        while (await timer.WaitForNextTickAsync(token))
        {
            await DispatchAsync(tick, token);
        }
    });

    public void Cancel ()
    {
        var current = _cts;
        if (current is not null)
        {
            // Cleared before cancelling so the run's finally block sees a different source and
            // does not dispose it a second time.
            _cts = null;
            current.Cancel();
            current.Dispose();
        }
    }

    public void Dispose ()
    {
        _disposed = true;
        Cancel();
    }

    private void Start (Func<CancellationToken, Task> run)
    {
        // Cancelling first means a second After or Every call replaces the pending one instead of
        // running alongside it.
        Cancel();
        if (_disposed)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = RunAsync(run, cts);
    }

    private async Task RunAsync (Func<CancellationToken, Task> run, CancellationTokenSource cts)
    {
        try
        {
            await run(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Session changes and component disposal cancel the owning task.
        }
        catch (ObjectDisposedException)
        {
            // Blazor can dispose the owning component while renderer dispatch is in flight.
        }
        finally
        {
            // Only the run that still owns the current source disposes it; a replaced run's source
            // was already disposed by Cancel.
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
                cts.Dispose();
            }
        }
    }

    private Task DispatchAsync (Action action, CancellationToken token) => _dispatch(() =>
    {
        // Checked again inside the dispatched callback because cancellation can arrive after the
        // callback is queued but before the dispatcher runs it.
        if (!token.IsCancellationRequested)
        {
            action();
        }
    });
}
