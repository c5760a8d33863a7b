using System.Diagnostics;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Bit.BevTools;

/// <summary>
/// Everything BevTools records for one circuit (one service scope): the components, the timeline, the
/// requests, errors, logs, interop calls, forms and state, and the panel's view of them.
/// </summary>
public sealed class BevToolsSession : IDisposable
{
    private static long _lastId;
    private readonly HashSet<Assembly> _symbols = [];
    private long _version;

    public BevToolsSession(IServiceProvider services, BevToolsOptions options, BevToolsRegistry registry)
    {
        Services = services;
        Options = options;
        Registry = registry;
        Id = Interlocked.Increment(ref _lastId);
        StartedAt = DateTimeOffset.UtcNow;
        StartedTicks = Stopwatch.GetTimestamp();

        var environment = services.GetService<IHostEnvironment>();
        ValueAccessIsConfigured = options.ValueAccess is not null;
        // Unset, the values are shown in full in Development and not at all elsewhere.
        ValueAccess = options.ValueAccess ?? (environment?.IsDevelopment() != false ? BevToolsValueAccess.Full : BevToolsValueAccess.None);

        Redactor = new BevToolsRedactor(options.SensitiveNamePatterns);
        Inspector = new BevToolsObjectInspector(this);
        Timeline = new BevToolsTimelineStore(this);
        Components = new BevToolsComponentStore(this);
        Http = new BevToolsHttpStore(this);
        Errors = new BevToolsErrorStore(this);
        Interop = new BevToolsInteropStore(this);
        Diagnostics = new BevToolsDiagnosticsEngine(this);
        State = new BevToolsStateStore(this);
        RenderTracker = new BevToolsRenderTracker(this);
        Commands = new BevToolsCommandRegistry(this);
        Logs = new BevToolsLogStore(this, options);
        Forms = new BevToolsFormTracker(this);
        Leaks = new BevToolsLeakTracker(this);
        Memory = new BevToolsMemoryTrend();
        Ui = new BevToolsUiState(this);

        if (options.UseFrameworkInstrumentation && registry.IsEnabled)
            BevToolsActivityObserver.Start();
    }

    /// <summary>Whether the service provider belongs to an ASP.NET Core server, which serves many users.</summary>
    public static bool HostsAServer(IServiceProvider services)
        => services.GetService(Type.GetType("Microsoft.AspNetCore.Hosting.Server.IServer, Microsoft.AspNetCore.Hosting.Server.Abstractions") ?? typeof(void)) is not null;

    public long Id { get; }

    public IServiceProvider Services { get; }

    public BevToolsOptions Options { get; }

    public BevToolsRegistry Registry { get; }

    /// <summary>Set when the session was attached at runtime rather than registered at startup.</summary>
    internal BevToolsRuntimeAttachment? Attachment { get; init; }

    public bool IsAttachedAtRuntime => Attachment is not null;

    public bool IsEnabled => Registry.IsEnabled && !IsDisposed;

    public bool IsDisposed { get; private set; }

    /// <summary>False while paused: nothing new is recorded.</summary>
    public bool IsCapturing => PausedAt is null;

    public DateTimeOffset? PausedAt { get; private set; }

    /// <summary>Whether a renderer has been claimed: the session sees a live, interactive tree.</summary>
    public bool IsInteractive => Components.Renderer is not null;

    public bool IsInMultiUserHost => HostsAServer(Services);

    public string Platform => OperatingSystem.IsBrowser() ? "WebAssembly" : HostsAServer(Services) ? "Server" : "Hybrid";

    /// <summary>The render mode of the panel's own tree, when it has one.</summary>
    public string? RenderModeName { get; internal set; }

    public DateTimeOffset StartedAt { get; }

    public long StartedTicks { get; }

    /// <summary>Changes whenever something was recorded; the panel re-renders its tabs on a change.</summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>Markers put down; the timeline numbers new ones from it.</summary>
    public int MarkerCount { get; set; }

    /// <summary>The UI event (or navigation) being handled right now, which what happens next is attributed to.</summary>
    public long? CurrentTriggerEventId { get; internal set; }

    public BevToolsValueAccess ValueAccess { get; }

    public bool ValueAccessIsConfigured { get; }

    /// <summary>Forcing a full garbage collection stalls every user of a shared process: only where one user is served, or in Development.</summary>
    public bool AllowsForcedCollection => !IsInMultiUserHost || Services.GetService<IHostEnvironment>()?.IsDevelopment() == true;

    public bool AllowsStateRestore => ValueAccess == BevToolsValueAccess.Full;

    /// <summary>Whether the framework's component activity source and meter are on.</summary>
    public (bool HasSource, bool HasMetrics) FrameworkInstrumentation => BevToolsActivityObserver.Observed(this);

    public BevToolsUiState Ui { get; }

    public BevToolsObjectInspector Inspector { get; }

    public BevToolsRedactor Redactor { get; }

    /// <summary>The panel component drawing this session, once it rendered.</summary>
    public IComponent? PanelComponent { get; internal set; }

    public BevToolsPrerenderSummary? Prerender { get; internal set; }

    public IReadOnlyList<BevToolsCapability> Capabilities => BevToolsCapabilityReport.For(this);

    public BevToolsOverheadMeter Overhead { get; } = new();

    public BevToolsBrowserState Browser { get; } = new();

    public BevToolsTimelineStore Timeline { get; }

    public BevToolsComponentStore Components { get; }

    public BevToolsHttpStore Http { get; }

    public BevToolsErrorStore Errors { get; }

    public BevToolsInteropStore Interop { get; }

    public BevToolsDiagnosticsEngine Diagnostics { get; }

    public BevToolsStateStore State { get; }

    public BevToolsRenderTracker RenderTracker { get; }

    public BevToolsCommandRegistry Commands { get; }

    internal BevToolsLogStore Logs { get; }

    internal BevToolsFormTracker Forms { get; }

    internal BevToolsLeakTracker Leaks { get; }

    public BevToolsMemoryTrend Memory { get; }

    /// <summary>Lifecycle timings per component type, from the framework's meter.</summary>
    public Dictionary<string, BevToolsLifecycleTypeMetrics> TypeMetrics { get; } = new(StringComparer.Ordinal);

    /// <summary>Raised (on any thread) after <see cref="Touch"/>.</summary>
    public event Action? Changed;

    /// <summary>Notes that something changed, so the panel redraws.</summary>
    public void Touch()
    {
        Interlocked.Increment(ref _version);
        Changed?.Invoke();
    }

    /// <summary>Adds a marker to the timeline, to find a moment again later.</summary>
    /// <returns>The marker's event id; 0 while capture is paused, when nothing is recorded.</returns>
    public long AddMarker(string? title = null)
    {
        if (!IsCapturing)
            return 0;
        var id = Timeline.Record(new BevToolsEvent
        {
            Kind = BevToolsEventKind.Custom,
            Category = "marker",
            Title = string.IsNullOrWhiteSpace(title) ? $"Marker {MarkerCount + 1}" : title,
        });
        Touch();
        return id;
    }

    public void PauseCapture()
    {
        PausedAt ??= DateTimeOffset.UtcNow;
        Touch();
    }

    public void ResumeCapture()
    {
        PausedAt = null;
        Touch();
    }

    /// <summary>Clears every store, keeping the components that are alive.</summary>
    public void ClearAll()
    {
        Timeline.Clear();
        Http.Clear();
        Errors.Clear();
        Interop.Clear();
        Logs.Clear();
        Diagnostics.Clear();
        MarkerCount = 0;
        Touch();
    }

    /// <summary>Shows the component in the panel's inspector, opening the panel.</summary>
    public void InspectExternally(BevToolsComponentRecord record)
    {
        Ui.SelectedComponentId = record.InstanceId;
        Ui.Open("components", null);
    }

    /// <summary>Notes that symbols (PDBs) of the assembly are wanted for source locations.</summary>
    public bool WantSymbols(Assembly assembly)
    {
        lock (_symbols) return _symbols.Add(assembly);
    }

    internal bool IsOwnWork => BevToolsSessionResolver.IsBevToolsWork;

    public void Dispose()
    {
        if (IsDisposed)
            return;
        IsDisposed = true;
        Components.Dispose();
        BevToolsSessionResolver.Forget(this);
        Changed = null;
    }
}
