using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace Bit.Bonboarding;

/// <summary>
/// A lazily-resolved view of the lib's shared state - see <see cref="Handle"/>. Two ways in:
///
/// - Registered services: <see cref="BonboardingServiceCollectionExtensions.AddBitBonboardingServices"/>
///   has been called, and the runtime uses what the container has registered.
/// - On demand, per circuit: a browser app that lazy loads this lib can't call
///   AddBitBonboardingServices (component lib - the host registers nothing on its behalf), so the
///   'Bit.Bonboarding.LazyLoad' switch has this component bring its own instead: one service instance
///   and one guidance registry for the circuit, built from the circuit's own IJSRuntime. Opt in per
///   browser app in project file with <c>&lt;RuntimeHostConfigurationOption Include="Bit.Bonboarding.LazyLoad" Value="true" /&gt;</c>;
///   without it an unregistered app keeps the loud error.
///
/// Either way the value is keyed by the container the component was mounted from, and is meant to be
/// resolved on first use rather than in the constructor: a component's own constructor can't see the
/// host's app services in a Blazor Web App, where each interactive component is rendered twice - once
/// on the server, over a container that has none - but its dependencies are injected, and its
/// OnInitialized runs, in the tree that's rendered for real.
/// </summary>
internal sealed class BonboardingRuntime
{
    // Registered services: keyed by the container, because each has its own.
    private static readonly ConditionalWeakTable<IServiceProvider, BonboardingRuntime> _registered = new();

    // The switch's own runtimes: keyed by the browser's IJSRuntime - one per circuit.
    private static readonly ConditionalWeakTable<IJSRuntime, BonboardingRuntime> _own = new();

    /// <summary>
    /// For a lazy-load runtime this is a ComponentServices, which may later be redirected to a
    /// component's container.
    /// </summary>
    private readonly IServiceProvider _services;
    private IBonboardingService? _service;
    private BonboardingGuidanceRegistry? _guidance;
    private BonboardingHostRegistry? _hosts;
    private IBonboardingInterop? _interop;
    private IBonboardingLocalizer? _localizer;
    private TimeProvider? _time;

    private BonboardingRuntime(IServiceProvider services)
    {
        this._services = services;
    }

    /// <summary>
    /// Values are powers of two, so a component combines what it needs with '|'.
    /// </summary>
    [Flags]
    public enum Needs
    {
        Service = 1,
        Guidance = 2,
        Hosts = 4,
        Interop = 8,
        Localizer = 16,
        Time = 32,
    }

    /// <summary>
    /// How a component gets this runtime without letting a bad container break it - a Blazor Web
    /// App's server pass lands here too, and its container has nothing of this lib's. A component
    /// field evaluated lazily would abort the lifecycle halfway: the component
    /// stays stuck, the circuit's UI goes silent, and a disposable that was supposed to run in
    /// DisposeAsync never does. So the same exception is reported on every access, and the
    /// DisposeAsync side is still usable once the component has been closed - its runtime, not one
    /// that throws afresh.
    /// </summary>
    public sealed class Handle
    {
        private readonly Type _component;
        private readonly Needs _needs;
        private BonboardingRuntime? _runtime;
        private ExceptionDispatchInfo? _failure;
        private bool _closed;

        public Handle(Type component, Needs needs)
        {
            this._component = component;
            this._needs = needs;
        }

        /// <summary>Resolves the runtime for the given container, remembering the first success.</summary>
        public BonboardingRuntime Get(IServiceProvider services)
        {
            // Once resolved, the same runtime is returned even if a later container differs.
            if (this._runtime is { } resolved) return resolved;
            // A remembered failure is rethrown before the closed check, so a component that failed
            // keeps reporting that same error.
            this._failure?.Throw();
            ObjectDisposedException.ThrowIf(this._closed, this._component);

            try
            {
                // component: true lets the first component's container become the source for a
                // lazy-load runtime's services.
                return this._runtime = Of(services, component: true).Resolve(this._needs);
            }
            catch (Exception ex)
            {
                // Captured once, so StackTrace stays the original resolution site on every later throw.
                this._failure = ExceptionDispatchInfo.Capture(ex);
                // Rethrown so the first caller sees the failure as well as every later one.
                throw;
            }
        }

        /// <summary>The runtime, for DisposeAsync - which may be the first thing the component did.</summary>
        public BonboardingRuntime? Close()
        {
            // After Close, Get throws ObjectDisposedException unless the runtime had already been
            // resolved.
            this._closed = true;
            return this._runtime;
        }
    }

    /// <summary>Whether the app has turned on the 'Bit.Bonboarding.LazyLoad' runtime switch.</summary>
    private static bool IsLazyLoaded => AppContext.TryGetSwitch("Bit.Bonboarding.LazyLoad", out var enabled) && enabled;

    /// <summary>The whole lib, however it was registered - so it's a drop-in DI.</summary>
    public IBonboardingService Service => this._service ??= this._services.GetRequiredService<IBonboardingService>();

    /// <summary>The checklists registered so far - the lib's builtins and whatever the host registered.</summary>
    public BonboardingGuidanceRegistry Guidance => this._guidance ??= this._services.GetRequiredService<BonboardingGuidanceRegistry>();

    /// <summary>The host components currently live, keyed by the built-in host's SessionId.</summary>
    public BonboardingHostRegistry Hosts => this._hosts ??= this._services.GetRequiredService<BonboardingHostRegistry>();

    /// <summary>
    /// Each property resolves on first read and caches, so a missing service fails only when
    /// something reads it.
    /// </summary>
    public IBonboardingInterop Interop => this._interop ??= this._services.GetRequiredService<IBonboardingInterop>();

    public IBonboardingLocalizer Localizer => this._localizer ??= this._services.GetRequiredService<IBonboardingLocalizer>();

    public TimeProvider Time => this._time ??= this._services.GetRequiredService<TimeProvider>();

    /// <summary>The runtime for a container - built on first use, from its registered services when those exist, from the circuit's own IJSRuntime when the lazy load switch is on.</summary>
    public static BonboardingRuntime Of(IServiceProvider services) => Of(services, component: false);

    private static BonboardingRuntime Of(IServiceProvider services, bool component)
    {
        // The caller's container is the key for registered runtimes, so each container gets its
        // own.
        var key = services ?? throw new ArgumentNullException(nameof(services));

        if (_registered.TryGetValue(key, out var existing)) return existing;

        // Registered services take precedence over the lazy load switch.
        if (services.GetService<IBonboardingService>() is { } registered)
        {
            // GetOrAdd keeps whichever instance was stored first, so concurrent callers share one
            // runtime.
            return _registered.GetOrAdd(key, new BonboardingRuntime(key) { _service = registered });
        }

        // Without registration and without the switch, this always throws.
        if (!IsLazyLoaded)
        {
            throw new InvalidOperationException(
                "Bit.Bonboarding's services are not registered: call builder.Services.AddBitBonboardingServices() in Program.cs - " +
                "in a Blazor Web App, in both the server and the client project. A WebAssembly app that lazy loads Bit.Bonboarding, " +
                "and so cannot register them, turns on the 'Bit.Bonboarding.LazyLoad' runtime switch instead: " +
                "<RuntimeHostConfigurationOption Include=\"Bit.Bonboarding.LazyLoad\" Value=\"true\" /> in its .csproj.");
        }

        // The lazy load path keys on IJSRuntime, so a container without one can't use it.
        var js = services.GetService<IJSRuntime>()
            ?? throw new InvalidOperationException(
                "Bit.Bonboarding's services are not registered, and the 'Bit.Bonboarding.LazyLoad' switch has Bonboarding " +
                "create its own for each browser connection - which needs the IJSRuntime of a Blazor app, and this container " +
                "has none. Call builder.Services.AddBitBonboardingServices() in Program.cs.");

        // The TryGetValue first avoids building a whole set of services when the circuit already
        // has one; GetOrAdd may still build one that is discarded if another caller wins.
        var runtime = _own.TryGetValue(js, out var resolved) ? resolved : _own.GetOrAdd(js, Create(new ComponentServices(key), js));

        // Only component resolutions redirect a lazy-load runtime; a registered runtime's
        // container is never replaced.
        if (component && runtime._services is ComponentServices components) components.UseComponents(key);

        return runtime;
    }

    /// <summary>The mirror image of AddBitBonboardingServices: the same defaults, built here for one circuit - each runtime gets its own, exactly as a host that registers two copies of these services gets two of everything.</summary>
    private static BonboardingRuntime Create(ComponentServices app, IJSRuntime js)
    {
        // Each service falls back to a built-in default when the container lacks it, mirroring the
        // registered defaults.
        var options = app.GetService<IOptions<BonboardingOptions>>() ?? Options.Create(new BonboardingOptions());
        var factory = app.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance;
        var time = app.GetService<TimeProvider>() ?? TimeProvider.System;

        var guidance = new BonboardingGuidanceRegistry();
        var interop = app.GetService<IBonboardingInterop>() ?? 
            ActivatorUtilities.CreateInstance<BonboardingInterop>(app, js, options, new Logger<BonboardingInterop>(factory));
        var store = app.GetService<IBonboardingStore>() ?? 
            ActivatorUtilities.CreateInstance<BonboardingBrowserStore>(app, interop, options,
                new Logger<BonboardingBrowserStore>(factory), app);
        var localizer = app.GetService<IBonboardingLocalizer>() ?? ActivatorUtilities.CreateInstance<BonboardingDefaultLocalizer>(app, options);

        // The same ComponentServices is passed as the service's container, so it sees the switch
        // to the component's container too.
        var service = ActivatorUtilities.CreateInstance<BonboardingService>(app, options, interop, store, localizer, app, factory, guidance, time);

        // A fresh host registry per circuit: claims never cross circuits.
        return new BonboardingRuntime(app) { _service = service, _guidance = guidance, _hosts = new BonboardingHostRegistry(), _interop = interop, _localizer = localizer, _time = time };
    }

    /// <summary>Resolves up front what the component needs, so a bad container fails here rather than later.</summary>
    private BonboardingRuntime Resolve(Needs needs)
    {
        // Resolving each needed service eagerly surfaces a missing registration inside Handle.Get,
        // where it is captured.
        if (needs.HasFlag(Needs.Service)) _ = this.Service;
        if (needs.HasFlag(Needs.Guidance)) _ = this.Guidance;
        if (needs.HasFlag(Needs.Hosts)) _ = this.Hosts;
        if (needs.HasFlag(Needs.Interop)) _ = this.Interop;
        if (needs.HasFlag(Needs.Localizer)) _ = this.Localizer;
        if (needs.HasFlag(Needs.Time)) _ = this.Time;

        return this;
    }

    /// <summary>The container the lib's own services are resolved from: it forwards to the container that first built the runtime, and switches once to the container of the first component that resolves it.</summary>
    private sealed class ComponentServices(IServiceProvider services) : IServiceProvider, ISupportRequiredService, IKeyedServiceProvider
    {
        private IServiceProvider _services = services;
        private bool _fromComponent;

        // Only the first component's container is taken; the services already built stay the
        // circuit's state for the rest of its life.
        public void UseComponents(IServiceProvider services)
        {
            // Only the first call switches; later components' containers are ignored.
            if (this._fromComponent) return;

            this._services = services;
            this._fromComponent = true;
        }

        public object? GetService(Type serviceType) => this._services.GetService(serviceType);

        public object GetRequiredService(Type serviceType) => this._services.GetRequiredService(serviceType);

        /// <summary>
        /// Keyed lookups fail when the current container doesn't support them.
        /// </summary>
        public object? GetKeyedService(Type serviceType, object? serviceKey) => this.Keyed.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) => this.Keyed.GetRequiredKeyedService(serviceType, serviceKey);

        private IKeyedServiceProvider Keyed =>
            this._services as IKeyedServiceProvider ?? throw new InvalidOperationException("This service provider doesn't support keyed services.");
    }
}
