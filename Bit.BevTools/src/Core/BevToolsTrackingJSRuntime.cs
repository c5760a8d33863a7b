/*
 * Times each JavaScript interop call a wrapped runtime forwards and stores it as a record in the
 * session's interop store, tagged with the optional component it belongs to. Every call path goes
 * through TrackAsync or Track. Arguments are unwrapped, Begin opens a record with a start
 * timestamp, the inner call runs, End stamps the duration and outcome and adds the record, and the
 * result is wrapped. When the session options turn on module tracking, returned object references
 * are wrapped in BevToolsTrackingJSObjectReference. Its calls go back through the same runtime's
 * TrackAsync, so one session records both kinds.
 */
using System.Diagnostics;
using Microsoft.JSInterop;

namespace Bit.BevTools;

/// <summary>
/// An <see cref="IJSRuntime"/> that records every call it forwards in the session's interop store,
/// and wraps the module references it hands back so their calls are recorded too.
/// </summary>
public class BevToolsTrackingJSRuntime : IJSRuntime
{
    private readonly IJSRuntime _inner;

    /// <summary>
    /// Internal so callers go through Create, which returns a tracking runtime unchanged instead of
    /// wrapping it twice and keeps the in-process kind.
    /// </summary>
    internal BevToolsTrackingJSRuntime(IJSRuntime inner, BevToolsSession session, BevToolsComponentRecord? component)
    {
        _inner = inner;
        Session = session;
        Component = component;
    }

    /// <summary>The runtime calls are forwarded to.</summary>
    public IJSRuntime Inner => _inner;

    /// <summary>
    /// Numbers the records and stores them in its interop store, and its options decide whether
    /// returned references are wrapped.
    /// </summary>
    internal BevToolsSession Session { get; }

    /// <summary>
    /// Null when the runtime belongs to no component; records then carry no component id or name.
    /// </summary>
    internal BevToolsComponentRecord? Component { get; }

    /// <summary>
    /// Wraps <paramref name="inner"/>, keeping its in-process kind; a runtime already tracked is returned as is.
    /// </summary>
    public static IJSRuntime Create(IJSRuntime inner, BevToolsSession session, BevToolsComponentRecord? component = null) => inner switch
    {
        BevToolsTrackingJSRuntime => inner,
        IJSInProcessRuntime inProcess => new BevToolsTrackingInProcessJSRuntime(inProcess, session, component),
        _ => new BevToolsTrackingJSRuntime(inner, session, component),
    };

    /// <summary>
    /// Plain invocations record the identifier as given, while the constructor, get and set forms
    /// add a prefix such as "new " or "get " so the record shows the kind of access.
    /// </summary>
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => TrackAsync(identifier, args, a => _inner.InvokeAsync<TValue>(identifier, a));

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        => TrackAsync(identifier, args, a => _inner.InvokeAsync<TValue>(identifier, cancellationToken, a));

    public ValueTask<IJSObjectReference> InvokeConstructorAsync(string identifier, object?[]? args)
        => TrackAsync("new " + identifier, args, a => _inner.InvokeConstructorAsync(identifier, a));

    public ValueTask<IJSObjectReference> InvokeConstructorAsync(string identifier, CancellationToken cancellationToken, object?[]? args)
        => TrackAsync("new " + identifier, args, a => _inner.InvokeConstructorAsync(identifier, cancellationToken, a));

    public ValueTask<TValue> GetValueAsync<TValue>(string identifier)
        => TrackAsync("get " + identifier, null, _ => _inner.GetValueAsync<TValue>(identifier));

    public ValueTask<TValue> GetValueAsync<TValue>(string identifier, CancellationToken cancellationToken)
        => TrackAsync("get " + identifier, null, _ => _inner.GetValueAsync<TValue>(identifier, cancellationToken));

    /// <summary>
    /// The value is recorded as the single argument, so ArgumentCount is 1, but it is unwrapped
    /// before it reaches the inner runtime. The lambda returns null only to fit the value-returning
    /// TrackAsync.
    /// </summary>
    public async ValueTask SetValueAsync<TValue>(string identifier, TValue value)
        => await TrackAsync<object?>("set " + identifier, [value], async _ => { await _inner.SetValueAsync(identifier, UnwrapValue(value)); return null; });

    public async ValueTask SetValueAsync<TValue>(string identifier, TValue value, CancellationToken cancellationToken)
        => await TrackAsync<object?>("set " + identifier, [value], async _ => { await _inner.SetValueAsync(identifier, UnwrapValue(value), cancellationToken); return null; });

    /// <summary>
    /// The call receives the unwrapped array rather than the caller's, so the inner runtime never
    /// gets a tracking wrapper as an argument.
    /// </summary>
    internal async ValueTask<TValue> TrackAsync<TValue>(string identifier, object?[]? args, Func<object?[]?, ValueTask<TValue>> call)
    {
        args = Unwrap(args);
        var record = Begin<TValue>(identifier, args, async: true, inProcess: false);
        try
        {
            // End runs before Wrap, so the duration covers only the inner call, and ResultType
            // comes from TValue rather than from the wrapped value.
            var result = await call(args);
            End(record);
            return Wrap(result);
        }
        catch (Exception ex)
        {
            // A failed or cancelled call is still recorded, with Succeeded false, and the
            // exception is rethrown unchanged.
            End(record, ex);
            throw;
        }
    }

    /// <summary>Starts the record of one call; <see cref="End"/> completes it.</summary>
    internal BevToolsJsInteropRecord Begin<TValue>(string identifier, object?[]? args, bool async, bool inProcess)
        => new()
        {
            Id = Session.Interop.NextId(),
            At = DateTimeOffset.UtcNow,
            Direction = BevToolsJsInteropDirection.ToJs,
            Identifier = identifier,
            ArgumentCount = args?.Length ?? 0,
            ArgumentTypes = args is null ? null : string.Join(", ", args.Select(a => a is null ? "null" : BevToolsTypeNames.Short(a.GetType()))),
            ResultType = typeof(TValue) == typeof(object) ? null : BevToolsTypeNames.Short(typeof(TValue)),
            ComponentInstanceId = Component?.InstanceId,
            ComponentName = Component?.DisplayName,
            IsModuleCall = identifier.StartsWith("module.", StringComparison.Ordinal) || identifier.Contains(" module.", StringComparison.Ordinal),
            IsSync = !async,
            StartTicks = Stopwatch.GetTimestamp(),
        };

    internal void End(BevToolsJsInteropRecord record, Exception? error = null)
    {
        // StartTicks was taken in Begin, so this measures from the record's creation to now.
        // TotalDurationMs starts out equal to it.
        record.DurationMs = Stopwatch.GetElapsedTime(record.StartTicks).TotalMilliseconds;
        record.TotalDurationMs = record.DurationMs;
        record.Succeeded = error is null;
        // For example, an InvalidOperationException with message "x" is stored as
        // "InvalidOperationException: x".
        record.Error = error is null ? null : error.GetType().Name + ": " + error.Message;
        // Calls the session makes for its own panel are not the app's interop.
        if (!BevToolsSessionResolver.IsBevToolsWork)
            Session.Interop.Add(Session, record);
    }

    /// <summary>
    /// Synchronous counterpart of TrackAsync for in-process calls, where the async flag only sets
    /// IsSync on the record.
    /// </summary>
    internal TValue Track<TValue>(string identifier, object?[]? args, bool async, Func<TValue> call)
    {
        var record = Begin<TValue>(identifier, args, async, inProcess: true);
        try
        {
            var result = call();
            End(record);
            return Wrap(result);
        }
        catch (Exception ex)
        {
            End(record, ex);
            throw;
        }
    }

    /// <summary>
    /// Void calls are tracked with TValue object?, so Begin leaves ResultType null.
    /// </summary>
    internal void TrackVoid(string identifier, object?[]? args, bool async, Action call)
        => Track<object?>(identifier, args, async, () => { call(); return null; });

    /// <summary>Module references handed back are wrapped so their calls are recorded too.</summary>
    internal TValue Wrap<TValue>(TValue value) => value switch
    {
        BevToolsTrackingJSObjectReference => value,
        // A stream reference is read as one (a picked file's bytes), not called: the wrapper is no IJSStreamReference.
        IJSStreamReference => value,
        IJSInProcessObjectReference inProcess when Session.Options.TrackJsModuleReferences => (TValue)(object)new BevToolsTrackingInProcessJSObjectReference(inProcess, this),
        IJSObjectReference reference when Session.Options.TrackJsModuleReferences => (TValue)(object)new BevToolsTrackingJSObjectReference(reference, this),
        _ => value,
    };

    /// <summary>Arguments that are tracking wrappers are replaced by what they wrap.</summary>
    internal static object?[]? Unwrap(object?[]? args)
    {
        // When nothing needs replacing, the same array (or null) comes back with no copy made.
        if (args is null || !args.Any(a => a is BevToolsTrackingJSObjectReference or BevToolsTrackingJSRuntime))
            return args;

        // A new array is built, so the caller's array is left as it was.
        return args.Select(UnwrapValue).ToArray();
    }

    /// <summary>
    /// Only object-reference wrappers are replaced by their inner reference; any other value,
    /// including null, passes through as is.
    /// </summary>
    internal static T UnwrapValue<T>(T value) => value switch
    {
        BevToolsTrackingJSObjectReference reference => (T)(object)reference.Inner,
        _ => value,
    };
}

/// <summary>A module reference whose calls are recorded in the runtime that handed it out.</summary>
public class BevToolsTrackingJSObjectReference : IJSObjectReference
{
    /// <summary>
    /// Created by Wrap in the runtime that handed this reference out, so its calls land in that
    /// runtime's session and carry its component.
    /// </summary>
    internal BevToolsTrackingJSObjectReference(IJSObjectReference inner, BevToolsTrackingJSRuntime runtime)
    {
        Inner = inner;
        Runtime = runtime;
    }

    public IJSObjectReference Inner { get; }

    internal BevToolsTrackingJSRuntime Runtime { get; }

    /// <summary>
    /// The "module." prefix makes Begin mark the record as a module call. Prefixed forms such as
    /// "get module.x" match through the " module." check instead.
    /// </summary>
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => Runtime.TrackAsync("module." + identifier, args, a => Inner.InvokeAsync<TValue>(identifier, a));

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        => Runtime.TrackAsync("module." + identifier, args, a => Inner.InvokeAsync<TValue>(identifier, cancellationToken, a));

    public ValueTask<IJSObjectReference> InvokeConstructorAsync(string identifier, object?[]? args)
        => Runtime.TrackAsync("new module." + identifier, args, a => Inner.InvokeConstructorAsync(identifier, a));

    public ValueTask<IJSObjectReference> InvokeConstructorAsync(string identifier, CancellationToken cancellationToken, object?[]? args)
        => Runtime.TrackAsync("new module." + identifier, args, a => Inner.InvokeConstructorAsync(identifier, cancellationToken, a));

    public ValueTask<TValue> GetValueAsync<TValue>(string identifier)
        => Runtime.TrackAsync("get module." + identifier, null, _ => Inner.GetValueAsync<TValue>(identifier));

    public ValueTask<TValue> GetValueAsync<TValue>(string identifier, CancellationToken cancellationToken)
        => Runtime.TrackAsync("get module." + identifier, null, _ => Inner.GetValueAsync<TValue>(identifier, cancellationToken));

    public async ValueTask SetValueAsync<TValue>(string identifier, TValue value)
        => await Runtime.TrackAsync<object?>("set module." + identifier, [value], async _ => { await Inner.SetValueAsync(identifier, BevToolsTrackingJSRuntime.UnwrapValue(value)); return null; });

    public async ValueTask SetValueAsync<TValue>(string identifier, TValue value, CancellationToken cancellationToken)
        => await Runtime.TrackAsync<object?>("set module." + identifier, [value], async _ => { await Inner.SetValueAsync(identifier, BevToolsTrackingJSRuntime.UnwrapValue(value), cancellationToken); return null; });

    /// <summary>
    /// Disposal is forwarded directly and leaves no record.
    /// </summary>
    public ValueTask DisposeAsync() => Inner.DisposeAsync();
}
