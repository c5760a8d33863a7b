/*
 * Wraps a browser-side JavaScript module for onboarding tours and exposes its calls as async .NET
 * methods. The module is imported lazily, once, behind a semaphore. A DotNetObjectReference to
 * this instance goes to the module on attach, on storage watching and on import, so the module can
 * call the JSInvokable methods. Those callbacks are routed by session id to registered handlers.
 * Step-related callbacks also carry an activation number, so stale events from earlier activations
 * are dropped. Disposal clears all local state and uses interlocked swaps so that exactly one path
 * releases the module and the .NET reference.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace Bit.Bonboarding;

internal sealed class BonboardingInterop(
    IJSRuntime js,
    IOptions<BonboardingOptions> options,
    ILogger<BonboardingInterop> logger) : IBonboardingInterop, IAsyncDisposable, IDisposable
{
    private readonly IJSRuntime _js = js;
    private readonly BonboardingOptions _options = options.Value;
    private readonly ILogger<BonboardingInterop> _logger = logger;
    /// <summary>
    /// Handlers keyed by session id with ordinal comparison; Dispatch silently drops callbacks for
    /// sessions not present here.
    /// </summary>
    private readonly ConcurrentDictionary<string, IBonboardingInteropCallbacks> _callbacks = new(StringComparer.Ordinal);

    /// <summary>
    /// Latest activation number per session. A step callback passes IsCurrent only if it carries
    /// exactly this number.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _activations = new(StringComparer.Ordinal);
    /// <summary>
    /// Counter shared by all sessions and bumped with Interlocked.Increment, so the first
    /// activation gets 1 and numbers never repeat within an instance.
    /// </summary>
    private long _activationSource;
    /// <summary>
    /// Lets only one import run at a time, so concurrent first callers share a single module
    /// instead of importing twice.
    /// </summary>
    private readonly SemaphoreSlim _importGate = new(initialCount: 1, maxCount: 1);
    private IJSObjectReference? _module;
    /// <summary>
    /// Created together with the module and handed to JavaScript so it can invoke the JSInvokable
    /// callbacks below.
    /// </summary>
    private DotNetObjectReference<BonboardingInterop>? _self;
    /// <summary>
    /// Volatile so a dispose on one thread is seen by callbacks and imports running on others.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// True only between a completed import and disposal.
    /// </summary>
    public bool IsAvailable => !_disposed && _module is not null;

    /// <summary>
    /// Imports the module on demand, then sends the diagnostics flag and returns the browser
    /// environment the script reports; returns Unknown once disposed.
    /// </summary>
    public async ValueTask<BonboardingBrowserEnvironment> InitializeAsync(CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return BonboardingBrowserEnvironment.Unknown;
        }

        return await module.InvokeAsync<BonboardingBrowserEnvironment>(
            "initialize",
            cancellationToken,
            new InitializeOptions(_options.EnableJsDiagnostics)).ConfigureAwait(false);
    }

    /// <summary>
    /// Double-checked lazy import: the unlocked fast path avoids the semaphore once loaded, and the
    /// second check inside the gate covers a caller that waited while another finished the import.
    /// </summary>
    private async ValueTask<IJSObjectReference?> EnsureModuleAsync(CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            return null;
        }

        if (_module is not null)
        {
            return _module;
        }

        // Cancellation here throws before the try block, so the gate is not released by a caller
        // that never acquired it.
        await _importGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_module is not null)
            {
                return _module;
            }

            IJSObjectReference created = await _js.InvokeAsync<IJSObjectReference>(
                "import",
                cancellationToken,
                "./_content/Bit.Bonboarding/bit-bonboarding.js").ConfigureAwait(false);

            // _self is published before _module, so any caller that sees the module through the
            // fast path also finds the reference that attach and watchStorage pass to JavaScript.
            DotNetObjectReference<BonboardingInterop> self = DotNetObjectReference.Create(this);
            Interlocked.Exchange(ref _self, self);
            Interlocked.Exchange(ref _module, created);

            // Dispose may have run while the import was in flight; whatever was
            // just published is released here unless Dispose already took it.
            if (_disposed)
            {
                // CompareExchange clears only if the field still holds this call's object; if
                // Dispose already swapped it out, Dispose owns the release and this branch skips
                // it.
                if (Interlocked.CompareExchange(ref _self, null, self) == self)
                {
                    self.Dispose();
                }
                if (Interlocked.CompareExchange(ref _module, null, created) == created)
                {
                    await DisposeModuleAsync(created).ConfigureAwait(false);
                }
                return null;
            }

            return created;
        }
        finally
        {
            _importGate.Release();
        }
    }

    /// <summary>
    /// Imports on demand, then registers the handlers before telling the script to attach, so
    /// callbacks fired during attach already find them. A second attach with the same session id
    /// replaces the earlier handlers.
    /// </summary>
    public async ValueTask AttachAsync(
        string sessionId,
        IBonboardingInteropCallbacks callbacks,
        CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return;
        }

        _callbacks[sessionId] = callbacks;
        await module.InvokeVoidAsync("attach", cancellationToken, sessionId, _self).ConfigureAwait(false);
    }

    /// <summary>
    /// Local entries are removed first so late callbacks are dropped at once; the script is told to
    /// detach only if the module was already imported.
    /// </summary>
    public async ValueTask DetachAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        _callbacks.TryRemove(sessionId, out _);
        _activations.TryRemove(sessionId, out _);

        if (_module is not null)
        {
            await _module.InvokeVoidAsync("detach", cancellationToken, sessionId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each call takes a fresh number from the shared counter. For example, session A activated
    /// gets 1, session B gets 2, and A again gets 3; a geometry event still carrying 1 then fails
    /// IsCurrent because A now holds 3.
    /// </summary>
    public async ValueTask<BonboardingStepGeometry> ActivateStepAsync(
        BonboardingStepActivation activation,
        CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            // Not cached as an activation: a callback arriving afterwards must be
            // rejected by the currency check rather than treated as current.
            return BonboardingStepGeometry.Missing;
        }

        long number = Interlocked.Increment(ref _activationSource);
        // Stored before the script call so callbacks raised while activateStep is still running
        // are accepted as current.
        _activations[activation.SessionId] = number;

        // The with expression sends a copy of the activation carrying the new number, which the
        // script echoes back in its callbacks.
        return await module.InvokeAsync<BonboardingStepGeometry>(
            "activateStep",
            cancellationToken,
            activation with { Activation = number }).ConfigureAwait(false);
    }

    /// <summary>
    /// Removing the entry makes IsCurrent false for every outstanding step callback of the session,
    /// even before the script acknowledges.
    /// </summary>
    public async ValueTask DeactivateStepAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        _activations.TryRemove(sessionId, out _);
        if (_module is not null)
        {
            await _module.InvokeVoidAsync("deactivateStep", cancellationToken, sessionId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does not import; returns Missing until some other call has loaded the module.
    /// </summary>
    public async ValueTask<BonboardingStepGeometry> MeasureAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return BonboardingStepGeometry.Missing;
        }

        return await _module.InvokeAsync<BonboardingStepGeometry>(
            "measure",
            cancellationToken,
            sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// This and the focus methods below only forward when the module is already loaded and
    /// otherwise return without doing anything.
    /// </summary>
    public async ValueTask SetPopoverAsync(
        string sessionId,
        ElementReference? popover,
        bool trapFocus,
        CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return;
        }

        await _module.InvokeVoidAsync(
            "setPopover",
            cancellationToken,
            sessionId,
            popover,
            trapFocus).ConfigureAwait(false);
    }

    public async ValueTask CaptureFocusAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return;
        }

        await _module.InvokeVoidAsync("captureFocus", cancellationToken, sessionId).ConfigureAwait(false);
    }

    public async ValueTask RestoreFocusAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return;
        }

        await _module.InvokeVoidAsync("restoreFocus", cancellationToken, sessionId).ConfigureAwait(false);
    }

    public async ValueTask FocusPopoverAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return;
        }

        await _module.InvokeVoidAsync("focusPopover", cancellationToken, sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// Session maps to "session"; any other configured location maps to "local".
    /// </summary>
    private string StorageArea => _options.StorageLocation == BonboardingStorageLocation.Session ? "session" : "local";

    /// <summary>
    /// Keyed by the handler delegate with its prefix as value, so registering the same delegate
    /// again just replaces its prefix.
    /// </summary>
    private readonly ConcurrentDictionary<Func<string, ValueTask>, string> _storageWatchers = new();
    /// <summary>
    /// Marks that the script listener has been registered. It is set only after watchStorage
    /// returns, so a failed call leaves it false and the next registration retries.
    /// </summary>
    private bool _watchingStorage;

    public async ValueTask WatchStorageAsync(
        string prefix,
        Func<string, ValueTask> onChanged,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(onChanged);
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return;
        }

        // Recorded before the flag check so later registrations join the already running listener.
        _storageWatchers[onChanged] = prefix;
        if (_watchingStorage)
        {
            return;
        }

        await module.InvokeVoidAsync("watchStorage", cancellationToken, _self, StorageArea).ConfigureAwait(false);
        _watchingStorage = true;
    }

    /// <summary>
    /// Called by the script when storage changes. A null key reaches every handler regardless of
    /// prefix. With key "tour:a", a handler registered for prefix "tour:" runs and one for "other:"
    /// is skipped. Handlers run one after another and receive the key as given.
    /// </summary>
    [JSInvokable]
    public async ValueTask OnStorageChanged(string? key)
    {
        if (_disposed)
        {
            return;
        }

        foreach ((Func<string, ValueTask> handler, string prefix) in _storageWatchers)
        {
            if (key is not null && !key.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                await handler(key!);
            }
            catch (Exception exception)
            {
                // One owner's failure must not prevent the others from applying
                // a change committed in another tab.
                _logger.LogWarning(exception, "A storage change handler failed for key {Key}.", key);
            }
        }
    }

    /// <summary>
    /// Imports on demand; returns null once disposed, which callers cannot tell apart from a
    /// missing key.
    /// </summary>
    public async ValueTask<string?> GetStorageAsync(string key, CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return null;
        }

        return await module.InvokeAsync<string?>("storageGet", cancellationToken, key, StorageArea)
            .ConfigureAwait(false);
    }

    public async ValueTask SetStorageAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return;
        }

        await module.InvokeVoidAsync("storageSet", cancellationToken, key, value, StorageArea).ConfigureAwait(false);
    }

    public async ValueTask RemoveStorageAsync(string key, CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return;
        }

        await module.InvokeVoidAsync("storageRemove", cancellationToken, key, StorageArea).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty list once disposed instead of throwing.
    /// </summary>
    public async ValueTask<IReadOnlyList<string>> ListStorageKeysAsync(
        string prefix,
        CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return [];
        }

        return await module.InvokeAsync<string[]>("storageKeys", cancellationToken, prefix, StorageArea)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Imports on demand, unlike DetachBeaconAsync and FocusTargetAsync, which only act on an
    /// already loaded module.
    /// </summary>
    public async ValueTask AttachBeaconAsync(
        BonboardingBeaconActivation activation,
        ElementReference beacon,
        CancellationToken cancellationToken = default)
    {
        IJSObjectReference? module = await EnsureModuleAsync(cancellationToken).ConfigureAwait(false);
        if (module is null)
        {
            return;
        }

        await module.InvokeVoidAsync("attachBeacon", cancellationToken, activation, beacon).ConfigureAwait(false);
    }

    public async ValueTask DetachBeaconAsync(string beaconId, CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return;
        }

        await _module.InvokeVoidAsync("detachBeacon", cancellationToken, beaconId).ConfigureAwait(false);
    }

    public async ValueTask FocusTargetAsync(BonboardingTargetDescriptor target, CancellationToken cancellationToken = default)
    {
        if (_module is null)
        {
            return;
        }

        await _module.InvokeVoidAsync("focusTarget", cancellationToken, target).ConfigureAwait(false);
    }

    /// <summary>
    /// Here the activation number travels inside the geometry payload rather than as a separate
    /// argument.
    /// </summary>
    [JSInvokable]
    public ValueTask OnGeometryChanged(string sessionId, BonboardingStepGeometry geometry)
        => !IsCurrent(sessionId, geometry.Activation)
            ? ValueTask.CompletedTask
            : Dispatch(sessionId, callbacks => callbacks.OnGeometryChangedAsync(geometry));

    [JSInvokable]
    public ValueTask OnTargetLost(string sessionId, long activation, string? issue)
        => !IsCurrent(sessionId, activation)
            ? ValueTask.CompletedTask
            : Dispatch(sessionId, callbacks => callbacks.OnTargetLostAsync(BonboardingStepGeometryIssues.Parse(issue)));

    /// <summary>
    /// Key events are not checked against the activation number, only against session registration.
    /// </summary>
    [JSInvokable]
    public ValueTask OnKey(string sessionId, KeyPayload payload)
        => Dispatch(sessionId, callbacks => callbacks.OnKeyAsync(payload.Key, payload.ShiftKey));

    [JSInvokable]
    public ValueTask OnAdvanceTriggered(string sessionId, long activation)
        => !IsCurrent(sessionId, activation)
            ? ValueTask.CompletedTask
            : Dispatch(sessionId, callbacks => callbacks.OnAdvanceTriggeredAsync());

    [JSInvokable]
    public ValueTask OnWaitTimedOut(string sessionId, long activation, string? issue)
        => !IsCurrent(sessionId, activation)
            ? ValueTask.CompletedTask
            : Dispatch(
                sessionId,
                callbacks => callbacks.OnWaitTimedOutAsync(BonboardingStepGeometryIssues.Parse(issue)));

    /// <summary>
    /// Returns false when the session has no activation, for example after a deactivate, a detach
    /// or an activation attempted while disposed.
    /// </summary>
    private bool IsCurrent(string sessionId, long activation)
    {
        return _activations.TryGetValue(sessionId, out long current) && current == activation;
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed, so a failing handler does not surface as an
    /// error in the script call.
    /// </summary>
    private async ValueTask Dispatch(
        string sessionId,
        Func<IBonboardingInteropCallbacks, ValueTask> action)
    {
        if (_disposed || !_callbacks.TryGetValue(sessionId, out IBonboardingInteropCallbacks? callbacks))
        {
            return;
        }

        try
        {
            await action(callbacks).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An onboarding browser callback failed for session {SessionId}.", sessionId);
        }
    }

    /// <summary>
    /// Only the first caller receives the module from ReleaseLocalResources and awaits its
    /// disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        IJSObjectReference? module = ReleaseLocalResources();
        if (module is not null)
        {
            await DisposeModuleAsync(module).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only failures classified as transient are logged at the level chosen for them; any other
    /// exception propagates to the caller.
    /// </summary>
    private async ValueTask DisposeModuleAsync(IJSObjectReference module)
    {
        try
        {
            await module.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (BonboardingInteropFailure.IsTransient(exception))
        {
            _logger.Log(
                BonboardingInteropFailure.LevelFor(exception),
                exception,
                "BonboardingService could not dispose its browser module.");
        }
    }

    /// <summary>
    /// The synchronous path cannot await, so it clears local state and releases the .NET reference,
    /// but it does not dispose the module returned by ReleaseLocalResources.
    /// </summary>
    public void Dispose()
    {
        ReleaseLocalResources();
    }

    /// <summary>
    /// The flag is set first so an import that is still in flight sees it afterwards and releases
    /// what it published. Each dictionary is cleared so that late callbacks, activations and
    /// storage events find nothing to act on.
    /// </summary>
    private IJSObjectReference? ReleaseLocalResources()
    {
        if (_disposed)
        {
            return null;
        }

        _disposed = true;
        _callbacks.Clear();
        _activations.Clear();
        _storageWatchers.Clear();
        // The interlocked handoff leaves exactly one caller responsible for
        // releasing the module.
        Interlocked.Exchange(ref _self, null)?.Dispose();
        return Interlocked.Exchange(ref _module, null);
    }

    /// <summary>
    /// Serialized as the single argument to the script's initialize call.
    /// </summary>
    internal sealed record InitializeOptions(bool EnableJsDiagnostics);

    /// <summary>
    /// Shape of the key event argument the script sends to OnKey.
    /// </summary>
    public sealed record KeyPayload(string Key, bool ShiftKey);
}
