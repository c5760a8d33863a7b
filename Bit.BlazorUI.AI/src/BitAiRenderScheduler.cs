using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// Throttles a component's state refresh so a burst of stream/tool updates collapses
/// into one render instead of one render per update.
/// </summary>
/// <remarks>
/// <para>
/// An agent run fires an update per token, per tool transition and per data part, so
/// rendering on each of them makes a fast run thousands of full renders.
/// </para>
/// <para>
/// <b>Trailing edge, not leading edge.</b> The first <see cref="Request"/> only arms a
/// timer; the state is read when the flush actually runs, so every update since the last
/// render is included in it.
/// </para>
/// <para>
/// <b>Everything the timer can observe runs under a lock.</b>
/// </para>
/// </remarks>
public sealed class BitAiRenderScheduler : IAsyncDisposable
{
    /// <summary>
    /// The window a burst of updates collapses into. Short enough that input still
    /// feels immediate, long enough that a token stream of hundreds per second is
    /// one render rather than hundreds.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(50);

    private readonly Func<Task> _flush;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Replaced on every schedule. Cancelling it invalidates the delay that is pending at that
    /// moment.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set while a delay is armed, to keep a second timer from being started.
    /// </summary>
    private bool _scheduled;
    /// <summary>
    /// Set while _flush runs, so requests in that time are deferred rather than overlapping it.
    /// </summary>
    private bool _flushing;
    /// <summary>
    /// Records that a request arrived during a window or a flush and still needs a render.
    /// </summary>
    private bool _dirty;
    private bool _disposed;
    private readonly object _gate = new();

    public BitAiRenderScheduler(Func<Task> flush, TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(flush);

        _flush = flush;
        _interval = interval ?? DefaultInterval;
    }

    /// <summary>
    /// How many flushes have run.
    /// </summary>
    public int RenderCount { get; private set; }

    /// <summary>
    /// How many <see cref="Request"/> calls were absorbed into a pending flush rather
    /// than arming one.
    /// </summary>
    public int CoalescedCount { get; private set; }

    /// <summary>
    /// Asks for a flush. The first request per window arms it; later ones before it
    /// runs only mark the window dirty.
    /// </summary>
    public void Request()
    {
        CancellationToken token;

        lock (_gate)
        {
            if (_disposed) return;

            // Either a timer is armed or a flush is running, so this request rides on it and needs
            // no new timer.
            if (_scheduled || _flushing)
            {
                _dirty = true;
                CoalescedCount++;
                return;
            }

            token = ScheduleLocked();
        }

        // Started outside the lock and not awaited; RunAsync catches its own failures.
        _ = RunAsync(token);
    }

    /// <summary>
    /// Cancels the timer and runs a flush now.
    /// </summary>
    public async Task FlushAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;

            // The cancelled timer's RunAsync sees the token and exits, so this flush is not
            // followed by a duplicate.
            _cts?.Cancel();
            _scheduled = false;
        }

        // When a flush is already running, this call only marks the state dirty and returns, and
        // the running flush re-arms a window.
        await InvokeFlushAsync().ConfigureAwait(false);
    }

    private CancellationToken ScheduleLocked()
    {
        _scheduled = true;
        // The previous source is disposed here. Its RunAsync only checks the token it already
        // copied, and that token still reports cancellation after disposal.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        return _cts.Token;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // With a token cancelled before this point, the delay ends at once with
            // OperationCanceledException.
            await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_gate)
        {
            // Checked again under the lock, because cancellation or disposal can land between the
            // delay ending and this point.
            if (_disposed || cancellationToken.IsCancellationRequested) return;
            _scheduled = false;
        }

        // A faulted flush here must not surface as an unobserved task exception.
        // The next request re-arms the window.
        try
        {
            await InvokeFlushAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private async Task InvokeFlushAsync()
    {
        lock (_gate)
        {
            // After disposal _flush is never called, even if a request was pending.
            if (_disposed) return;

            if (_flushing)
            {
                _dirty = true;
                return;
            }

            _flushing = true;
            // Cleared before the flush so that only requests made during it count, and the flush
            // will read their state.
            _dirty = false;
        }

        try
        {
            // Counted before the await, so a flush that throws still counts as a render.
            RenderCount++;
            await _flush().ConfigureAwait(false);
        }
        finally
        {
            // Computed under the lock but started outside it, so RunAsync never begins while _gate
            // is held.
            CancellationToken? rearm = null;

            lock (_gate)
            {
                _flushing = false;

                // Something asked while this flush ran; arm another window so that
                // request is not dropped.
                if (_dirty && !_scheduled && !_disposed)
                {
                    _dirty = false;
                    rearm = ScheduleLocked();
                }
            }

            if (rearm is { } token)
            {
                _ = RunAsync(token);
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;

            _disposed = true;
            // Stops a pending delay so no flush runs after disposal. A flush already in progress
            // is not awaited.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }
}
