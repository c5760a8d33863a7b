/*
 * Hosts BevTools in the page as a Blazor component. On first render it attaches the session to the
 * renderer and subscribes to navigation. When interactive, it also starts a 250 ms timer and
 * imports bit-bevtools.js as the browser bridge. Session and UI changes only set a dirty flag. The
 * timer's Tick, run on the renderer's dispatcher, refreshes the component tree while the panel is
 * open, runs diagnostics every fourth tick, and re-renders when the flag was set or a notice ran
 * out. JS-invokable methods take the bridge's reports into the session, and DisposeAsync undoes
 * the subscriptions, the timer and the bridge.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Bit.BevTools;

/// <summary>
/// The root of BevTools in the page: the badge, the docked panel with its tabs, the command palette and the
/// browser bridge (bit-bevtools.js). It cascades itself to the tabs, with the session's version under the
/// name <c>bev-rev</c> so a tab re-renders when something was recorded.
/// </summary>
public partial class BevToolsPanel : ComponentBase, IBevToolsCommandContext, IAsyncDisposable
{
    private const string ModulePath = "./_content/Bit.BevTools/bit-bevtools.js";
    /// <summary>
    /// Used both as the href of the fallback link in the render and as the argument to the bridge's
    /// prefetch.
    /// </summary>
    private const string StylesheetPath = "_content/Bit.BevTools/bit-bevtools.css";

    /// <summary>The built-in tabs, in the order they are shown.</summary>
    private static readonly (string Id, string Title, Type Type)[] BuiltIns =
    [
        ("components", "Components", typeof(BevToolsComponentsPanel)),
        ("timeline", "Timeline", typeof(BevToolsTimelinePanel)),
        ("profiler", "Profiler", typeof(BevToolsProfilerPanel)),
        ("network", "Network", typeof(BevToolsNetworkPanel)),
        ("logs", "Logs", typeof(BevToolsLogsPanel)),
        ("errors", "Errors", typeof(BevToolsErrorsPanel)),
        ("interop", "JS interop", typeof(BevToolsInteropPanel)),
        ("forms", "Forms", typeof(BevToolsFormsPanel)),
        ("state", "State", typeof(BevToolsStatePanel)),
        ("routing", "Routing", typeof(BevToolsRoutingPanel)),
        ("services", "Services", typeof(BevToolsServicesPanel)),
        ("browser", "Browser", typeof(BevToolsBrowserPanel)),
        ("diagnostics", "Diagnostics", typeof(BevToolsDiagnosticsPanel)),
        ("runtime", "Runtime", typeof(BevToolsRuntimePanel)),
        ("about", "About", typeof(BevToolsAboutPanel)),
    ];

    /// <summary>
    /// Keeps the order of BuiltIns.
    /// </summary>
    public static IReadOnlyList<string> BuiltInPanelIds { get; } = [.. BuiltIns.Select(b => b.Id)];

    /// <summary>
    /// The match is ordinal, so ids are case-sensitive.
    /// </summary>
    public static bool IsBuiltInPanelId(string id) => BuiltIns.Any(b => string.Equals(b.Id, id, StringComparison.Ordinal));

    /// <summary>Set once the stylesheet was put into the page ahead of the panel (by the loader's prefetch).</summary>
    public static bool StylesheetInPage { get; internal set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    IServiceProvider IBevToolsCommandContext.Services => Services;

    public BevToolsSession Session { get; private set; } = default!;

    public BevToolsUiState Ui => Session.Ui;

    /// <summary>The app's service registrations, or null when they were not captured.</summary>
    public BevToolsServiceGraph? Graph => Session.Registry.ServiceGraph;

    /// <summary>The extensions' tabs this platform shows.</summary>
    public IReadOnlyList<BevToolsPanelDescriptor> ExtensionPanels
        => [.. Session.Registry.Panels.Where(p => p.RequiredPlatform is null || p.RequiredPlatform == Session.Platform)];

    private IJSObjectReference? _module;
    private DotNetObjectReference<BevToolsPanel>? _self;
    private Timer? _timer;
    private string? _notice;
    private DateTimeOffset _noticeUntil;
    private string? _focusSelector;
    private bool _focusPreferOpener;
    /// <summary>
    /// Holds -1 until the first BuildRenderTree stores Session.Version.
    /// </summary>
    private long _renderedVersion = -1;
    /// <summary>
    /// Holds 0 or 1. Change events set it and Tick reads and resets it in one Interlocked exchange,
    /// so a change between the read and the reset is not lost.
    /// </summary>
    private int _dirty;
    /// <summary>
    /// Counts ticks while the panel is open, so diagnostics run on every fourth one.
    /// </summary>
    private int _ticks;
    private bool _disposed;

    protected override void OnInitialized()
    {
        // Throws when no session resolves, so the panel never renders without one.
        Session = BevToolsRuntimeAttacher.Resolve(Services)
                  ?? throw new InvalidOperationException("BevToolsPanel needs a BevTools session: register BevTools (AddBitBevToolsServices) or open it through BevToolsLoader.");
        // The panel registers itself and listens to both session and UI changes; DisposeAsync
        // undoes all three.
        Session.PanelComponent = this;
        Session.Changed += OnSessionChanged;
        Session.Ui.Changed += OnSessionChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing is attached while the session is disabled, and the attach steps run only as part
        // of the first render.
        if (!Session.IsEnabled)
            return;
        if (firstRender)
        {
            // A session attached at runtime goes through the attacher, while one registered at
            // startup is attached by the panel itself.
            if (Session.IsAttachedAtRuntime)
                BevToolsRuntimeAttacher.AttachToRenderer(Session, this);
            else
                AttachRegistered();
            BevToolsSessionResolver.NoteCurrentContext(Session);
            Navigation.LocationChanged += OnLocationChanged;
            // Once set it is kept, so the first interactive render names the render mode and a
            // static render leaves it null.
            Session.RenderModeName ??= RendererInfo.IsInteractive ? RendererInfo.Name : null;
            if (RendererInfo.IsInteractive)
            {
                // Renders the session noticed are coalesced: at most four redraws a second.
                _timer = new Timer(_ => Tick(), null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
                // A static render gets neither the timer nor the bridge.
                await StartBridgeAsync();
            }
        }
        // A focus request from FocusAfterRender is used once, after the render that followed it.
        // Without a module it waits for a later render.
        if (_focusSelector is { } selector && _module is not null)
        {
            _focusSelector = null;
            await Try(() => _module.InvokeVoidAsync("focus", selector, _focusPreferOpener).AsTask());
        }
    }

    /// <summary>
    /// A session registered at startup has no runtime attachment: the panel claims its renderer, puts the tracking
    /// activator into the scope's activator hook (or around the renderer's own activator), and tracks the components
    /// already alive.
    /// </summary>
    private void AttachRegistered()
    {
        // A renderer already noted is left alone, so another render or panel on it does not attach
        // twice.
        if (BevToolsBlazorReflection.ResolveRenderer(this, out _) is not { } renderer || Session.Components.Renderers.Contains(renderer))
            return;
        Session.Components.NoteRenderer(renderer);
        var hook = Services.GetService<IComponentActivator>() as BevToolsActivatorHook;
        // With the hook, the tracking activator wraps the hook's untracked activator. Without it,
        // the inner activator is null and the renderer's own activator is wrapped instead.
        var activator = new BevToolsComponentActivator(Services, Session, Session.Options, hook is null ? null : new BevToolsInnerActivator(hook.Untracked));
        if (hook is not null)
            hook.Interceptor = activator;
        // An activator the app registered after BevTools' hook is the one the renderer creates components with.
        else
            BevToolsRuntimeAttacher.WrapRendererActivator(Session, renderer, out _);
        // Components created before the activator was in place are tracked from the renderer's
        // current states. Null states give none.
        foreach (var state in BevToolsBlazorReflection.ComponentStates(renderer) ?? [])
            activator.TrackExisting(state.Component);
        // The scope's HttpClient, when the app builds it by hand, gets the recording handler in front of its own.
        if (Session.Options.TrackHttp)
            BevToolsRuntimeAttacher.AttachHttpClient(Services, Session, null);
        // Refreshes with render true so the tree includes what was just tracked.
        Session.Components.Refresh(render: true);
    }

    /// <summary>
    /// Records the app's navigations. A framework Router's come from its route activity; an app's own router
    /// raises none.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // While a live Router exists, navigations are left to its route activity, so each one is
        // recorded once.
        if (Session.Components.All.Any(c => !c.IsDisposed && c.Component is Router))
            return;
        Session.Timeline.Record(new BevToolsEvent
        {
            Kind = BevToolsEventKind.Navigation,
            Category = "navigation",
            Title = "Navigate to " + Session.Redactor.RedactUrl("/" + Navigation.ToBaseRelativePath(e.Location)),
        });
        Session.Touch();
    }

    private async Task StartBridgeAsync()
    {
        // Marks the bridge setup as BevTools' own work, so logging it causes is skipped by
        // BevToolsLoggerProvider.
        using var own = BevToolsSessionResolver.BeginBevToolsWork();
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
            // Every page needs the stylesheet (on Server, StylesheetInPage speaks for the first page only); adding it is idempotent.
            if (await _module.InvokeAsync<bool>("prefetchStylesheet", StylesheetPath))
                StylesheetInPage = true;
            _self = DotNetObjectReference.Create(this);
            var options = Session.Options;
            // attach returns the bridge's target id, which CheckAccessibilityAsync later puts on
            // each finding.
            Session.Browser.TargetId = await _module.InvokeAsync<string?>("attach", _self, new
            {
                shortcut = options.Ui.ToggleShortcut,
                bridge = options.EnableBrowserBridge,
                sockets = options.TrackWebSockets,
                responsiveness = options.TrackResponsiveness,
                maxStringLength = options.MaxStringLength,
            });
            // Set only after attach succeeded, and it mirrors EnableBrowserBridge, so a disabled
            // bridge reads as not attached even though the module loaded.
            Session.Browser.BridgeAttached = options.EnableBrowserBridge;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or InvalidOperationException)
        {
            // If the import failed, _module stays null and the bridge calls below do nothing. If a
            // later step failed, the module is kept.
            Session.Browser.BridgeAttached = false;
            Session.Browser.BridgeError = ex.Message;
        }
    }

    /// <summary>
    /// Only marks the panel dirty. The redraw waits for the next Tick, so any number of changes
    /// costs at most one render per tick.
    /// </summary>
    private void OnSessionChanged() => Interlocked.Exchange(ref _dirty, 1);

    private void Tick()
    {
        // Checked on the timer thread before dispatching, and again inside, since disposal can
        // happen in between.
        if (_disposed || !Session.IsEnabled)
            return;
        // On the renderer's dispatcher, so the component states are read between renders, not during one.
        _ = InvokeAsync(() =>
        {
            if (_disposed)
                return;
            if (Ui.IsOpen)
            {
                // The refresh and the diagnostics count as BevTools' own work.
                using (BevToolsSessionResolver.BeginBevToolsWork())
                {
                    var started = Stopwatch.GetTimestamp();
                    // render false refreshes the tree's data without asking for a redraw; the
                    // dirty flag decides that below.
                    Session.Components.Refresh(render: false);
                    // The time is charged to tree refresh in the overhead meter.
                    Session.Overhead.AddTreeRefresh(Stopwatch.GetTimestamp() - started);
                    // The rules run every second, if something was recorded since their last run, over all that is
                    // recorded; a finding Clear removed is not listed again until Re-run.
                    if (++_ticks % 4 == 0)
                        Session.Diagnostics.Evaluate(false);
                }
            }
            // The exchange runs first, so it always resets the flag. A notice past its four
            // seconds forces one render, in which BuildPanel drops it.
            if (Interlocked.Exchange(ref _dirty, 0) == 1 || _notice is not null && DateTimeOffset.UtcNow > _noticeUntil)
                StateHasChanged();
        });
    }

    // ---- what the tabs and commands call ----

    public void ShowPanel(string panelId, string? query = null)
    {
        // Opening a tab closes the command palette.
        Ui.CommandPaletteOpen = false;
        Ui.Open(panelId, query);
    }

    /// <summary>Shows the component in the components tab.</summary>
    public void SelectComponent(long instanceId)
    {
        Ui.SelectedComponentId = instanceId;
        // The selection is set before the tab opens, so the components tab renders with it.
        ShowPanel("components");
    }

    /// <summary>Selects the component in the components tab without switching tabs, and outlines it in the page.</summary>
    public void InspectComponent(long instanceId)
    {
        Ui.SelectedComponentId = instanceId;
        // Runs unawaited. Without a bridge or a known component it does nothing, and JS failures
        // are absorbed by Try.
        _ = HighlightAsync(instanceId, false);
    }

    public void SelectEvent(long eventId)
    {
        Ui.SelectedEventId = eventId;
        ShowPanel("timeline");
    }

    public void SelectError(long errorId)
    {
        Ui.SelectedErrorId = errorId;
        ShowPanel("errors");
    }

    public void SelectHttp(long requestId)
    {
        Ui.SelectedHttpId = requestId;
        ShowPanel("network");
    }

    public void SelectLog(long logId)
    {
        Ui.SelectedLogId = logId;
        ShowPanel("logs");
    }

    public void Notify(string message)
    {
        _notice = message;
        // The notice shows for four seconds, and Tick redraws once after that to remove it.
        _noticeUntil = DateTimeOffset.UtcNow.AddSeconds(4);
        Refresh();
    }

    /// <summary>Redraws the panel now.</summary>
    public void Refresh() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Same as Refresh, which goes through InvokeAsync so it can be called off the renderer's
    /// dispatcher.
    /// </summary>
    public void RefreshView() => Refresh();

    /// <summary>Moves the focus to <paramref name="selector"/> after the next render.</summary>
    public void FocusAfterRender(string selector, bool preferOpener = false)
    {
        // Only the latest selector is kept. Nothing renders here, so the focus moves only after
        // some later render.
        _focusSelector = selector;
        _focusPreferOpener = preferOpener;
    }

    public void ToggleFlashRenders(ChangeEventArgs e)
    {
        // Only a boolean true turns flashing on; null, a string or any other value turns it off.
        Ui.FlashRenders = e.Value is true;
        Ui.Touch();
    }

    public Task<bool> CopyAsync(string text) => CopyTextAsync(text);

    /// <summary>
    /// False when the bridge is not attached or the JS call failed; otherwise the module's own
    /// boolean.
    /// </summary>
    public async Task<bool> CopyTextAsync(string text)
        => _module is not null && await Try(() => _module.InvokeAsync<bool>("copy", text).AsTask());

    public async Task<bool> DownloadTextAsync(string fileName, string content, string contentType = "text/plain")
        => _module is not null && await Try(() => _module.InvokeAsync<bool>("download", fileName, content, contentType).AsTask());

    /// <summary>Outlines the component's markup in the page, scrolling it into view when asked.</summary>
    public async Task HighlightAsync(long instanceId, bool scroll)
    {
        // Does nothing without the bridge or for an unknown component.
        if (_module is null || Session.Components.Get(instanceId) is not { } record)
            return;
        // No hint, for example no element reached in the frames, means no outline.
        if (HighlightHint(record) is not { } hint)
            return;
        await Try(() => _module.InvokeVoidAsync("highlight", hint, record.DisplayName, scroll).AsTask());
    }

    /// <summary>
    /// What the page's element for a component looks like: the first element it renders (through child components
    /// it starts with), its id and classes, and the elements around it on the way from the root.
    /// </summary>
    private object? HighlightHint(BevToolsComponentRecord record)
    {
        if (record.Component is not { } component || (record.Renderer ?? Session.Components.Renderer) is not { } renderer
            || BevToolsBlazorReflection.ComponentStates(renderer) is not { } states)
            return null;
        // Maps component ids to states, so a Component frame can be followed to the child's
        // frames.
        var byId = states.ToDictionary(s => s.ComponentId);
        var state = states.FirstOrDefault(s => ReferenceEquals(s.Component, component));
        // Descends through leading child components for up to 32 levels. If no element turns up by
        // then, there is no hint.
        for (var depth = 0; state is not null && depth < 32; depth++)
        {
            if (BevToolsBlazorReflection.CurrentFramesInPlace(state) is not { } range)
                return null;
            var frames = range.Array;
            ComponentState? next = null;
            // Scans the current frames in order. The first Element frame gives the hint, but a
            // Component frame met first means the markup starts inside that child, so the walk
            // moves there.
            for (var i = 0; i < range.Count; i++)
            {
                var frame = frames[i];
                if (frame.FrameType == RenderTreeFrameType.Element)
                {
                    string? id = null, classes = null;
                    // Attribute frames directly follow their element's frame, so the scan stops at
                    // the first frame of another type.
                    for (var a = i + 1; a < range.Count && frames[a].FrameType == RenderTreeFrameType.Attribute; a++)
                    {
                        if (frames[a].AttributeName == "id") id = frames[a].AttributeValue as string;
                        else if (frames[a].AttributeName == "class") classes = frames[a].AttributeValue as string;
                    }
                    // The path comes from BevToolsDomMap for the selected component, with "#c"
                    // entries dropped, while tag, id and classes come from the first element
                    // found.
                    var location = BevToolsDomMap.Locate(Session, record, out _);
                    return new
                    {
                        tag = frame.ElementName,
                        id,
                        classes = (classes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries),
                        path = location?.Path.Where(p => p.Kind != "#c").Select(p => p.Kind).ToArray() ?? [],
                        ordinal = 0,
                    };
                }
                if (frame.FrameType == RenderTreeFrameType.Component)
                {
                    next = byId.GetValueOrDefault(frame.ComponentId);
                    break;
                }
            }
            // With no element and no child component, next is null and the loop ends with no hint.
            state = next;
        }
        return null;
    }

    /// <summary>Outlines the element behind an accessibility finding.</summary>
    public async Task HighlightFindingAsync(int index, string rule)
    {
        if (_module is not null)
            await Try(() => _module.InvokeVoidAsync("highlightFinding", index, rule).AsTask());
    }

    /// <summary>Runs the page checks of bit-bevtools.js and keeps what they found in <see cref="BevToolsSession.Browser"/>.</summary>
    public async Task CheckAccessibilityAsync(bool quiet)
    {
        var browser = Session.Browser;
        if (_module is null)
        {
            // Records the reason and returns without setting the check time or calling Touch.
            browser.AccessibilityError = "The browser bridge is not attached.";
            return;
        }
        try
        {
            var findings = await _module.InvokeAsync<BevToolsA11yFinding[]>("checkAccessibility");
            // Each finding is tagged with the target id that attach returned.
            foreach (var finding in findings)
                finding.TargetId = browser.TargetId;
            browser.Accessibility = findings;
            browser.AccessibilityError = null;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException)
        {
            browser.AccessibilityError = ex.Message;
        }
        // The time is set whether the check worked or not. A failure keeps the previous findings.
        browser.AccessibilityCheckedAt = DateTimeOffset.UtcNow;
        // The toast counts the stored findings, "1 accessibility finding" or "3 accessibility
        // findings", which after a failure are the previous check's. It says the check failed only
        // when none were ever stored.
        if (!quiet)
            Notify(browser.Accessibility is { Count: var count } ? $"{count} accessibility finding{(count == 1 ? "" : "s")}" : "The check failed");
        Session.Touch();
    }

    /// <summary>Reads the page's local and session storage (values redacted by name) and what else it stores.</summary>
    public async Task LoadStorageAsync()
    {
        var browser = Session.Browser;
        // Shows the read as in progress until both outcomes below clear it.
        browser.StorageReading = true;
        try
        {
            // A missing bridge is thrown as InvalidOperationException, so it lands in the same
            // catch and sets StorageError.
            if (_module is null)
                throw new InvalidOperationException("The browser bridge is not attached.");
            var read = await _module.InvokeAsync<StorageRead>("readStorage");
            browser.LocalStorage = Entries(read.Local);
            browser.SessionStorage = Entries(read.Session);
            // App storage is taken as the bridge sent it, with no redaction here.
            browser.AppStorage = read.App;
            browser.StorageError = null;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or InvalidOperationException)
        {
            browser.StorageError = ex.Message;
        }
        // Cleared after both outcomes, and the read time is set either way.
        browser.StorageReading = false;
        browser.StorageReadAt = DateTimeOffset.UtcNow;
        Session.Touch();
    }

    private BevToolsStorageEntry[] Entries(StorageItem[]? items)
        => [.. (items ?? []).Select(i =>
        {
            // With value access None every value is masked, not only those with sensitive names.
            var redacted = Session.ValueAccess == BevToolsValueAccess.None || Session.Redactor.IsSensitiveName(i.Key);
            var preview = redacted ? "***" : BevToolsRedactor.RedactText(i.Preview ?? "");
            // The entry is flagged as redacted when its key was masked or when RedactText changed
            // the preview.
            return new BevToolsStorageEntry(i.Key, preview, redacted || preview != (i.Preview ?? ""), i.Size);
        })];

    /// <summary>Asks for the app's symbols (PDBs) so source locations can be shown, and redraws when they may have come.</summary>
    public Task LoadSymbolsAsync(Assembly assembly)
    {
        // WantSymbols decides whether a redraw is worth it; nothing is awaited here.
        if (Session.WantSymbols(assembly))
            Refresh();
        return Task.CompletedTask;
    }

    // ---- what the browser bridge reports ----

    [JSInvokable]
    public void Toggle()
    {
        // Closing also closes the palette. Opening goes through Ui.Open with no tab and no query.
        if (Ui.IsOpen)
        {
            Ui.IsOpen = false;
            Ui.CommandPaletteOpen = false;
            Ui.Touch();
        }
        else
            Ui.Open(null, null);
        // Redraws at once instead of waiting for the next tick.
        Refresh();
    }

    [JSInvokable]
    public void OpenPalette()
    {
        // Opens the panel and the palette together, even from the closed badge.
        Ui.IsOpen = true;
        Ui.CommandPaletteOpen = true;
        Ui.Touch();
        Refresh();
    }

    [JSInvokable]
    public void ReportBrowser(BrowserReport report)
    {
        var browser = Session.Browser;
        // The snapshot is applied first. A missing reconnect state keeps the last one, and the
        // counts are replaced with the bridge's totals.
        browser.Apply(report.Snapshot);
        browser.ReconnectState = report.ReconnectState ?? browser.ReconnectState;
        browser.ReconnectCount = report.ReconnectCount;
        browser.JsErrorCount = report.JsErrorCount;
        browser.JsToDotNetCalls = report.JsToDotNetCalls;
        browser.JsToDotNetUnlisted = report.JsToDotNetUnlisted;
        // The bridge runs in this tab's page, so the calls it lists are this session's.
        foreach (var call in report.JsToDotNet ?? [])
        {
            // Every listed call goes to Interop.Add, which itself drops calls while capture is
            // paused or interop tracking is off. At and StartTicks go back by age plus duration: a
            // call that ended 200 ms ago after 50 ms started 250 ms ago, which is 250 × Frequency
            // / 1000 ticks.
            Session.Interop.Add(Session, new BevToolsJsInteropRecord
            {
                Id = Session.Interop.NextId(),
                // The bridge measures the age from the call's end; the record marks its start, as a .NET → JS one does.
                At = DateTimeOffset.UtcNow.AddMilliseconds(-call.AgeMs - call.DurationMs),
                Direction = BevToolsJsInteropDirection.JsToDotNet,
                Identifier = call.Method,
                ArgumentCount = call.Args,
                DurationMs = call.DurationMs,
                TotalDurationMs = call.DurationMs,
                Succeeded = call.Success,
                Error = call.Error,
                StartTicks = Stopwatch.GetTimestamp() - (long)((call.AgeMs + call.DurationMs) * Stopwatch.Frequency / 1000),
            });
        }
        // These three totals are replaced with each report's values.
        browser.EnhancedNavigations = report.EnhancedNavigations;
        browser.ResourceLoadErrors = report.ResourceLoadErrors;
        browser.CspViolations = report.CspViolations;
        // Socket stats are replaced only when the report carries them, and the time is noted then.
        if (report.Sockets is { } sockets)
        {
            browser.Sockets = sockets;
            browser.SocketsReportedAt = DateTimeOffset.UtcNow;
        }
        // JS errors reach the timeline only while capturing; JsErrorCount above is updated
        // regardless.
        if (report.JsErrors is { Length: > 0 } errors && Session.IsCapturing)
        {
            foreach (var error in errors)
            {
                Session.Timeline.Record(new BevToolsEvent
                {
                    Kind = BevToolsEventKind.Browser,
                    Category = "js-error",
                    Title = "JS error: " + BevToolsRedactor.RedactText(error),
                    Severity = BevToolsSeverity.Error,
                });
            }
        }
        Session.Touch();
    }

    [JSInvokable]
    public void ReportResponsiveness(BevToolsLongFramePayload[]? frames, BevToolsInteractionPayload[]? interactions, BevToolsResponsivenessSupport? support)
    {
        // A null support keeps the support reported last.
        if (support is not null)
            Session.Browser.Responsiveness.Support = support;
        BevToolsResponsiveness.Record(Session, frames, interactions);
        Session.Touch();
    }

    // ---- rendering ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var started = Stopwatch.GetTimestamp();
        // Read at the start of the render and cascaded as bev-rev, so the tabs see which recorded
        // state this render reflects.
        _renderedVersion = Session.Version;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-root bev-theme-" + Session.Options.Ui.Theme.ToString().ToLowerInvariant());
        builder.AddAttribute(2, "data-bevtools", "");
        // Until the stylesheet is known to be in the page, a link element is written into the
        // panel's markup.
        if (!StylesheetInPage)
            builder.AddMarkupContent(3, $"<link rel=\"stylesheet\" href=\"{StylesheetPath}\" />");

        if (!Session.IsEnabled)
        {
            // When disabled, the off notice shows only while the UI is open. The reason is
            // HTML-encoded because it goes in as raw markup.
            if (Ui.IsOpen)
                builder.AddMarkupContent(4, "<div class=\"bev-badge bev-off\">BevTools is off: " + System.Net.WebUtility.HtmlEncode(Session.Registry.EnabledReason) + "</div>");
        }
        else if (!Ui.IsOpen)
        {
            if (Session.Options.Ui.ShowBadge)
            {
                // The badge's chip appears only when this count is above zero.
                var errors = Session.Errors.TotalOccurrences;
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "bev-badge");
                builder.AddAttribute(8, "title", "Open BevTools (" + Session.Options.Ui.ToggleShortcut + ")");
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.Open(null, null)));
                builder.AddContent(10, "BevTools");
                if (errors > 0)
                {
                    builder.OpenElement(11, "span");
                    builder.AddAttribute(12, "class", "bev-chip bev-err");
                    builder.AddContent(13, errors);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            BuildPanel(builder);
        }
        builder.CloseElement();
        var ended = Stopwatch.GetTimestamp();
        // Both the own-render note and the overhead cover only building the tree, not the
        // renderer's diff or DOM update.
        Session.RenderTracker.NoteOwnRender(started, ended);
        Session.Overhead.AddBevToolsRender(ended - started);
    }

    private void BuildPanel(RenderTreeBuilder builder)
    {
        var active = Ui.ActivePanel;
        var extensions = ExtensionPanels;
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "bev-panel bev-dock-" + Session.Options.Ui.Dock.ToString().ToLowerInvariant());
        builder.AddAttribute(22, "role", "dialog");
        builder.AddAttribute(23, "aria-label", "BevTools");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "bev-header");
        builder.AddMarkupContent(26, "<strong class=\"bev-title\">BevTools</strong>");
        builder.OpenElement(27, "nav");
        builder.AddAttribute(28, "class", "bev-tabs");
        builder.AddAttribute(29, "role", "tablist");
        // Built-in tabs come first, then the extension tabs for this platform. SetKey by id keeps
        // each button matched to its tab when the list changes.
        foreach (var (id, title) in BuiltIns.Select(b => (b.Id, b.Title)).Concat(extensions.Select(p => (p.Id, p.Title))))
        {
            builder.OpenElement(30, "button");
            builder.SetKey(id);
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "role", "tab");
            builder.AddAttribute(33, "class", "bev-tab" + (id == active ? " bev-active" : ""));
            builder.AddAttribute(34, "aria-selected", id == active ? "true" : "false");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPanel(id)));
            builder.AddContent(36, title);
            // Only the errors tab carries a chip, and only when the count is above zero.
            if (id == "errors" && Session.Errors.TotalOccurrences is > 0 and var errors)
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "bev-chip bev-err");
                builder.AddContent(39, errors);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "bev-actions");
        // The palette button is marked as its opener with a data attribute.
        Button(builder, 42, "⌕", "Search and run commands (Ctrl+K)", OpenPalette, opener: true);
        // Label and title follow the capture state at render time, and the click checks it again,
        // so a stale button still acts on the current state.
        Button(builder, 43, Session.IsCapturing ? "⏸" : "▶", Session.IsCapturing ? "Pause capture" : "Resume capture",
            () => { if (Session.IsCapturing) Session.PauseCapture(); else Session.ResumeCapture(); });
        Button(builder, 44, "⌫", "Clear everything recorded", Session.ClearAll);
        // The export runs unawaited; the button only starts it.
        Button(builder, 45, "⤓", "Export the session as JSON", () => _ = BevToolsSessionExporter.DownloadJsonAsync(Session, this));
        Button(builder, 46, "✕", "Close (" + Session.Options.Ui.ToggleShortcut + ")", Toggle);
        builder.CloseElement();
        builder.CloseElement();

        if (!Session.IsCapturing)
            builder.AddMarkupContent(47, $"<div class=\"bev-paused\">Capture paused {BevToolsFmt.Ago(Session.PausedAt)} — nothing new is recorded.</div>");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "bev-body");
        // IsFixed true cascades the panel once, without change tracking, so updates reach the tabs
        // through the bev-rev value instead.
        builder.OpenComponent<CascadingValue<BevToolsPanel>>(52);
        builder.AddComponentParameter(53, "Value", this);
        builder.AddComponentParameter(54, "IsFixed", true);
        builder.AddComponentParameter(55, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<CascadingValue<long>>(56);
            inner.AddComponentParameter(57, "Name", "bev-rev");
            inner.AddComponentParameter(58, "Value", _renderedVersion);
            inner.AddComponentParameter(59, "ChildContent", (RenderFragment)(tab =>
            {
                // A built-in id wins over an extension tab with the same id, and an unknown id
                // shows "No such tab."
                var type = BuiltIns.FirstOrDefault(b => b.Id == active).Type ?? extensions.FirstOrDefault(p => p.Id == active)?.ComponentType;
                if (type is null)
                {
                    tab.AddMarkupContent(60, "<div class=\"bev-empty\">No such tab.</div>");
                    return;
                }
                // The region gives OpenTab its own sequence numbers. Keying by tab id makes a
                // different tab create a new component rather than reuse the previous instance.
                tab.OpenRegion(61);
                OpenTab(tab, type, active);
                tab.CloseRegion();
                // The palette renders inside the cascade, so it receives the panel like the tabs
                // do.
                if (Ui.CommandPaletteOpen)
                {
                    tab.OpenComponent<BevToolsCommandPalette>(62);
                    tab.CloseComponent();
                }
            }));
            inner.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // An expired notice is cleared here during the render, and from then on Tick no longer
        // forces renders for it.
        if (_notice is not null && DateTimeOffset.UtcNow <= _noticeUntil)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "bev-toast");
            builder.AddAttribute(72, "role", "status");
            builder.AddContent(73, _notice);
            builder.CloseElement();
        }
        else
            _notice = null;
        builder.CloseElement();
    }

    /// <summary>
    /// The attribute tells the trimmer to keep the tab types' members, since the tabs are created
    /// from a Type.
    /// </summary>
    private static void OpenTab(RenderTreeBuilder builder, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] Type type, string id)
    {
        builder.OpenComponent(0, type);
        builder.SetKey(id);
        builder.CloseComponent();
    }

    private void Button(RenderTreeBuilder builder, int sequence, string label, string title, Action action, bool opener = false)
    {
        // Each button has its own region, so the fixed sequence numbers 0 to 7 inside do not clash
        // between buttons.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "bev-action");
        builder.AddAttribute(3, "title", title);
        builder.AddAttribute(4, "aria-label", title);
        if (opener)
            builder.AddAttribute(5, "data-bev-palette-opener", "");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns false for JS, disconnect, cancellation and disposal exceptions; any other exception
    /// propagates.
    /// </summary>
    private static async Task<bool> Try(Func<Task> call)
    {
        try
        {
            await call();
            return true;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same filter, passing on the call's own boolean on success.
    /// </summary>
    private static async Task<bool> Try(Func<Task<bool>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so a Tick already queued on the dispatcher returns without rendering.
        _disposed = true;
        _timer?.Dispose();
        Session.Changed -= OnSessionChanged;
        Session.Ui.Changed -= OnSessionChanged;
        Navigation.LocationChanged -= OnLocationChanged;
        // Clears the session's panel only while it is still this one, so a newer panel's
        // registration is kept.
        if (ReferenceEquals(Session.PanelComponent, this))
            Session.PanelComponent = null;
        if (_module is not null)
        {
            // The bridge is detached before its module reference is disposed, and each step's
            // failure is absorbed on its own.
            await Try(() => _module.InvokeVoidAsync("detach").AsTask());
            await Try(async () => await _module.DisposeAsync());
        }
        // Released after the detach, so the bridge no longer calls back into this instance.
        _self?.Dispose();
        BevToolsRuntimeAttacher.OnPanelDisposed(Session);
    }

    /// <summary>What the bridge reports every few seconds.</summary>
    public sealed class BrowserReport
    {
        /// <summary>
        /// Starts as an empty snapshot, so Apply gets one when the bridge leaves the field out.
        /// </summary>
        public BevToolsBrowserSnapshot Snapshot { get; set; } = new();
        public string? ReconnectState { get; set; }
        public int ReconnectCount { get; set; }
        public int JsErrorCount { get; set; }
        public string[]? JsErrors { get; set; }
        public int JsToDotNetCalls { get; set; }
        public int JsToDotNetUnlisted { get; set; }
        public JsToDotNetCall[]? JsToDotNet { get; set; }
        public int EnhancedNavigations { get; set; }
        public int ResourceLoadErrors { get; set; }
        public int CspViolations { get; set; }
        public BevToolsSocketStats[]? Sockets { get; set; }
    }

    /// <summary>One call from JS into .NET the bridge listed.</summary>
    public sealed class JsToDotNetCall
    {
        public string Method { get; set; } = "";
        public int Args { get; set; }
        public double DurationMs { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
        public double AgeMs { get; set; }
    }

    private sealed class StorageRead
    {
        public StorageItem[]? Local { get; set; }
        public StorageItem[]? Session { get; set; }
        public BevToolsAppStorage? App { get; set; }
    }

    private sealed class StorageItem
    {
        public string Key { get; set; } = "";
        public string? Preview { get; set; }
        public int Size { get; set; }
    }
}
