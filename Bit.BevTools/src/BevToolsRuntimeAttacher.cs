using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>
/// Attaches a scope to its host's runtime without that host configuring anything.
/// </summary>
/// <remarks>
/// <para>
/// <b>Per service scope, not per host.</b> Attached state is keyed by the <see cref="IServiceProvider"/> the host
/// resolved the session from, in a <see cref="ConditionalWeakTable{TKey,TValue}"/>, rather than held in plain
/// static members. Blazor Server circuits are scopes on one process, and each circuit must track its own
/// renders, requests and events.
/// </para>
/// <para>
/// A service provider ends its scope without any disposal API: the first attach to a scope sweeps the scopes
/// that have ended, ending their sessions. The table holds them weakly, so the scopes themselves are free to be
/// garbage collected.
/// </para>
/// </remarks>
internal static class BevToolsRuntimeAttacher
{
    /// <summary>How often scopes that ended without anyone asking are swept out of the entries.</summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// An entry lives only as long as its provider is reachable. A disposed session stays in the
    /// table until replaced, and Find skips it.
    /// </summary>
    private static readonly ConditionalWeakTable<IServiceProvider, BevToolsSession> Sessions = new();
    /// <summary>
    /// One registry per loader context, shared by every session that loader opens, so its options
    /// and enabled decision are built once.
    /// </summary>
    private static readonly ConditionalWeakTable<BevToolsLoaderContext, BevToolsRegistry> LoaderRegistries = new();

    /// <summary>
    /// Lazy, so the graph of one service collection is built at most once, on first use, however
    /// many registries share it.
    /// </summary>
    private static readonly ConditionalWeakTable<IServiceCollection, Lazy<BevToolsServiceGraph>> Graphs = new();
    /// <summary>
    /// One sink per logger factory: a factory shared by many scopes gets a single provider, bound
    /// to the registry of the first attach that reached it.
    /// </summary>
    private static readonly ConditionalWeakTable<ILoggerFactory, BevToolsLoggerProvider> LoggerProviders = new();

    /// <summary>
    /// <see cref="HttpMessageInvoker"/>'s handler field, reached once instead of looked up per request.
    /// </summary>
    private static readonly FieldInfo? HttpHandlerField = typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Guards registration into Sessions, the Live list and the sweep timer.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Weak, so this list never keeps a session alive; a collected session just drops out.
    /// </summary>
    private static readonly List<WeakReference<BevToolsSession>> Live = new();
    /// <summary>
    /// Created by the first registration and disposed when Live empties, so a process with no
    /// sessions runs no timer.
    /// </summary>
    private static Timer? _sweep;

    /// <summary>
    /// The enabled session registered in this scope, else the live session attached to it, else the registered
    /// one, if any.
    /// </summary>
    public static BevToolsSession? Resolve(IServiceProvider services)
    {
        BevToolsSession? session = services.GetService<BevToolsSession>();
        if (session is not null && session.IsEnabled)
        {
            return session;
        }
        // A registered but disabled session is returned only when no live session is attached to
        // this scope.
        return Find(services) ?? session;
    }

    /// <summary>
    /// Disposed sessions are treated as absent, so the next attach to this scope creates a fresh
    /// one.
    /// </summary>
    private static BevToolsSession? Find(IServiceProvider services)
        => Sessions.TryGetValue(services, out BevToolsSession? session) && !session.IsDisposed ? session : null;

    /// <summary>
    /// Resolves this scope's existing session or creates it from the host's own options. Idempotent.
    /// </summary>
    /// <param name="configure">The host's configuration for this attach, or <see langword="null"/>.</param>
    /// <param name="loader">The loader the attach was opened under, or <see langword="null"/> when there is none.</param>
    /// <param name="openedByLoader">Whether the loader itself opened the session.</param>
    public static BevToolsSession Attach(IServiceProvider services, Action<BevToolsOptions>? configure, BevToolsLoaderContext? loader, bool openedByLoader)
    {
        // First, with no locking: an attached scope reaches its session on every later request without
        // touching the registration lock, which only begins after a miss.
        if (services.GetService<BevToolsSession>() is BevToolsSession attached && attached.IsEnabled)
        {
            return attached;
        }
        // Sweeping on every attach removes ended scopes promptly; the timer exists for idle processes.
        SweepEndedScopes();
        BevToolsSession? existing = Find(services);
        if (existing is not null)
        {
            return existing;
        }

        // Created outside the lock so host callbacks and the attach policy never run while holding
        // it; a session that loses the race is disposed below.
        BevToolsSession session = Create(services, configure, loader, openedByLoader);
        // A loader that keeps its logs per scope hands them to the attachment, to be imported when it renders.
        bool keepPending = session.IsEnabled && loader?.AutoStartLogs?.KeepsPerScope(services) == true;
        if (keepPending)
        {
            session.Attachment!.PendingLogsBeforeAttach = loader;
        }

        // Re-checked under the lock: two threads may have passed the first check concurrently, and only the
        // first one in keeps its session.
        lock (Lock)
        {
            BevToolsSession? raced = Find(services);
            if (raced is not null)
            {
                session.Dispose();
                return raced;
            }

            // AddOrUpdate rather than Add: a disposed session's entry is still in the table and
            // must be replaced, and Add throws on an existing key.
            Sessions.AddOrUpdate(services, session);
            Live.Add(new WeakReference<BevToolsSession>(session));
            _sweep ??= new Timer(_ => SweepEndedScopes(), null, SweepInterval, SweepInterval);
        }

        if (session.IsEnabled)
        {
            // Only the session that won registration and is enabled reaches this, so the warning
            // is written once per scope.
            AuditMultiUserAttach(services, session);
            BevToolsRuntimeAttachment attachment = session.Attachment!;
            // The handover is taken before this session's logger provider is added and completed
            // after it.
            BevToolsAutoStartLogImporter.Handover? handover = keepPending ? null : BevToolsAutoStartLogImporter.Take(session, loader);
            attachment.LoggerProviderAdded = AddLoggerProvider(services, session.Registry);
            if (!keepPending)
            {
                attachment.LogsBeforeAttach = BevToolsAutoStartLogImporter.Complete(session, handover, out bool handedOver);
                attachment.LogsBeforeAttachHandedOver = handedOver;
            }
            if (session.Options.TrackHttp)
            {
                // The recorder is process-global; the handler is attached per provider.
                BevToolsHooks.Http = BevToolsHttpRecorder.Instance;
                attachment.HttpClient = AttachHttpClient(services, session, loader);
            }
        }
        return session;
    }

    /// <summary>
    /// Warns once per attached scope when the session was attached to a non-development host that serves many
    /// users: a notice, deliberately not a gate.
    /// </summary>
    private static void AuditMultiUserAttach(IServiceProvider services, BevToolsSession session)
    {
        try
        {
            if (!session.IsInMultiUserHost || services.GetService<IHostEnvironment>() is not { } environment || environment.IsDevelopment())
            {
                return;
            }
            services.GetService<ILoggerFactory>()?.CreateLogger("Bit.BevTools")
                .LogWarning("BevTools was attached to a running {Environment} app that serves many users: session {SessionId}, value access {ValueAccess}. {Reason}",
                    environment.EnvironmentName, session.Id, session.ValueAccess, session.Registry.EnabledReason);
        }
        // An audit must never fail the attach it describes, and a host whose service provider throws for an
        // unregistered service would otherwise get exactly that.
        catch
        {
        }
    }

    /// <summary>The registry for this attach: the loader's memoized one when the loader opened the session, a
    /// fresh one from the host's own options otherwise.</summary>
    private static BevToolsSession Create(IServiceProvider services, Action<BevToolsOptions>? configure, BevToolsLoaderContext? loader, bool openedByLoader)
    {
        // When openedByLoader is true, loader must be non-null. The host's configure is not
        // applied on this path, and the memoized registry's enabled decision is made against the
        // first scope that reaches it; later scopes reuse it.
        BevToolsRegistry registry = openedByLoader
            ? LoaderRegistries.GetValue(loader!, context => CreateRegistry(services, configure: null, context, openedByLoader: true))
            : CreateRegistry(services, configure, loader, openedByLoader: false);
        return new BevToolsSession(services, registry.Options, registry)
        {
            Attachment = new BevToolsRuntimeAttachment { ThroughLoader = loader is not null, FactoryClientsHooked = loader is not null && !loader.RegisteredAtStartup },
        };
    }

    /// <summary>
    /// Builds the options from the loader's forwarded configuration and <paramref name="configure"/>, decides
    /// whether tracking is enabled, and creates the registry for them.
    /// </summary>
    private static BevToolsRegistry CreateRegistry(IServiceProvider services, Action<BevToolsOptions>? configure, BevToolsLoaderContext? loader, bool openedByLoader)
    {
        BevToolsOptions options = new();

        if (loader is not null)
        {
            BevToolsLoaderEntryPoint.Forward(loader.Options, options);
            BevToolsLoaderEntryPoint.Configure(loader.Options, options, skip: 0);
        }

        // Runs after the loader's forwarded values, so the host's callback overrides them.
        if (configure is not null)
        {
            configure(options);
        }

        (bool resolved, string decided) = ResolveEnabled(services, options, loader, openedByLoader);
        options.ResolvedEnabled = resolved;
        // Registries created through one loader share the graph of its service collection.
        Lazy<BevToolsServiceGraph> graph = loader is null
            ? BevToolsRegistry.CreateGraph(null)
            : Graphs.GetValue(loader.Services, BevToolsRegistry.CreateGraph);
        return new BevToolsRegistry(options, resolved, decided, graph);
    }

    /// <summary>
    /// Whether tracking is enabled, and why: an explicit <c>Enabled</c> wins; otherwise the loader decides when it
    /// opened the session, and the attach policy decides for every other attach.
    /// </summary>
    private static (bool Enabled, string Decision) ResolveEnabled(IServiceProvider services, BevToolsOptions options, BevToolsLoaderContext? loader, bool openedByLoader)
    {
        string opener = openedByLoader ? $"BevToolsLoader.OpenAsync (at startup: {loader!.StartupDecision})" : "BitBevTools.Attach";
        // An explicit host opinion wins, and it is not judged against multi-user detection.
        if (options.Enabled is bool stated)
        {
            return (stated, $"{opener} was called with BevToolsOptions.Enabled set to {stated.ToString().ToLowerInvariant()}.");
        }

        (bool enabled, string why) = openedByLoader
            ? loader!.ResolveAttach(services)
            : BevToolsAttachPolicy.Resolve(services, loader?.IsMultiUserHost ?? BevToolsSession.HostsAServer(services), false, false,
                "Set BevToolsOptions.Enabled to attach anyway, or open it through BevToolsLoader.OpenAsync with BevToolsLoaderOptions.AllowInMultiUserHost and Authorize.");
        // For example "BitBevTools.Attach left it off: " followed by the policy's reason.
        return (enabled, opener + (enabled ? " attached it: " : " left it off: ") + why);
    }

    public static void AttachToRenderer(BevToolsSession session, ComponentBase host)
    {
        BevToolsRuntimeAttachment? attachment = session.Attachment;
        if (attachment is null || !session.IsEnabled)
        {
            return;
        }
        Renderer? renderer = BevToolsBlazorReflection.ResolveRenderer(host, out _);
        // Claiming the same renderer again does nothing; a different renderer is claimed and
        // hooked anew.
        if (renderer is null || !attachment.TryClaim(renderer))
        {
            return;
        }
        session.Components.NoteRenderer(renderer);

        // Logs the loader kept for this scope are imported now that the scope renders.
        BevToolsLoaderContext? pending = attachment.PendingLogsBeforeAttach;
        // Cleared before importing, so a later claim of another renderer does not import the same
        // logs twice.
        attachment.PendingLogsBeforeAttach = null;
        BevToolsAutoStartLogImporter.Handover? handover = pending is null ? null : BevToolsAutoStartLogImporter.Take(session, pending);
        BevToolsSessionResolver.NoteCurrentContext(session);
        if (pending is not null)
        {
            attachment.LogsBeforeAttach = BevToolsAutoStartLogImporter.Complete(session, handover, out bool handedOver);
            attachment.LogsBeforeAttachHandedOver = handedOver;
        }

        BevToolsComponentActivator? activator = null;
        // A host that registered the hook activator gets an interceptor; otherwise the renderer's
        // activator is wrapped through reflection.
        if (session.Services.GetService<IComponentActivator>() is BevToolsActivatorHook hook)
        {
            hook.Interceptor = activator = new BevToolsComponentActivator(session.Services, session, session.Options, new BevToolsInnerActivator(hook.Untracked));
            attachment.ActivatorAttached = true;
            attachment.ActivatorHooked = true;
        }
        else
        {
            attachment.ActivatorAttached = WrapRendererActivator(session, renderer, out activator);
        }

        // Components that rendered before the attach are tracked as they stand.
        ComponentState[]? states = BevToolsBlazorReflection.ComponentStates(renderer);
        // States are null when the renderer's components could not be read.
        attachment.ExistingComponentsRead = states is not null;
        if (states is not null)
        {
            // With no hooked or wrapped activator, one without an inner activator is built only to
            // track existing components.
            activator ??= new BevToolsComponentActivator(session.Services, session, session.Options, null);
            foreach (ComponentState state in states)
            {
                activator.TrackExisting(state.Component);
            }
        }
        session.Touch();
    }

    /// <summary>
    /// Wraps the activator the renderer creates components with in a tracking one; false when it could not be
    /// reached.
    /// </summary>
    internal static bool WrapRendererActivator(BevToolsSession session, Renderer renderer, out BevToolsComponentActivator? activator)
    {
        BevToolsComponentActivator? wrapped = null;
        bool attached = BevToolsBlazorReflection.TryWrapComponentActivator(renderer, current =>
        {
            if (current is BevToolsComponentActivator)
            {
                // Avoids nesting a second tracking activator around one already in place.
                return null;
            }
            return wrapped = new BevToolsComponentActivator(session.Services, session, session.Options, new BevToolsInnerActivator(current));
        });
        activator = wrapped;
        return attached;
    }

    /// <summary>
    /// Ends the session when the panel goes away and the renderer it was attached to has been disposed.
    /// </summary>
    public static void OnPanelDisposed(BevToolsSession session)
    {
        // Only a disposed renderer ends the session; if the renderer was already collected,
        // Renderer is null and nothing happens here.
        if (session.Attachment?.Renderer is Renderer renderer && BevToolsBlazorReflection.IsRendererDisposed(renderer))
        {
            session.Dispose();
        }
    }

    internal static void SweepEndedScopes()
    {
        List<BevToolsSession>? ended = null;
        lock (Lock)
        {
            Live.RemoveAll(reference =>
            {
                // Collected or already disposed sessions are dropped without being disposed again.
                if (!reference.TryGetTarget(out BevToolsSession? target) || target.IsDisposed)
                {
                    return true;
                }
                if (!HasEnded(target.Services))
                {
                    return false;
                }
                (ended ??= new List<BevToolsSession>()).Add(target);
                return true;
            });
            // The next registration in Attach creates the timer again.
            if (Live.Count == 0)
            {
                _sweep?.Dispose();
                _sweep = null;
            }
        }
        // Disposed after the lock is released, so session disposal never runs while holding it.
        foreach (BevToolsSession session in ended ?? new List<BevToolsSession>())
        {
            session.Dispose();
        }
    }

    private static bool HasEnded(IServiceProvider services)
    {
        try
        {
            // A disposed provider throws ObjectDisposedException on any resolve; that is the only
            // sign of an ended scope used here. Other exceptions are not caught.
            services.GetService(typeof(IServiceProvider));
            return false;
        }
        catch (ObjectDisposedException)
        {
            return true;
        }
    }

    private static bool AddLoggerProvider(IServiceProvider services, BevToolsRegistry registry)
    {
        try
        {
            ILoggerFactory? factory = services.GetService<ILoggerFactory>();
            if (factory is null)
            {
                return false;
            }
            // Locking the table makes check-then-add atomic; two scopes sharing one factory would
            // otherwise both add a provider, and the second Add would throw.
            lock (LoggerProviders)
            {
                if (!LoggerProviders.TryGetValue(factory, out _))
                {
                    BevToolsLoggerProvider provider = new(registry);
                    factory.AddProvider(provider);
                    LoggerProviders.Add(factory, provider);
                }
            }
            // Also true when an earlier attach had already added the provider for this factory.
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static BevToolsHttpClientAttachment AttachHttpClient(IServiceProvider services, BevToolsSession session, BevToolsLoaderContext? loader)
    {
        // Null when HttpMessageInvoker has no such field, and then no client is ever wrapped.
        if (HttpHandlerField is null)
        {
            return BevToolsHttpClientAttachment.None;
        }
        try
        {
            HttpClient? client = services.GetService<HttpClient>();
            if (client is null)
            {
                return BevToolsHttpClientAttachment.None;
            }
            // A transient client is a new instance per resolve, so wrapping this one would not
            // reach the clients the app receives.
            if (IsTransient(services, client, loader))
            {
                return BevToolsHttpClientAttachment.Transient;
            }
            // Locking the client keeps two scopes that share it from both wrapping its handler.
            lock (client)
            {
                if (HttpHandlerField.GetValue(client) is not HttpMessageHandler handler)
                {
                    return BevToolsHttpClientAttachment.None;
                }
                if (Records(handler))
                {
                    return BevToolsHttpClientAttachment.InPipeline;
                }
                // The existing handler becomes the inner handler, so requests still go through the
                // original pipeline.
                HttpHandlerField.SetValue(client, new BevToolsHttpMessageHandler(session.Options, session) { InnerHandler = handler });
                return BevToolsHttpClientAttachment.Wrapped;
            }
        }
        catch
        {
            return BevToolsHttpClientAttachment.None;
        }
    }

    private static bool IsTransient(IServiceProvider services, HttpClient client, BevToolsLoaderContext? loader)
    {
        // The last non-keyed registration is the one a plain resolve returns.
        ServiceDescriptor? descriptor = loader?.Services.LastOrDefault(d => d.ServiceType == typeof(HttpClient) && !d.IsKeyedService);
        if (descriptor is not null)
        {
            return descriptor.Lifetime == ServiceLifetime.Transient;
        }
        // Without a registration to read, a second resolve that yields another instance means transient.
        return !ReferenceEquals(client, services.GetService<HttpClient>());
    }

    private static bool Records(HttpMessageHandler? handler)
    {
        // The depth cap of 64 bounds a very deep or cyclic chain; past it the chain counts as not
        // recording.
        for (int depth = 0; handler is DelegatingHandler delegating && depth < 64; depth++)
        {
            if (delegating is BevToolsHttpMessageHandler or BevToolsHttpHookHandler or BevToolsHttpHookFilter.RecordHook)
            {
                return true;
            }
            handler = delegating.InnerHandler;
        }
        return false;
    }
}

/// <summary>
/// Records each call on an in-process module reference in its runtime, unwrapping arguments before
/// the call.
/// </summary>
public sealed class BevToolsTrackingInProcessJSObjectReference : BevToolsTrackingJSObjectReference, Microsoft.JSInterop.IJSInProcessObjectReference
{
    private readonly Microsoft.JSInterop.IJSInProcessObjectReference _inner;

    internal BevToolsTrackingInProcessJSObjectReference(Microsoft.JSInterop.IJSInProcessObjectReference inner, BevToolsTrackingJSRuntime runtime)
        : base(inner, runtime) => _inner = inner;

    public TValue Invoke<TValue>(string identifier, params object?[]? args)
    {
        // Arguments are unwrapped so the inner reference receives the underlying objects.
        args = BevToolsTrackingJSRuntime.Unwrap(args);
        BevToolsJsInteropRecord record = Runtime.Begin<TValue>("module." + identifier, args, async: true, inProcess: true);
        try
        {
            TValue result = _inner.Invoke<TValue>(identifier, args);
            Runtime.End(record);
            return Runtime.Wrap(result);
        }
        catch (Exception ex)
        {
            // The record is ended on failure too, and the exception is rethrown with its original
            // stack.
            Runtime.End(record, ex);
            throw;
        }
    }

    public Microsoft.JSInterop.IJSInProcessObjectReference InvokeConstructor(string identifier, params object?[]? args)
    {
        args = BevToolsTrackingJSRuntime.Unwrap(args);
        return Runtime.Track("new module." + identifier, args, async: true, () => _inner.InvokeConstructor(identifier, args));
    }

    public TValue GetValue<TValue>(string identifier) => Runtime.Track("get module." + identifier, null, async: true, () => _inner.GetValue<TValue>(identifier));
    public void SetValue<TValue>(string identifier, TValue value)
    {
        value = BevToolsTrackingJSRuntime.UnwrapValue(value);
        Runtime.TrackVoid("set module." + identifier, new object?[] { value }, async: true, () => _inner.SetValue(identifier, value));
    }

    /// <summary>
    /// Disposal is forwarded but not recorded.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}

/// <summary>
/// Records each in-process runtime call as synchronous, unwrapping arguments before the inner call.
/// </summary>
public sealed class BevToolsTrackingInProcessJSRuntime : BevToolsTrackingJSRuntime, Microsoft.JSInterop.IJSInProcessRuntime
{
    private readonly Microsoft.JSInterop.IJSInProcessRuntime _inner;

    internal BevToolsTrackingInProcessJSRuntime(Microsoft.JSInterop.IJSInProcessRuntime inner, BevToolsSession session, BevToolsComponentRecord? component)
        : base(inner, session, component) => _inner = inner;

    public TResult Invoke<TResult>(string identifier, params object?[]? args)
    {
        args = Unwrap(args);
        BevToolsJsInteropRecord record = Begin<TResult>(identifier, args, async: false, inProcess: true);
        try
        {
            TResult result = _inner.Invoke<TResult>(identifier, args);
            End(record);
            return Wrap(result);
        }
        catch (Exception ex)
        {
            End(record, ex);
            throw;
        }
    }

    public Microsoft.JSInterop.IJSInProcessObjectReference InvokeConstructor(string identifier, params object?[]? args)
    {
        args = Unwrap(args);
        return Track("new " + identifier, args, async: false, () => _inner.InvokeConstructor(identifier, args));
    }

    public TValue GetValue<TValue>(string identifier) => Track("get " + identifier, null, async: false, () => _inner.GetValue<TValue>(identifier));
    public void SetValue<TValue>(string identifier, TValue value)
    {
        value = UnwrapValue(value);
        TrackVoid("set " + identifier, new object?[] { value }, async: false, () => _inner.SetValue(identifier, value));
    }
}
