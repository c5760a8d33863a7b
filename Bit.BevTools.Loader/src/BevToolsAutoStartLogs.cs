using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace Bit.BevTools;

// This host's held circuit logs, and the one place that decides how many circuits may hold some at
// once.
internal sealed class BevToolsAutoStartLogs
{
    private const int ModeUndecided = 0;
    private const int ModeNone = 1;
    private const int ModeSession = 2;
    private const int ModeScope = 3;

    /// <summary>
    /// The buffer of each circuit's dispatcher, keyed by its synchronization context.
    /// </summary>
    private readonly ConditionalWeakTable<SynchronizationContext, BevToolsAutoStartLogBuffer> _scopes = [];

    private readonly List<BevToolsAutoStartLogBuffer> _holders = [];

    // `int` and volatile rather than an enum: `Current`/`NoteScope` read this on every logged event,
    // on whatever thread the logging calls run on, while `Resolve` decides it once.
    private int _mode = ModeUndecided;
    private bool _providerCreated;
    private bool _readsValues;

    // Counted rather than looked up: the entries all buffers hold together.
    private int _held;

    // Guarded by `_scopes` alone: created once in `Resolve` and never replaced.
    private BevToolsAutoStartLogBuffer? _process;
    private string _reason = "";

    public BevToolsAutoStartLogs(BevToolsLoaderContext context) => Context = context;

    public BevToolsLoaderContext Context
    {
        get;
    }

    /// <summary>
    /// Decides once, for the life of the host, where captured logs are kept and whether values are
    /// read.
    /// </summary>
    public void Resolve(
        IServiceProvider services
    )
    {
        // Cheap early exit; the work below may run more than once on racing threads, and only the
        // first to take the lock publishes its result.
        if (Volatile.Read(ref _mode) != ModeUndecided)
        {
            return;
        }

        int mode;
        string reason;
        var readsValues = false;
        BevToolsAutoStartLogBuffer? process = null;

        try
        {
            if (!Context.IsMultiUserHost)
            {
                // One user: one buffer for the whole process.
                mode = ModeSession;
                reason = "in this process, which serves one user";
                readsValues = true;
                // Made outside the lock and thrown away if another thread publishes first.
                process = new BevToolsAutoStartLogBuffer(Context.Options.MaxLogs, "in this process", null);
            }
            else if (Context.ResolveAttach(services).CanBeAttached)
            {
                // Per circuit. Values are read only in Development.
                readsValues = services.GetService<IHostEnvironment>()?.IsDevelopment() == true;
                reason = "per circuit, of what was written on its dispatcher" + (readsValues
                    ? ""
                    : ", as names and types only, since a session attached outside Development reads no values");
                mode = ModeScope;
            }
            else
            {
                // The fail-safe: nothing is kept from before an attach.
                mode = ModeNone;
                reason =
                    "this process serves many users and BevToolsLoaderOptions does not let BevTools be attached here (it takes Development, or AllowInMultiUserHost with Authorize)," +
                    " so nothing was kept before an attach; a session the app attaches itself (BevToolsOptions.Enabled) records from its attach on";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This must not be able to fail a service resolution or the capture-state read that asks
            // it. Nothing is kept.
            reason = $"deciding where to keep them failed ({ex.GetType().Name}: {ex.Message})";
            mode = ModeNone;
        }

        lock (_scopes)
        {
            // Another thread decided first; its decision stands and this one is dropped.
            if (_mode != ModeUndecided)
            {
                return;
            }

            _process = process;
            _reason = reason;
            _readsValues = readsValues;

            // Written last, so readers that see the mode decided find `_process`, `_reason` and
            // `_readsValues` already set.
            Volatile.Write(ref _mode, mode);
        }
    }

    /// <summary>
    /// Records that the app's logger factory created this capture's logger provider.
    /// </summary>
    internal void ProviderCreated() => Volatile.Write(ref _providerCreated, true);

    /// <summary>
    /// Whether a capture open right now would keep the app's object values rather than their names
    /// and types.
    /// </summary>
    public bool ReadsValues => Volatile.Read(ref _mode) != ModeUndecided && _readsValues;

    /// <summary>
    /// Whether capture is per circuit.
    /// </summary>
    public bool KeepsPerScope(
        IServiceProvider services
    )
    {
        Resolve(services);
        return Volatile.Read(ref _mode) == ModeScope;
    }

    /// <summary>
    /// Whether captures are open right now, which is what lets the provider stay off general
    /// traffic.
    /// </summary>
    public bool IsCapturing
    {
        get
        {
            switch (Volatile.Read(ref _mode))
            {
                case ModeSession:
                    var process = _process;
                    // Once the process buffer is taken, this turns false, and the provider is off
                    // general traffic for good.
                    return process is { IsTaken: false };
                case ModeScope:
                    // Always true here: whether this dispatcher has a buffer is only known once
                    // `Current` looks it up.
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// The buffer a capture logged now belongs in, or `null` where there is none.
    /// </summary>
    public BevToolsAutoStartLogBuffer? Current()
    {
        switch (Volatile.Read(ref _mode))
        {
            case ModeSession:
                var process = _process;
                return process is { IsTaken: false }
                    ? process
                    : null;

            case ModeScope:
                var context = SynchronizationContext.Current;
                return context != null
                       && _scopes.TryGetValue(context, out var buffer)
                       && !buffer.IsTaken
                    ? buffer
                    : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// The buffer a newly created scope belongs in, after making sure there is one to belong to.
    /// </summary>
    /// <remarks>
    /// Keyed on the current synchronization context; without one, nothing can be attributed and
    /// `whyNone` says so.
    /// </remarks>
    public BevToolsAutoStartLogBuffer? NoteScope(
        IServiceProvider scopeServices,
        out string? whyNone
    )
    {
        whyNone = null;
        Resolve(scopeServices);
        if (Volatile.Read(ref _mode) != ModeScope)
        {
            return null;
        }

        var context = SynchronizationContext.Current;
        if (context == null)
        {
            whyNone =
                "this scope created its first component without a synchronization context, so what it logged could not be told apart from other circuits'";
            return null;
        }

        lock (_scopes)
        {
            // A context whose buffer still joins is shared by every scope created on it.
            if (_scopes.TryGetValue(context, out var existing) && existing.Join())
            {
                return existing;
            }

            // A buffer that cannot be joined is replaced by a fresh one for this context.
            var buffer = new BevToolsAutoStartLogBuffer(
                Context.Options.MaxLogs,
                "on this circuit's dispatcher",
                this);
            // `ConditionalWeakTable` keys weakly, so a buffer goes once its dispatcher's context
            // is collected.
            _scopes.AddOrUpdate(context, buffer);
            return buffer;
        }
    }

    /// <summary>
    /// Reserves room for one more entry in `requester`, taking it from the buffer holding the most
    /// when all buffers together are at their limit.
    /// </summary>
    internal bool TryReserve(
        BevToolsAutoStartLogBuffer requester
    )
    {
        // All buffers together hold at most ten times `MaxLogs`: with `MaxLogs` 500, 5000 entries.
        // `long` keeps the product from overflowing.
        var limit = Math.Max(1, Context.Options.MaxLogs) * 10L;

        while (true)
        {
            var held = Volatile.Read(ref _held);
            if (held >= limit)
            {
                break;
            }

            // Retried until the count moves without interference, so the limit is never passed by
            // racing reservations.
            if (Interlocked.CompareExchange(ref _held, held + 1, held) == held)
            {
                Track(requester);
                return true;
            }
        }

        BevToolsAutoStartLogBuffer? largest = null;
        lock (_holders)
        {
            foreach (var holder in _holders)
            {
                // Only a buffer holding more than the requester may give up an entry, so room
                // moves toward the buffers holding less and no buffer takes from itself.
                if (!ReferenceEquals(holder, requester) && holder.Held > (largest?.Held ?? 0))
                {
                    largest = holder;
                }
            }
        }

        // Taken from the largest, so `_held` stays the same: one entry leaves it and one enters
        // the requester.
        if (largest == null || largest.Held <= requester.Held || !largest.GiveUpOldest())
        {
            return false;
        }

        Track(requester);
        return true;
    }

    private void Track(
        BevToolsAutoStartLogBuffer buffer
    )
    {
        lock (_holders)
        {
            // A taken buffer is never tracked again, so it cannot be chosen to give up entries.
            if (!buffer.Tracked && !buffer.IsTaken)
            {
                buffer.Tracked = true;
                _holders.Add(buffer);
            }
        }
    }

    internal void Forget(
        BevToolsAutoStartLogBuffer buffer
    )
    {
        lock (_holders)
        {
            if (buffer.Tracked)
            {
                buffer.Tracked = false;
                _holders.Remove(buffer);
            }
        }
    }

    internal void Release(
        int entries
    )
    {
        Interlocked.Add(ref _held, -entries);
    }

    /// <summary>
    /// Takes what this circuit's dispatcher logged, for the session that just attached to it.
    /// </summary>
    public BevToolsAutoStartLogEntry[]? Take(
        IServiceProvider scopeServices,
        out BevToolsAutoStartLogBuffer buffer,
        out int[] counts,
        out string whyNone
    )
    {
        Resolve(scopeServices);

        counts = [];
        buffer = null!;

        // Where something is captured, the app's logger factory must have created this provider.
        if (Volatile.Read(ref _mode) is ModeSession or ModeScope)
        {
            if (!Volatile.Read(ref _providerCreated))
            {
                // Asking for the factory builds it, and with it this provider, when nothing has
                // asked yet; the flag is then read again.
                if (scopeServices.GetService(typeof(Microsoft.Extensions.Logging.ILoggerFactory)) == null ||
                    !Volatile.Read(ref _providerCreated))
                {
                    whyNone =
                        "the app's logger factory never created Bit.BevTools.Loader's logger provider" +
                        " (a call such as ILoggingBuilder.ClearProviders() after AddBitBevToolsLoaderServices removed it), so nothing was captured";
                    return null;
                }
            }
        }

        BevToolsActivatorHook? hook = null;

        buffer = Volatile.Read(ref _mode) switch
        {
            ModeSession => _process!,
            ModeScope => (hook = scopeServices.GetService(typeof(BevToolsActivatorHook)) as BevToolsActivatorHook)
                         ?.AutoStartLogs!,
            _ => null!
        };

        if (buffer == null)
        {
            whyNone = Volatile.Read(ref _mode) == ModeScope
                ? hook?.AutoStartLogsGap
                  ?? "this circuit's components were not created through Bit.BevTools.Loader's activator hook (an IComponentActivator registered after AddBitBevToolsLoaderServices replaced it), so what was logged on its dispatcher could not be told apart from other circuits'"
                : _reason;

            return null;
        }

        // Only the first take succeeds; later ones get `null` and the owner's text in `whyNone`.
        var snapshot = buffer.Take(out counts);
        if (snapshot == null)
        {
            whyNone = $"they were handed to the first session attached {buffer.Owner}";
            return null;
        }

        whyNone = "";
        return snapshot;
    }
}
