/*
 * Builds the inspector pane for one tracked component instance (Record) inside the cascading
 * BevToolsPanel (Host). OnParametersSet reads the live component and the shared session into
 * private snapshot fields: member values, injected services, render causes, visible children,
 * errors, event wiring and an inherited render mode. BuildRenderTree lays out a toolbar and a
 * series of BevToolsInspectorSection blocks, and each block gets one of the Build* methods as its
 * ChildContent. Those methods read the snapshot fields, and some also read live Record properties
 * such as RenderCount and LastRender. Buttons hand navigation back to Host: SelectComponent,
 * ShowPanel, SelectEvent, SelectError and HighlightAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

public class BevToolsComponentInspector : ComponentBase
{
    /// <summary>
    /// Name/value pairs read off the component in OnParametersSet. The MemberInfo travels with each
    /// value so that BevToolsValueTree can show member metadata next to it.
    /// </summary>
    private List<MemberValue> _parameters = [], _cascading = [], _state = [];
    /// <summary>
    /// One row per [Inject] property. Each row joins the registration found in Host.Graph with the
    /// value actually injected into the instance.
    /// </summary>
    private List<ServiceRow> _services = [];
    /// <summary>
    /// One row per render cause that has at least one render, sorted by count with the most
    /// frequent first.
    /// </summary>
    private List<CauseRow> _causes = [];
    /// <summary>
    /// Components whose nearest non-hidden ancestor is Record, so hidden wrapper components in
    /// between are skipped.
    /// </summary>
    private List<BevToolsComponentRecord> _children = [];
    /// <summary>
    /// Errors recorded for this instance, in the reverse of the order Session.Errors.Snapshot()
    /// returns them.
    /// </summary>
    private List<BevToolsErrorRecord> _errors = [];
    /// <summary>
    /// At most 50 entries of Record.Renders, reversed so that the last recorded render is listed
    /// first.
    /// </summary>
    private BevToolsRenderSample[] _renders = [];
    /// <summary>
    /// Per-type SetParametersAsync metrics for Record.TypeName. It is null when the session has no
    /// entry for that type, and then the row is left out.
    /// </summary>
    private BevToolsLifecycleTypeMetrics? _typeMetrics;
    /// <summary>
    /// Short name of the base type, or "–" when the type has none.
    /// </summary>
    private string _baseName = "";
    /// <summary>
    /// _comparedRenders counts renders whose parameters were compared with the previous set.
    /// _forcedRenders is the subset where the parent re-applied identical values. The forced-render
    /// row appears only when _comparedRenders is above zero.
    /// </summary>
    private int _comparedRenders, _forcedRenders;
    /// <summary>
    /// Set only when Record has no render mode of its own. It then holds the nearest ancestor that
    /// has one, together with that mode's name, so the UI can link to the ancestor.
    /// </summary>
    private (string RenderModeName, BevToolsComponentRecord From)? _inheritedRenderMode;
    /// <summary>
    /// Three-state flags read by reflection. Null means the flag could not be read, and the
    /// matching Lifecycle row is left out instead of showing a guess.
    /// </summary>
    private bool? _initialized, _afterRender, _pendingRender;
    /// <summary>
    /// Assigned the same per-type entry as _typeMetrics in OnParametersSet. BuildLifecycle reads
    /// this field and BuildRendering reads the other.
    /// </summary>
    private BevToolsLifecycleTypeMetrics? _lifecycleMetrics;
    /// <summary>
    /// Starts as a placeholder so that the wiring section title can read TotalBindings before
    /// OnParametersSet has run the real reader.
    /// </summary>
    private BevToolsComponentWiring _wiring = BevToolsComponentWiring.NotReadable("");
    /// <summary>
    /// Source locations for Record.Type. When this list is empty, the Source row falls back to a
    /// file name inferred from the type, followed by _sourceNote.
    /// </summary>
    private IReadOnlyList<BevToolsSourceLocation> _sources = [];
    private string? _sourceNote;

    /// <summary>
    /// Shared by the wasted-render chip in the State section, the Forced re-renders row and each
    /// "forced" chip in the recent-renders table, so all three explain the same rule.
    /// </summary>
    private const string WastedRenderTooltip =
        "The parent re-rendered and re-applied this component's parameters, but every observable parameter value (display value plus two levels of members and up to 25 collection items) was identical to the previous render. Delegates compare by target method, so a recreated lambda with the same body counts as unchanged. Render fragments compare by instance, and one that reads component state as it runs never counts as unchanged, so new child content is never called forced. Blazor only skips such renders for primitive-typed parameters; ShouldRender can skip the rest.";

    /// <summary>
    /// Cached once for the class. The cause table starts from this order before sorting by count,
    /// and OrderByDescending is stable, so causes with equal counts keep this order.
    /// </summary>
    private static readonly BevToolsRenderCause[] Causes = Enum.GetValues<BevToolsRenderCause>();

    /// <summary>
    /// Supplied as a cascading value and never null-checked. Session, Graph, Ui and all navigation
    /// calls go through it, so rendering without a BevToolsPanel ancestor fails on first use.
    /// </summary>
    [CascadingParameter] public BevToolsPanel Host { get; set; } = null!;
    [Parameter, EditorRequired] public BevToolsComponentRecord Record { get; set; } = null!;

    /// <summary>
    /// Shorthand for the session that owns the component records, errors, type metrics and options
    /// read throughout this class.
    /// </summary>
    private BevToolsSession Session => Host.Session;

    /// <summary>
    /// Runs whenever the parent supplies parameters, so the snapshot fields reflect the component
    /// as it was at that moment. Rendering again without new parameters reuses the old snapshot,
    /// while the Record properties read directly in the Build* methods stay live.
    /// </summary>
    protected override void OnParametersSet()
    {
        var component = Record.Component;
        // BaseType is null only for types such as object or interfaces. For a component the usual
        // value is ComponentBase or an app base class.
        _baseName = Record.Type.BaseType is { } baseType ? BevToolsTypeNames.Short(baseType) : "–";

        // An empty result sends the code down two paths. If the assembly's symbols still need
        // downloading, Host.LoadSymbolsAsync is started without being awaited and a loading note
        // is shown in the meantime. Otherwise the locator supplies the reason sources are
        // unavailable.
        _sources = BevToolsSourceLocator.Of(Record.Type, Session.Options.Ui.EditorUrlTemplate);
        if (_sources.Count == 0)
        {
            if (BevToolsSourceLocator.NeedsDownload(Record.Type.Assembly))
            {
                _sourceNote = "loading the app's symbols…";
                Host.LoadSymbolsAsync(Record.Type.Assembly);
            }
            else
                _sourceNote = BevToolsSourceLocator.WhyUnavailable(Record.Type.Assembly);
        }
        else
            _sourceNote = null;

        // Splits the type's properties into [Parameter], [CascadingParameter] and [Inject] groups.
        // The first two become value trees and the third becomes service rows.
        var (parameters, cascading, injected) = BevToolsComponentMembers.Of(Record.Type);
        // SafeGet reads each property off the running component instance, so the panel shows
        // current values rather than the type's metadata.
        _parameters = [.. parameters.Select(p => new MemberValue(p.Name, BevToolsComponentMembers.SafeGet(p, component), p))];
        _cascading = [.. cascading.Select(p => new MemberValue(p.Name, BevToolsComponentMembers.SafeGet(p, component), p))];
        // Fields come from the state reader as pairs. f.Field is what gets read, while f.Member is
        // what gets handed to the value tree as its MemberInfo.
        _state = [.. BevToolsComponentStateReader.Fields(Record.Type).Select(f => new MemberValue(f.Name, BevToolsComponentMembers.SafeGet(f.Field, component), f.Member))];

        var graph = Host.Graph;
        // Host.Graph may be null, in which case no registration is matched and the lifetime
        // renders as "unknown". The injected value is still read and shown either way.
        _services = [.. injected.Select(p =>
        {
            // Takes the last non-keyed registration for the exact property type. With
            // Microsoft.Extensions.DependencyInjection, the last registration of a type is the one
            // a plain resolve returns.
            var service = graph?.Services.LastOrDefault(s => s.ServiceType == p.PropertyType && !s.IsKeyed);
            var value = BevToolsComponentMembers.SafeGet(p, component);
            // Blazor's own IJSRuntime: wrapped by the instrumentation, so ask the wrapper who it is.
            var declared = value switch
            {
                BevToolsTrackingJSRuntime tracking => $"{BevToolsTypeNames.Short(tracking.Inner.GetType())} (tracked by BevTools)",
                not null => BevToolsTypeNames.Short(value.GetType()),
                _ => null,
            };
            // The ServiceName here is the short property type. That same string is later passed to
            // the services panel as its filter when a row is clicked.
            return new ServiceRow(p.Name, BevToolsTypeNames.Short(p.PropertyType), service is null ? null : BevToolsFmt.Lifetime(service.Lifetime),
                declared ?? service?.ImplementationName, value, p);
        })];

        var renders = Record.Renders;
        _renders = [.. renders.Reverse().Take(50)];
        // Both counters are copied from Record, so the ratio shown in the Rendering section stays
        // consistent with this snapshot.
        _comparedRenders = Record.RendersWithComparedParameters;
        _forcedRenders = Record.ParentRendersWithUnchangedParameters;
        // Each cause's detail joins up to three distinct non-null CauseDetail strings with " · ".
        // For example, details "A", "A", null and "B" give "A · B". Causes with a count of zero
        // are dropped before sorting.
        _causes = [.. Causes.Select(cause => new CauseRow(
                cause.ToString(),
                Record.RendersByCause(cause),
                string.Join(" · ", renders.Where(r => r.Cause == cause).Select(r => r.CauseDetail).Distinct().Where(d => d is not null).Take(3))))
            .Where(c => c.Count > 0)
            .OrderByDescending(c => c.Count)];
        // Visible children only, looking through hidden components in between.
        _children = [.. Session.Components.All
            .Where(c => !c.IsDisposed && !c.IsHidden && c.Parent is not null && NearestVisibleAncestor(c) == Record)
            .OrderBy(c => c.ComponentId)];
        // Errors are matched by InstanceId rather than renderer id, so they stay attached to this
        // record even when its ComponentId is unresolved.
        _errors = [.. Session.Errors.Snapshot().Where(e => e.ComponentInstanceId == Record.InstanceId).Reverse()];

        // TryGetValue writes null on a miss, which clears any value left over from a previous
        // Record.
        Session.TypeMetrics.TryGetValue(Record.TypeName, out _typeMetrics);
        _lifecycleMetrics = _typeMetrics;

        // Keys undisposed records by renderer id. GroupBy followed by Last keeps one record per
        // id, the last one in Session.Components.All, so duplicate ids cannot make ToDictionary
        // throw.
        var byComponentId = Session.Components.All.Where(c => c.ComponentId is not null && !c.IsDisposed)
            .GroupBy(c => c.ComponentId!.Value).ToDictionary(g => g.Key, g => g.Last());
        // The wiring reader receives a lookup rather than the dictionary. Unknown ids return null
        // through GetValueOrDefault, and the binding then has no child link.
        _wiring = BevToolsComponentWiringReader.Read(Record, id => byComponentId.GetValueOrDefault(id));

        // Render mode is assigned by the *parent* (`@rendermode` on the child tag). Once this
        // component's subtree renders interactively its own render mode is non-null and inheritance ends there.
        _inheritedRenderMode = null;
        // The loop condition also checks Record's own render mode. When Record has one, the loop
        // never runs and _inheritedRenderMode stays null. Otherwise it stops at the first ancestor
        // with a mode. For example, with Record → Layout → Root where Layout has
        // "InteractiveServer", Layout is recorded as the source.
        for (var ancestor = Record.Parent; ancestor is not null && Record.RenderModeName is null; ancestor = ancestor.Parent)
        {
            if (ancestor.RenderModeName is { } name)
            {
                _inheritedRenderMode = (name, ancestor);
                break;
            }
        }

        // These flags exist only on ComponentBase. Each reflection accessor may be null, and the
        // null-conditional calls then leave the corresponding flag null.
        if (component is ComponentBase blazorComponent)
        {
            // ComponentBase's own lifecycle flags, read straight off the running instance.
            _initialized = BevToolsBlazorReflection.GetInitialized?.Invoke(blazorComponent);
            _afterRender = BevToolsBlazorReflection.HasCalledOnAfterRender(blazorComponent);
            // The `as bool?` cast turns a missing field or a value of an unexpected type into null
            // instead of throwing.
            _pendingRender = BevToolsBlazorReflection.HasPendingQueuedRenderField?.GetValue(blazorComponent) as bool?;
        }
    }

    /// <summary>
    /// Walks up the parent chain past hidden records. It returns the first visible ancestor, or
    /// null when every ancestor is hidden or Record is a root.
    /// </summary>
    private static BevToolsComponentRecord? NearestVisibleAncestor(BevToolsComponentRecord record)
    {
        var parent = record.Parent;
        while (parent is { IsHidden: true })
            parent = parent.Parent;
        return parent;
    }

    /// <summary>
    /// Builds the toolbar, then a scrolling column of sections. Sequence numbers jump after each
    /// section (for example from 40 to 106) over the range that section's Build* method uses, so no
    /// number repeats anywhere in the class.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-toolbar");
        builder.OpenElement(2, "strong");
        builder.AddAttribute(3, "class", "bev-mono");
        builder.AddContent(4, Record.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n    ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "bev-chip");
        builder.AddContent(8, "#");
        builder.AddContent(9, Record.InstanceId);
        builder.CloseElement();
        // A disposed record keeps its data for inspection. The chip shows how long ago disposal
        // was noticed.
        if (Record.IsDisposed)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "bev-chip bev-warn");
            builder.AddContent(12, "disposed ");
            builder.AddContent(13, BevToolsFmt.Ago(Record.DisposedAt));
            builder.CloseElement();
        }
        // The "in" link respects the tree's hidden-component setting. When hidden components are
        // shown, the direct parent is linked even if it is hidden.
        var parent = Host.Ui.ShowHiddenComponents ? Record.Parent : NearestVisibleAncestor(Record);
        if (parent is not null)
        {
            builder.AddMarkupContent(14, "<span class=\"bev-muted\">in</span> ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "bev-link");
            // The lambda captures the local parent, so the click selects the ancestor that was
            // linked at render time.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(parent.InstanceId)));
            builder.AddContent(19, parent.DisplayName);
            builder.CloseElement();
        }
        builder.AddMarkupContent(20, "<span style=\"margin-left:auto\"></span>");
        // Omitted for disposed records, because there is no longer anything in the page to scroll
        // to or outline.
        if (!Record.IsDisposed)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "title", "Scroll the page to this component and outline it");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.HighlightAsync(Record.InstanceId, true)));
            builder.AddMarkupContent(25, "⌖ Show in page");
            builder.CloseElement();
        }
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        // Opens the timeline filtered by the "component:" prefix plus the instance id, which
        // narrows it to this one instance.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.ShowPanel("timeline", "component:" + Record.InstanceId)));
        builder.AddMarkupContent(29, "Events ↗");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n    ");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        // The profiler filter is the display name, so it matches by name rather than by this
        // instance id.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.ShowPanel("profiler", Record.DisplayName)));
        builder.AddMarkupContent(34, "Profiler ↗");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "bev-scroll");

        // Each section receives a method group cast to RenderFragment. The fragment therefore runs
        // during the section's own render and reads whatever the fields hold at that time.
        builder.OpenComponent<BevToolsInspectorSection>(38);
        builder.AddComponentParameter(39, "Title", "Type & source");
        builder.AddAttribute(40, "ChildContent", (RenderFragment)BuildTypeAndSource);
        builder.CloseComponent();
        builder.AddMarkupContent(106, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(107);
        builder.AddComponentParameter(108, "Title", "Lifecycle");
        // Lifecycle and Children start collapsed. The wiring and error sections collapse only when
        // they have nothing to show.
        builder.AddComponentParameter(109, "Collapsed", true);
        builder.AddAttribute(110, "ChildContent", (RenderFragment)BuildLifecycle);
        builder.CloseComponent();
        builder.AddMarkupContent(147, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(148);
        // The count in the title is the total number of bindings, which can exceed the number of
        // rows listed; BuildWiring reports the rest in a footer.
        builder.AddComponentParameter(149, "Title", $"Event handlers & callbacks ({_wiring.TotalBindings})");
        builder.AddComponentParameter(150, "Subtitle", "what its latest render bound");
        builder.AddComponentParameter(151, "Collapsed", _wiring.TotalBindings == 0);
        builder.AddAttribute(152, "ChildContent", (RenderFragment)BuildWiring);
        builder.CloseComponent();
        builder.AddMarkupContent(185, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(186);
        builder.AddComponentParameter(187, "Title", $"Parameters ({_parameters.Count})");
        builder.AddAttribute(188, "ChildContent", (RenderFragment)BuildParameters);
        builder.CloseComponent();
        builder.AddMarkupContent(195, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(196);
        builder.AddComponentParameter(197, "Title", $"Cascading values ({_cascading.Count})");
        builder.AddAttribute(198, "ChildContent", (RenderFragment)BuildCascading);
        builder.CloseComponent();
        builder.AddMarkupContent(205, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(206);
        builder.AddComponentParameter(207, "Title", $"State ({_state.Count} fields)");
        builder.AddAttribute(208, "ChildContent", (RenderFragment)BuildState);
        builder.CloseComponent();
        builder.AddMarkupContent(234, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(235);
        builder.AddComponentParameter(236, "Title", $"Injected services ({_services.Count})");
        builder.AddAttribute(237, "ChildContent", (RenderFragment)BuildServices);
        builder.CloseComponent();
        builder.AddMarkupContent(267, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(268);
        // The title reads Record live rather than from the snapshot taken in OnParametersSet.
        builder.AddComponentParameter(269, "Title", $"Rendering ({Record.RenderCount} renders, {BevToolsFmt.Ms(Record.TotalRenderMs)})");
        builder.AddAttribute(270, "ChildContent", (RenderFragment)BuildRendering);
        builder.CloseComponent();
        builder.AddMarkupContent(391, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(392);
        builder.AddComponentParameter(393, "Title", $"Children ({_children.Count})");
        builder.AddComponentParameter(394, "Collapsed", true);
        builder.AddAttribute(395, "ChildContent", (RenderFragment)BuildChildren);
        builder.CloseComponent();
        builder.AddMarkupContent(409, "\r\n    ");

        builder.OpenComponent<BevToolsInspectorSection>(410);
        builder.AddComponentParameter(411, "Title", $"Errors ({_errors.Count})");
        builder.AddComponentParameter(412, "Collapsed", _errors.Count == 0);
        builder.AddAttribute(413, "ChildContent", (RenderFragment)BuildErrors);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Lists type, assembly, source, base type, renderer id and render mode as a definition list. A
    /// Note row is added only for records that are not instrumented.
    /// </summary>
    private void BuildTypeAndSource(RenderTreeBuilder builder)
    {
        builder.OpenElement(41, "dl");
        builder.AddAttribute(42, "class", "bev-kv");
        builder.AddMarkupContent(43, "<dt>Type</dt>");
        builder.OpenElement(44, "dd");
        builder.AddAttribute(45, "class", "bev-mono");
        builder.AddContent(46, Record.TypeName);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n            ");
        builder.AddMarkupContent(48, "<dt>Assembly</dt>");
        builder.OpenElement(49, "dd");
        builder.AddAttribute(50, "class", "bev-mono");
        builder.AddContent(51, Record.Type.Assembly.GetName().Name);
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n            ");
        builder.AddMarkupContent(53, "<dt>Source</dt>\r\n            ");
        builder.OpenElement(54, "dd");
        // With known locations, shows one link plus its path per location. Without them, shows a
        // file name inferred from the type, and the note explains why; it reads "no symbols" when
        // no note was set.
        if (_sources.Count > 0)
        {
            foreach (var source in _sources)
            {
                builder.OpenElement(55, "div");
                builder.OpenComponent<BevToolsSourceLink>(56);
                builder.AddComponentParameter(57, "Location", source);
                builder.CloseComponent();
                builder.AddContent(58, " ");
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "bev-muted bev-mono");
                builder.AddContent(61, source.Path);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "bev-mono");
            builder.AddContent(64, BevToolsFmt.ComponentFile(Record.Type));
            builder.CloseElement();
            builder.AddContent(65, " ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "bev-muted");
            builder.AddContent(68, "(inferred from the type name: ");
            builder.AddContent(69, _sourceNote ?? "no symbols");
            builder.AddContent(70, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n            ");
        builder.AddMarkupContent(72, "<dt>Base</dt>");
        builder.OpenElement(73, "dd");
        builder.AddAttribute(74, "class", "bev-mono");
        builder.AddContent(75, _baseName);
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n            ");
        builder.AddMarkupContent(77, "<dt>Renderer id</dt>");
        builder.OpenElement(78, "dd");
        // ComponentId stays null until the record is matched to a renderer id, so "unresolved" is
        // shown instead.
        builder.AddContent(79, Record.ComponentId?.ToString() ?? "unresolved");
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n            ");
        builder.AddMarkupContent(81, "<dt>Render mode</dt>\r\n            ");
        builder.OpenElement(82, "dd");
        // Three cases in priority order: a render mode set on Record itself, a mode inherited from
        // the ancestor found in OnParametersSet, or none at all, in which case the session's
        // platform name is shown.
        if (Record.RenderModeName is { } renderMode)
        {
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "bev-chip bev-info");
            builder.AddContent(85, renderMode);
            builder.CloseElement();
            builder.AddContent(86, " ");
            builder.AddMarkupContent(87, "<span class=\"bev-muted\">assigned here: this component starts an interactive subtree</span>");
        }
        else if (_inheritedRenderMode is { } inherited)
        {
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "bev-chip");
            builder.AddContent(90, inherited.RenderModeName);
            builder.CloseElement();
            builder.AddContent(91, " ");
            builder.AddMarkupContent(92, "<span class=\"bev-muted\">from</span> ");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "type", "button");
            builder.AddAttribute(95, "class", "bev-link");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(inherited.From.InstanceId)));
            builder.AddContent(97, inherited.From.DisplayName);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "bev-muted");
            builder.AddMarkupContent(100, "none assigned in this session · renders on ");
            builder.AddContent(101, Session.Platform ?? "an unknown renderer");
            builder.CloseElement();
        }
        builder.CloseElement();
        if (!Record.IsInstrumented)
        {
            builder.AddMarkupContent(102, "<dt>Note</dt>");
            builder.OpenElement(103, "dd");
            builder.AddAttribute(104, "class", "bev-muted");
            builder.AddContent(105, Record.InstrumentationNote);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lists creation, initialization, first and last render, OnAfterRender, queued render and
    /// disposal. It ends with per-type SetParametersAsync totals when metrics exist.
    /// </summary>
    private void BuildLifecycle(RenderTreeBuilder builder)
    {
        builder.OpenElement(111, "dl");
        builder.AddAttribute(112, "class", "bev-kv");
        builder.AddMarkupContent(113, "<dt>Created</dt>");
        builder.OpenElement(114, "dd");
        builder.AddContent(115, BevToolsFmt.Time(Record.CreatedAt));
        builder.AddContent(116, " (");
        builder.AddContent(117, BevToolsFmt.Ago(Record.CreatedAt));
        builder.AddContent(118, ") ");
        builder.AddMarkupContent(119, "<span class=\"bev-muted\">by the component activator</span>");
        builder.CloseElement();
        // The Initialized, OnAfterRender and Queued rows appear only when OnParametersSet could
        // read the underlying flag.
        if (_initialized is { } initialized)
        {
            builder.AddMarkupContent(120, "<dt>Initialized</dt>");
            builder.OpenElement(121, "dd");
            builder.AddContent(122, initialized ? "yes: OnInitialized(Async) has started" : "not yet");
            builder.CloseElement();
        }
        builder.AddMarkupContent(123, "<dt>First render</dt>");
        builder.OpenElement(124, "dd");
        // Three cases. With a captured first render, shows its time and its delay after creation.
        // When the record has rendered but no time was captured, the render happened outside
        // capture. Otherwise it shows "not yet".
        var firstRender = Record.FirstRenderAt is { } first
            ? $"{BevToolsFmt.Time(first)} ({BevToolsFmt.Rel(first, Record.CreatedAt)} after creation)"
            : Record.HasRendered ? "before BevTools attached, or while capture was paused" : "not yet";
        builder.AddContent(125, firstRender);
        builder.CloseElement();
        builder.AddMarkupContent(126, "\r\n            ");
        builder.AddMarkupContent(127, "<dt>Last render</dt>");
        builder.OpenElement(128, "dd");
        builder.AddContent(129, Record.LastRenderAt is { } last ? $"{BevToolsFmt.Time(last)} ({BevToolsFmt.Ago(last)})" : "–");
        builder.CloseElement();
        if (_afterRender is { } afterRender)
        {
            builder.AddMarkupContent(130, "<dt>OnAfterRender</dt>");
            builder.OpenElement(131, "dd");
            builder.AddContent(132, afterRender ? "has run" : "not yet");
            builder.CloseElement();
        }
        // Shown only when the flag is true. Both false and unreadable hide the row.
        if (_pendingRender == true)
        {
            builder.AddMarkupContent(133, "<dt>Queued</dt>");
            builder.AddMarkupContent(134, "<dd><span class=\"bev-chip bev-warn\">render queued</span> <span class=\"bev-muted\">StateHasChanged was called and the render has not run yet</span></dd>");
        }
        builder.AddMarkupContent(135, "<dt>Disposed</dt>");
        builder.OpenElement(136, "dd");
        // DisposedAt can be null on a disposed record, and CreatedAt then stands in so the Time
        // formatter always receives a value.
        builder.AddContent(137, Record.IsDisposed
            ? BevToolsFmt.Time(Record.DisposedAt ?? Record.CreatedAt) + " (noticed on refresh; the exact moment is not observable)"
            : "no");
        builder.CloseElement();
        builder.CloseElement();
        // These numbers cover every instance of the type, as the rendered text says, not just this
        // one.
        if (_lifecycleMetrics is not null)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "bev-muted");
            builder.AddContent(140, "SetParametersAsync for every ");
            builder.AddContent(141, Record.DisplayName);
            builder.AddContent(142, ": ");
            builder.AddContent(143, _lifecycleMetrics.ParameterUpdates);
            builder.AddContent(144, " calls, ");
            builder.AddContent(145, BevToolsFmt.Ms(_lifecycleMetrics.ParameterUpdateMs));
            builder.AddContent(146, " total (framework metrics, per type).");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows the reader's "unavailable" message, or a line saying the latest render bound nothing,
    /// or a table of bindings. Each of the first two returns early.
    /// </summary>
    private void BuildWiring(RenderTreeBuilder builder)
    {
        if (_wiring.Unavailable is { } unavailable)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "bev-muted");
            builder.AddContent(155, unavailable);
            builder.CloseElement();
            return;
        }
        if (_wiring.TotalBindings == 0)
        {
            builder.AddMarkupContent(156, "<div class=\"bev-muted\">Its latest render bound no event handler and passed no callback to a child.</div>");
            return;
        }
        builder.OpenElement(157, "table");
        builder.AddMarkupContent(158, "<thead><tr><th>On</th><th>Event</th><th>Runs</th></tr></thead>\r\n                ");
        builder.OpenElement(159, "tbody");
        foreach (var binding in _wiring.Bindings)
        {
            builder.OpenElement(160, "tr");
            builder.OpenElement(161, "td");
            builder.AddAttribute(162, "class", "bev-mono");
            // Bindings that target a known child component get a link selecting that child. Others
            // show the target as plain text.
            if (binding.ChildInstanceId is { } childId)
            {
                builder.OpenElement(163, "button");
                builder.AddAttribute(164, "type", "button");
                builder.AddAttribute(165, "class", "bev-link bev-mono");
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(childId)));
                builder.AddContent(167, binding.Target);
                builder.CloseElement();
            }
            else
                builder.AddContent(168, binding.Target);
            builder.CloseElement();
            builder.AddMarkupContent(169, "\r\n                            ");
            builder.OpenElement(170, "td");
            builder.AddAttribute(171, "class", "bev-mono");
            builder.AddContent(172, binding.Event);
            if (binding.Kind == BevToolsEventBindingKind.ChildCallback)
                builder.AddMarkupContent(173, "<span class=\"bev-chip\">parameter</span>");
            builder.CloseElement();
            builder.AddMarkupContent(174, "\r\n                            ");
            builder.OpenElement(175, "td");
            builder.AddAttribute(176, "class", "bev-mono");
            builder.AddContent(177, binding.Handler);
            // A source link is added only when the handler's method is known and the locator
            // returns a location for it. The lookup runs on every render of this section.
            if (binding.HandlerMethod is { } method
                && BevToolsSourceLocator.Of(method, Session.Options.Ui.EditorUrlTemplate) is { } location)
            {
                builder.OpenComponent<BevToolsSourceLink>(178);
                builder.AddComponentParameter(179, "Location", location);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The reader may list fewer bindings than it counted. For example, 30 total with 20 listed
        // renders "… and 10 more."
        if (_wiring.TotalBindings > _wiring.Bindings.Count)
        {
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "bev-muted");
            builder.AddMarkupContent(182, "… and ");
            builder.AddContent(183, _wiring.TotalBindings - _wiring.Bindings.Count);
            builder.AddContent(184, " more.");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows each [Parameter] value as an expandable tree, using the session's shared inspector.
    /// When the list is empty only the message is written, since the loop has nothing to do.
    /// </summary>
    private void BuildParameters(RenderTreeBuilder builder)
    {
        if (_parameters.Count == 0)
            builder.AddMarkupContent(189, "<div class=\"bev-muted\">No [Parameter] properties.</div>");
        foreach (var parameter in _parameters)
        {
            builder.OpenComponent<BevToolsValueTree>(190);
            builder.AddComponentParameter(191, "Root", parameter.Value);
            builder.AddComponentParameter(192, "Name", parameter.Name);
            builder.AddComponentParameter(193, "Inspector", Session.Inspector);
            builder.AddComponentParameter(194, "Member", parameter.MemberInfo);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Same layout as BuildParameters, applied to [CascadingParameter] values.
    /// </summary>
    private void BuildCascading(RenderTreeBuilder builder)
    {
        if (_cascading.Count == 0)
            builder.AddMarkupContent(199, "<div class=\"bev-muted\">No [CascadingParameter] properties.</div>");
        foreach (var cascaded in _cascading)
        {
            builder.OpenComponent<BevToolsValueTree>(200);
            builder.AddComponentParameter(201, "Root", cascaded.Value);
            builder.AddComponentParameter(202, "Name", cascaded.Name);
            builder.AddComponentParameter(203, "Inspector", Session.Inspector);
            builder.AddComponentParameter(204, "Member", cascaded.MemberInfo);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Explains the last render before listing fields. It names the fields and parameters that
    /// changed, or flags a wasted render, or, after more than one render, states that nothing
    /// changed. A first render shows no summary, because there is no previous state to compare
    /// with.
    /// </summary>
    private void BuildState(RenderTreeBuilder builder)
    {
        if (Record.LastRender is { } lastRender)
        {
            // Null change lists are treated as empty, so one check covers both "not tracked" and
            // "nothing changed".
            IReadOnlyList<string> changedState = lastRender.ChangedState ?? Array.Empty<string>();
            IReadOnlyList<string> changedParameters = lastRender.ChangedParameters ?? Array.Empty<string>();
            if (changedState.Count > 0 || changedParameters.Count > 0)
            {
                builder.AddMarkupContent(209, "<div class=\"bev-chip bev-warn\" style=\"margin-bottom:4px\">changed before last render:</div>\r\n                ");
                builder.OpenElement(210, "ul");
                builder.AddAttribute(211, "class", "bev-mono bev-changes");
                foreach (var field in changedState)
                {
                    builder.OpenElement(212, "li");
                    builder.AddAttribute(213, "title", "component field");
                    builder.AddContent(214, field);
                    builder.CloseElement();
                }
                foreach (var parameter in changedParameters)
                {
                    builder.OpenElement(215, "li");
                    builder.AddAttribute(216, "title", "parameter");
                    builder.AddMarkupContent(217, "<span class=\"bev-chip\">param</span> ");
                    builder.AddContent(218, parameter);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (lastRender.IsWastedRender)
            {
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "bev-chip bev-warn");
                builder.AddAttribute(221, "style", "margin-bottom:4px");
                builder.AddAttribute(222, "title", WastedRenderTooltip);
                builder.AddContent(223, "forced re-render: no field and no observable parameter changed");
                builder.CloseElement();
            }
            else if (Record.RenderCount > 1)
            {
                builder.OpenElement(224, "div");
                builder.AddAttribute(225, "class", "bev-muted");
                builder.AddAttribute(226, "style", "margin-bottom:4px");
                builder.AddContent(227, lastRender.ParametersCompared
                    ? "No field or parameter changed before the last render."
                    : "No field changed before the last render (or capture started after it).");
                builder.CloseElement();
            }
        }
        if (_state.Count == 0)
            builder.AddMarkupContent(228, "<div class=\"bev-muted\">No inspectable fields.</div>");
        foreach (var field in _state)
        {
            builder.OpenComponent<BevToolsValueTree>(229);
            builder.AddComponentParameter(230, "Root", field.Value);
            builder.AddComponentParameter(231, "Name", field.Name);
            builder.AddComponentParameter(232, "Inspector", Session.Inspector);
            builder.AddComponentParameter(233, "Member", field.MemberInfo);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// One table row per injected service; clicking a row opens the services panel filtered by the
    /// service type name. Value trees for the injected instances follow the table.
    /// </summary>
    private void BuildServices(RenderTreeBuilder builder)
    {
        if (_services.Count == 0)
        {
            builder.AddMarkupContent(238, "<div class=\"bev-muted\">No [Inject] properties.</div>");
            return;
        }
        builder.OpenElement(239, "table");
        builder.AddMarkupContent(240, "<thead><tr><th>Property</th><th>Service</th><th>Lifetime</th><th>Implementation</th></tr></thead>\r\n                ");
        builder.OpenElement(241, "tbody");
        foreach (var service in _services)
        {
            builder.OpenElement(242, "tr");
            builder.AddAttribute(243, "class", "bev-row");
            builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.ShowPanel("services", service.ServiceName)));
            builder.OpenElement(245, "td");
            builder.AddAttribute(246, "class", "bev-mono");
            builder.AddContent(247, service.Name);
            builder.CloseElement();
            builder.AddMarkupContent(248, "\r\n                            ");
            builder.OpenElement(249, "td");
            builder.AddAttribute(250, "class", "bev-mono");
            builder.AddContent(251, service.ServiceName);
            builder.CloseElement();
            builder.AddMarkupContent(252, "\r\n                            ");
            builder.OpenElement(253, "td");
            if (service.Lifetime is not null)
            {
                builder.OpenElement(254, "span");
                // The lifetime string becomes part of a CSS class name, for example "bev-chip
                // bev-Scoped" for a lifetime label "Scoped".
                builder.AddAttribute(255, "class", "bev-chip bev-" + service.Lifetime);
                builder.AddContent(256, service.Lifetime);
                builder.CloseElement();
            }
            else
                builder.AddMarkupContent(257, "<span class=\"bev-muted\">unknown</span>");
            builder.CloseElement();
            builder.AddMarkupContent(258, "\r\n                            ");
            builder.OpenElement(259, "td");
            builder.AddAttribute(260, "class", "bev-mono bev-muted");
            builder.AddContent(261, service.Implementation);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        foreach (var service in _services)
        {
            builder.OpenComponent<BevToolsValueTree>(262);
            builder.AddComponentParameter(263, "Root", service.Value);
            builder.AddComponentParameter(264, "Name", service.Name);
            builder.AddComponentParameter(265, "Inspector", Session.Inspector);
            builder.AddComponentParameter(266, "Member", service.Property);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Shows render totals, allocations, type metrics, baseline deltas and forced-render counts,
    /// then the cause table and the recent-render list.
    /// </summary>
    private void BuildRendering(RenderTreeBuilder builder)
    {
        builder.OpenElement(271, "dl");
        builder.AddAttribute(272, "class", "bev-kv");
        builder.AddMarkupContent(273, "<dt>Renders</dt>");
        builder.OpenElement(274, "dd");
        builder.AddContent(275, Record.RenderCount);
        builder.CloseElement();
        builder.AddMarkupContent(276, "\r\n            ");
        builder.AddMarkupContent(277, "<dt>Total / avg / max</dt>");
        builder.OpenElement(278, "dd");
        builder.AddContent(279, BevToolsFmt.Ms(Record.TotalRenderMs));
        builder.AddContent(280, " / ");
        // The zero check keeps the average defined before the first render. For example, 30 ms
        // over 4 renders shows 7.5 ms.
        builder.AddContent(281, BevToolsFmt.Ms(Record.RenderCount == 0 ? 0d : Record.TotalRenderMs / Record.RenderCount));
        builder.AddContent(282, " / ");
        builder.AddContent(283, BevToolsFmt.Ms(Record.MaxRenderMs));
        builder.CloseElement();
        // Requires a non-zero RenderCount as well, which also protects the per-render division on
        // the next lines. The "last" figure is appended only when the last render recorded
        // allocated bytes.
        if (BevToolsAllocations.IsMeasurable && Record.RenderCount > 0)
        {
            builder.AddMarkupContent(284, "<dt>Allocated</dt>");
            builder.OpenElement(285, "dd");
            builder.AddAttribute(286, "title", "Bytes BuildRenderTree allocated: strings, closures and collections it created. Its children count for themselves.");
            builder.AddContent(287, BevToolsFmt.Bytes(Record.TotalAllocatedBytes / Record.RenderCount));
            builder.AddContent(288, " per render, max ");
            builder.AddContent(289, BevToolsFmt.Bytes(Record.MaxAllocatedBytes));
            builder.AddContent(290, Record.LastRender?.AllocatedBytes is { } lastBytes ? ", last " + BevToolsFmt.Bytes(lastBytes) : "");
            builder.CloseElement();
        }
        builder.AddMarkupContent(291, "<dt>Last render</dt>");
        builder.OpenElement(292, "dd");
        builder.AddContent(293, Record.LastRenderAt is { } lastAt ? $"{BevToolsFmt.Time(lastAt)} ({BevToolsFmt.Ago(lastAt)})" : "never");
        builder.CloseElement();
        if (_typeMetrics is not null)
        {
            builder.AddMarkupContent(294, "<dt>SetParametersAsync</dt>");
            builder.OpenElement(295, "dd");
            builder.AddContent(296, _typeMetrics.ParameterUpdates);
            builder.AddContent(297, " calls, ");
            builder.AddContent(298, BevToolsFmt.Ms(_typeMetrics.ParameterUpdateMs));
            builder.AddContent(299, " total, max ");
            builder.AddContent(300, BevToolsFmt.Ms(_typeMetrics.MaxParameterUpdateMs));
            builder.AddContent(301, " ");
            builder.AddMarkupContent(302, "<span class=\"bev-muted\">(per type, from framework metrics)</span>");
            builder.CloseElement();
        }
        // Shown only after a baseline has been set. The counts are the record's figures since that
        // moment.
        if (Record.BaselineAt is { } baseline)
        {
            builder.AddMarkupContent(303, "<dt>Since baseline</dt>");
            builder.OpenElement(304, "dd");
            builder.AddContent(305, Record.RendersSinceBaseline);
            builder.AddContent(306, " renders, ");
            builder.AddContent(307, BevToolsFmt.Ms(Record.RenderMsSinceBaseline));
            builder.AddContent(308, ", max ");
            builder.AddContent(309, BevToolsFmt.Ms(Record.MaxRenderMsSinceBaseline));
            builder.AddContent(310, " ");
            builder.OpenElement(311, "span");
            builder.AddAttribute(312, "class", "bev-muted");
            builder.AddContent(313, "(baseline set ");
            builder.AddContent(314, BevToolsFmt.Ago(baseline));
            builder.AddContent(315, ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Hidden when no render had its parameters compared, because a ratio over zero compared
        // renders would mean nothing.
        if (_comparedRenders > 0)
        {
            builder.AddMarkupContent(316, "<dt>Forced re-renders</dt>\r\n                ");
            builder.OpenElement(317, "dd");
            builder.AddAttribute(318, "title", WastedRenderTooltip);
            if (_forcedRenders > 0)
            {
                builder.OpenElement(319, "span");
                builder.AddAttribute(320, "class", "bev-chip bev-warn");
                builder.AddContent(321, _forcedRenders);
                builder.CloseElement();
                builder.AddMarkupContent(322, "\r\n                        ");
                builder.OpenElement(323, "span");
                builder.AddContent(324, " of ");
                builder.AddContent(325, _comparedRenders);
                builder.AddContent(326, " compared renders were forced by the parent with parameters identical to the previous render. Override ");
                builder.AddMarkupContent(327, "<code>ShouldRender</code>, or stop the parent recreating equivalent values.");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(328, "<span class=\"bev-chip bev-ok\">0</span>\r\n                        ");
                builder.OpenElement(329, "span");
                builder.AddContent(330, " of ");
                builder.AddContent(331, _comparedRenders);
                builder.AddContent(332, " compared renders re-applied identical parameters.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Shown only when at least one cause has renders, with the rows already sorted in
        // OnParametersSet.
        if (_causes.Count > 0)
        {
            builder.AddMarkupContent(333, "<div style=\"margin:4px 0\"><strong>Why did it render?</strong></div>\r\n            ");
            builder.OpenElement(334, "table");
            builder.AddMarkupContent(335, "<thead><tr><th>Cause</th><th class=\"bev-num\">Count</th><th>Details</th></tr></thead>\r\n                ");
            builder.OpenElement(336, "tbody");
            foreach (var cause in _causes)
            {
                builder.OpenElement(337, "tr");
                builder.OpenElement(338, "td");
                builder.AddContent(339, cause.Cause);
                builder.CloseElement();
                builder.OpenElement(340, "td");
                builder.AddAttribute(341, "class", "bev-num");
                builder.AddContent(342, cause.Count);
                builder.CloseElement();
                builder.OpenElement(343, "td");
                builder.AddAttribute(344, "class", "bev-muted");
                builder.AddContent(345, cause.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(346, "div");
        builder.AddAttribute(347, "style", "margin:4px 0");
        builder.AddMarkupContent(348, "<strong>Recent renders</strong> ");
        builder.OpenElement(349, "span");
        builder.AddAttribute(350, "class", "bev-muted");
        // When render events are not recorded, the hint explains why times cannot open the
        // timeline.
        builder.AddContent(351, Session.Options.RecordRenderEvents
            ? "(newest first, select a time to open in timeline)"
            : "(newest first; timeline render events are disabled)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(352, "\r\n        ");
        builder.OpenElement(353, "table");
        builder.AddMarkupContent(354, "<thead><tr><th>Time</th><th class=\"bev-num\">Duration</th><th>Cause</th><th class=\"bev-num\">Batch</th></tr></thead>\r\n            ");
        builder.OpenElement(355, "tbody");
        foreach (var render in _renders)
        {
            builder.OpenElement(356, "tr");
            builder.AddAttribute(357, "class", render.Failed ? "bev-sev-error" : "");
            builder.OpenElement(358, "td");
            builder.AddAttribute(359, "class", "bev-mono");
            // A positive EventId means a timeline event exists, so the time becomes a button
            // selecting it. Otherwise the time is plain text.
            if (render.EventId > 0)
            {
                builder.OpenElement(360, "button");
                builder.AddAttribute(361, "type", "button");
                builder.AddAttribute(362, "class", "bev-link bev-mono");
                builder.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(render.EventId)));
                builder.AddContent(364, BevToolsFmt.Time(render.At));
                builder.CloseElement();
            }
            else
                builder.AddContent(365, BevToolsFmt.Time(render.At));
            builder.CloseElement();
            builder.AddMarkupContent(366, "\r\n                        ");
            builder.OpenElement(367, "td");
            builder.AddAttribute(368, "class", "bev-num");
            builder.AddContent(369, BevToolsFmt.Ms(render.DurationMs));
            builder.CloseElement();
            builder.AddMarkupContent(370, "\r\n                        ");
            builder.OpenElement(371, "td");
            builder.AddAttribute(372, "class", "bev-truncate");
            builder.AddAttribute(373, "style", "max-width:320px");
            builder.AddAttribute(374, "title", render.CauseDetail);
            // A forced render gets the warning chip and is never labelled with changed parameters.
            // Otherwise a chip counts the changed parameters, with their names as a
            // newline-separated tooltip, for example "1 param" or "3 params".
            if (render.IsWastedRender)
            {
                builder.OpenElement(375, "span");
                builder.AddAttribute(376, "class", "bev-chip bev-warn");
                builder.AddAttribute(377, "title", WastedRenderTooltip);
                builder.AddContent(378, "forced");
                builder.CloseElement();
            }
            else if (render.ChangedParameters is { Count: > 0 } changed)
            {
                builder.OpenElement(379, "span");
                builder.AddAttribute(380, "class", "bev-chip bev-ok");
                builder.AddAttribute(381, "title", string.Join("\n", changed));
                builder.AddContent(382, changed.Count);
                builder.AddContent(383, " param");
                builder.AddContent(384, changed.Count == 1 ? "" : "s");
                builder.CloseElement();
            }
            builder.AddContent(385, render.CauseDetail);
            builder.CloseElement();
            builder.AddMarkupContent(386, "\r\n                        ");
            builder.OpenElement(387, "td");
            builder.AddAttribute(388, "class", "bev-num");
            builder.AddContent(389, "#");
            builder.AddContent(390, render.BatchId);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each child shows a link that selects it, plus its render count and total render time, taken
    /// from the records captured in OnParametersSet.
    /// </summary>
    private void BuildChildren(RenderTreeBuilder builder)
    {
        if (_children.Count == 0)
            builder.AddMarkupContent(396, "<div class=\"bev-muted\">No child components.</div>");
        foreach (var child in _children)
        {
            builder.OpenElement(397, "div");
            builder.OpenElement(398, "button");
            builder.AddAttribute(399, "type", "button");
            builder.AddAttribute(400, "class", "bev-link bev-mono");
            builder.AddAttribute(401, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(child.InstanceId)));
            builder.AddContent(402, child.DisplayName);
            builder.CloseElement();
            builder.AddContent(403, " ");
            builder.OpenElement(404, "span");
            builder.AddAttribute(405, "class", "bev-muted");
            builder.AddContent(406, child.RenderCount);
            builder.AddMarkupContent(407, " renders · ");
            builder.AddContent(408, BevToolsFmt.Ms(child.TotalRenderMs));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Each error links to its entry in the error view. A "×N" suffix appears only when the record
    /// counts more than one occurrence.
    /// </summary>
    private void BuildErrors(RenderTreeBuilder builder)
    {
        if (_errors.Count == 0)
            builder.AddMarkupContent(414, "<div class=\"bev-muted\">No errors recorded for this instance.</div>");
        foreach (var error in _errors)
        {
            builder.OpenElement(415, "div");
            builder.OpenElement(416, "button");
            builder.AddAttribute(417, "type", "button");
            builder.AddAttribute(418, "class", "bev-link");
            builder.AddAttribute(419, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectError(error.Id)));
            builder.AddContent(420, BevToolsFmt.Time(error.At));
            builder.AddContent(421, " ");
            builder.AddContent(422, error.ExceptionType);
            builder.AddContent(423, ": ");
            builder.AddContent(424, error.Message);
            builder.CloseElement();
            builder.AddContent(425, " ");
            builder.AddContent(426, error.Count > 1 ? $"×{error.Count}" : "");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Rows shared by the Build* methods. ServiceRow keeps the PropertyInfo so that the value tree
    /// under the services table can show the injected member.
    /// </summary>
    private sealed record MemberValue(string Name, object? Value, System.Reflection.MemberInfo MemberInfo);
    private sealed record CauseRow(string Cause, int Count, string Detail);
    private sealed record ServiceRow(string Name, string ServiceName, string? Lifetime, string? Implementation, object? Value,
        System.Reflection.PropertyInfo Property);
}
