/*
 * Renders the timeline tab of the dev tool. The left pane holds a filterable, virtualized list of
 * captured events and an optional chart of the last few seconds, with one lane per group of kinds.
 * The right pane shows the selected event, the chain of parents that caused it, the events it
 * caused and the events just before it. OnParametersSet builds all derived state from one snapshot
 * of Session.Timeline and caches it in fields, and BuildRenderTree only reads those fields.
 * Handlers that change the query, add a marker or switch the lanes call OnParametersSet themselves
 * so the cached lists are current before the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using System.Globalization;

namespace Bit.BevTools;

/// <summary>
/// The cached fields below are written only in OnParametersSet and BuildBars and are read during
/// rendering.
/// </summary>
public class BevToolsTimelinePanel : BevToolsTab
{
    /// <summary>
    /// Full snapshot from the last recompute. The lane chart, the children and the just-before list
    /// read this instead of the filtered list, so the query text never narrows them.
    /// </summary>
    private BevToolsEvent[] _all = [];
    /// <summary>
    /// Rows that pass every filter, in reverse snapshot order, fed to Virtualize.
    /// </summary>
    private List<BevToolsEvent> _events = [];
    /// <summary>
    /// Bars for the lane chart, refreshed only while the lanes are shown.
    /// </summary>
    private List<Bar> _bars = [];
    /// <summary>
    /// Parent chain of the selection, nearest parent first. This field and the two after it are
    /// refreshed only while an event is selected, and they are rendered only then.
    /// </summary>
    private List<BevToolsEvent> _ancestors = [];
    private List<BevToolsEvent> _children = [];
    /// <summary>
    /// Up to eight snapshot entries right before the selection, nearest first.
    /// </summary>
    private List<BevToolsEvent> _before = [];
    private bool _showLanes = true;
    /// <summary>
    /// Looked up by id in the timeline store, so it is null when nothing is selected or the id no
    /// longer resolves.
    /// </summary>
    private BevToolsEvent? _selected;

    /// <summary>
    /// Span of the lane chart. The chart maps it onto 1000 viewBox units, so one unit is 10 ms.
    /// </summary>
    private const double WindowSeconds = 10;
    /// <summary>
    /// Used twice in BuildBars: as a cap on log bars and, separately, as a cap on all other bars.
    /// </summary>
    private const int MaxBars = 600;

    /// <summary>
    /// One toggle chip per enum value, in declaration order.
    /// </summary>
    private static readonly BevToolsEventKind[] Kinds = Enum.GetValues<BevToolsEventKind>();
    /// <summary>
    /// Array order is the row order in the chart: a lane's index times 16 is its top in the
    /// 96-unit-high viewBox, which fits exactly these six lanes. An event goes to the first lane
    /// that lists its kind. BarColor treats the last lane specially.
    /// </summary>
    private static readonly (string Name, BevToolsEventKind[] Kinds, string Color)[] Lanes =
    [
        ("event", [BevToolsEventKind.UiEvent, BevToolsEventKind.Navigation], "var(--bev-event)"),
        ("render", [BevToolsEventKind.Render, BevToolsEventKind.RenderBatch], "var(--bev-render)"),
        ("state", [BevToolsEventKind.StateChange], "var(--bev-state)"),
        ("http", [BevToolsEventKind.Http], "var(--bev-http)"),
        ("js", [BevToolsEventKind.JsInterop], "var(--bev-js)"),
        ("error", [BevToolsEventKind.Error, BevToolsEventKind.Diagnostic, BevToolsEventKind.Circuit,
            BevToolsEventKind.Browser, BevToolsEventKind.Lifecycle, BevToolsEventKind.Custom, BevToolsEventKind.Log], "var(--bev-error)"),
    ];

    /// <summary>
    /// X and W are in viewBox units from 0 to 1000, already rounded to one decimal. Lane indexes
    /// Lanes.
    /// </summary>
    private sealed record Bar(long Id, int Lane, double X, double W, string Color, string Title, bool Selected);

    /// <summary>
    /// The filter text lives in Ui under the "timeline" key rather than in this component.
    /// </summary>
    private string Query => Ui.GetQuery("timeline");

    protected override void OnParametersSet()
    {
        // Everything below derives from this one snapshot, so counts and lists agree within a
        // pass.
        _all = Session.Timeline.Snapshot();
        var q = BevToolsQueryFilter.Parse(Query);
        var kind = q.Token("kind");
        var comp = q.LongToken("component");
        var sev = q.Token("severity");
        var id = q.LongToken("id");
        // Walking from the end puts the last snapshot entry first. Each test below drops the event
        // at its first failure.
        var list = new List<BevToolsEvent>(_all.Length);
        for (var i = _all.Length - 1; i >= 0; i--)
        {
            var e = _all[i];
            if (Ui.HiddenTimelineKinds.Contains(e.Kind)) continue;
            // Kind matches as a case-insensitive prefix of either the enum name or its display
            // label, so "kind:ren" keeps both Render and RenderBatch.
            if (kind is not null && !e.Kind.ToString().StartsWith(kind, StringComparison.OrdinalIgnoreCase)
                && !BevToolsFmt.KindLabel(e.Kind).StartsWith(kind, StringComparison.OrdinalIgnoreCase)) continue;
            // Component and id must match exactly. Severity, like kind, matches as a prefix.
            if (comp.HasValue && e.ComponentInstanceId != comp) continue;
            if (sev is not null && !e.Severity.ToString().StartsWith(sev, StringComparison.OrdinalIgnoreCase)) continue;
            if (id.HasValue && e.Id != id.Value) continue;
            // Free text is checked last, against the title, detail, component name and category.
            if (!q.MatchesText(e.Title, e.Detail, e.ComponentName, e.Category)) continue;
            list.Add(e);
        }
        _events = list;
        // An exact id token selects its single match.
        if (id.HasValue && list.Count == 1) Ui.SelectedEventId = list[0].Id;
        // The selection is resolved through the store rather than the filtered list. A selected
        // event therefore stays in the detail pane even when the filter hides its row.
        _selected = Ui.SelectedEventId is { } sid ? Session.Timeline.Find(sid) : null;
        if (_selected is not null)
        {
            // Reset first, because the walk only appends.
            _ancestors = [];
            var walk = _selected;
            var depth = 0;
            // Depth is compared before it grows, so at most 20 parents are followed, and that
            // bound also ends any cycle in the parent links. A parent that Find cannot resolve
            // ends the chain early.
            while (walk.ParentEventId is { } pid && depth++ < 20)
            {
                var parent = Session.Timeline.Find(pid);
                if (parent is null) break;
                _ancestors.Add(parent);
                walk = parent;
            }
            var selectedId = _selected.Id;
            // Children are searched in the whole snapshot, so they include kinds hidden by the
            // chips and rows the query drops.
            _children = _all.Where(e => e.ParentEventId == selectedId).ToList();
            // Position in the snapshot, or -1 when the selected event is absent from it.
            var index = Array.FindIndex(_all, e => e.Id == selectedId);
            // Skip and Take keep the up to eight entries before index, and Reverse puts the
            // nearest first. Index 3 gives entries 2, 1, 0; index 20 gives 19 down to 12; index 0
            // gives none.
            _before = index < 0
                ? []
                : _all.Skip(Math.Max(0, index - 8)).Take(Math.Min(8, index)).Reverse().ToList();
        }
        // Bars are not rebuilt while the lanes are hidden. Turning the checkbox back on recomputes
        // them.
        if (_showLanes) BuildBars();
    }

    /// <summary>
    /// Walks the snapshot from its end and turns each event younger than WindowSeconds into a bar.
    /// The break on the first older event relies on the snapshot running in StartTicks order.
    /// </summary>
    private void BuildBars()
    {
        // Ages are measured in Stopwatch ticks, and window is the same span in ticks, so age /
        // window runs from 0 (now) to 1 (the window's far edge).
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var freq = (double)System.Diagnostics.Stopwatch.Frequency;
        var window = WindowSeconds * freq;
        var bars = new List<Bar>();
        var logs = 0;
        for (var i = _all.Length - 1; i >= 0; i--)
        {
            var e = _all[i];
            var age = now - e.StartTicks;
            if (age > window) break;
            // RenderBatch gets no bar even though the render lane lists it. Kinds hidden by the
            // chips also get no bar; the query text does not apply here.
            if (Ui.HiddenTimelineKinds.Contains(e.Kind) || e.Kind == BevToolsEventKind.RenderBatch) continue;
            var lane = Array.FindIndex(Lanes, l => l.Kinds.Contains(e.Kind));
            if (lane < 0) continue;
            // Logs have their own budget. After MaxBars log bars, further logs are skipped, but
            // the walk continues for other kinds.
            if (e.Kind == BevToolsEventKind.Log) { if (logs >= MaxBars) continue; logs++; }
            // Newer events sit further right: age 0 gives x 1000, age 2.5 s gives 750, and age 10
            // s gives 0.
            var x = 1000.0 * (1 - age / window);
            // Duration is converted to ticks and scaled like age, which works out to one unit per
            // 10 ms. For example, 50 ms gives 5; a null duration or anything under 20 ms is
            // floored to 2 so the bar stays visible.
            var w = Math.Max(2, 1000.0 * ((e.DurationMs ?? 0) / 1000.0 * freq) / window);
            // The width is clipped to 1000 - x so no bar runs past the right edge. For example, x
            // 995 with w 12 becomes 5.
            bars.Add(new Bar(e.Id, lane, Math.Round(x, 1), Math.Round(Math.Min(w, 1000 - x), 1), BarColor(e, lane), e.Title, e.Id == Ui.SelectedEventId));
            // Log bars are subtracted, so only other kinds count toward this cap. Once they exceed
            // MaxBars, the walk stops.
            if ((bars.Count - logs) > MaxBars) break;
        }
        _bars = bars;
    }

    /// <summary>
    /// Error severity wins in any lane. In the last lane, events whose kind is not Error take the
    /// warning or muted colour by severity, so a warning Log shows as a warning and an ordinary
    /// Diagnostic as muted. Everything else takes its lane's colour.
    /// </summary>
    private static string BarColor(BevToolsEvent e, int lane)
        => e.Severity == BevToolsSeverity.Error ? "var(--bev-err)"
            : lane == Lanes.Length - 1 && e.Kind != BevToolsEventKind.Error
                ? (e.Severity == BevToolsSeverity.Warning ? "var(--bev-warn)" : "var(--bev-fg2)")
                : Lanes[lane].Color;

    /// <summary>
    /// A result above zero from Session.AddMarker means the mark was placed. Only then does
    /// MarkerCount grow, so the next default name is "Marker n+1" and a refused mark uses up no
    /// number.
    /// </summary>
    private void AddMarker()
    {
        // A marker only names a moment that nothing else records while capture is off, so
        // it would otherwise be silent; say out loud that it was dropped.
        if (Session.AddMarker("Marker " + (Session.MarkerCount + 1)) > 0)
        {
            Session.MarkerCount++;
        }
        else
        {
            Host.Notify("Capture is paused: markers are put down only while capturing");
        }
        // Recomputes at once so a new marker shows in the list and the chart.
        OnParametersSet();
    }

    /// <summary>
    /// A query change recomputes directly. ToggleKind and Select only change Ui state and call
    /// Ui.Touch.
    /// </summary>
    private void OnQuery(string value) { Ui.SetQuery("timeline", value); OnParametersSet(); }
    /// <summary>
    /// Remove reporting false means the kind was shown, so it is added instead; either way the chip
    /// flips.
    /// </summary>
    private void ToggleKind(BevToolsEventKind kind) { if (!Ui.HiddenTimelineKinds.Remove(kind)) Ui.HiddenTimelineKinds.Add(kind); Ui.Touch(); }
    private void Select(long id) { Ui.SelectedEventId = id; Ui.Touch(); }

    /// <summary>
    /// Sequence numbers are fixed per call site, and loops reuse the same numbers on every
    /// iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-split");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-left");
        builder.AddAttribute(4, "style", "flex-basis:58%");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bev-toolbar");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "text");
        builder.AddAttribute(9, "aria-label", "Filter timeline events");
        builder.AddAttribute(10, "placeholder", "Filter: text, kind:render, component:12, severity:error, id:45");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Query));
        // CreateBinder together with SetUpdatesAttributeName keeps the input's value and the
        // stored query in step, and each input event runs OnQuery.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, OnQuery, Query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        // Empties the timeline store. Unlike AddMarker, this handler does not call OnParametersSet
        // itself.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, () => Session.Timeline.Clear()));
        builder.AddAttribute(17, "title", "Clear timeline");
        builder.AddContent(18, "Clear");
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "title", Session.IsCapturing
            ? "Put a marker here, to find this moment again in the timeline, exports and traces (named markers: palette >mark …)"
            : "Capture is paused: a marker is put down only while capturing");
        // The button still handles clicks while paused: aria-disabled only marks it for assistive
        // technology, and AddMarker then reports the pause.
        builder.AddAttribute(23, "aria-disabled", Session.IsCapturing ? "false" : "true");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create(this, AddMarker));
        builder.AddMarkupContent(25, "⚑ Mark");
        builder.AddContent(26, Session.IsCapturing ? "" : " (paused)");
        builder.CloseElement();
        builder.OpenElement(28, "label");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "checkbox");
        builder.AddAttribute(31, "checked", _showLanes);
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Any value other than a boolean true turns the lanes off.
            _showLanes = e.Value is bool on && on;
            OnParametersSet();
        }));
        builder.CloseElement();
        builder.AddContent(33, " lanes");
        builder.CloseElement();
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "bev-muted bev-nowrap");
        // Shown as the filtered count over the snapshot size.
        builder.AddContent(37, _events.Count);
        builder.AddContent(38, " / ");
        builder.AddContent(39, _all.Length);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "bev-chips");
        builder.AddAttribute(43, "style", "padding:3px 6px; border-bottom:1px solid var(--bev-border)");
        foreach (var kind in Kinds)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "bev-chip " + (Ui.HiddenTimelineKinds.Contains(kind) ? "bev-off" : "bev-on"));
            // foreach gives each iteration its own kind variable, so each chip's handler toggles
            // its own kind.
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create(this, () => ToggleKind(kind)));
            builder.AddContent(48, BevToolsFmt.KindLabel(kind));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_showLanes)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "bev-lanes");
            builder.AddAttribute(51, "title", $"Last {WindowSeconds} seconds; click a bar to select");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "bev-lane-labels");
            for (var l = 0; l < Lanes.Length; l++)
            {
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "style", "top:" + (l * 16) + "px");
                builder.AddContent(56, Lanes[l].Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(58, "svg");
            // Six lanes of 16 units make 96 units of height, and 1000 units of width match
            // BuildBars' x scale. preserveAspectRatio none stretches the chart to the panel.
            builder.AddAttribute(59, "viewBox", "0 0 1000 96");
            builder.AddAttribute(60, "preserveAspectRatio", "none");
            for (var l = 0; l < Lanes.Length; l++)
            {
                var y = l * 16;
                builder.OpenElement(61, "line");
                builder.AddAttribute(62, "x1", "0");
                builder.AddAttribute(63, "x2", "1000");
                // Separator line near the bottom of each 16-unit band.
                builder.AddAttribute(64, "y1", y + 15.5);
                builder.AddAttribute(65, "y2", y + 15.5);
                builder.AddAttribute(66, "stroke", "var(--bev-border)");
                builder.AddAttribute(67, "stroke-width", "0.5");
                builder.CloseElement();
            }
            foreach (var bar in _bars)
            {
                builder.OpenElement(68, "rect");
                // Invariant culture keeps a dot as the decimal separator; a comma from some
                // cultures is not a valid SVG number.
                builder.AddAttribute(69, "x", bar.X.ToString(CultureInfo.InvariantCulture));
                // Bars start 3 units into their band and are 10 units tall, leaving room above the
                // separator.
                builder.AddAttribute(70, "y", bar.Lane * 16 + 3);
                builder.AddAttribute(71, "width", bar.W.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(72, "height", "10");
                builder.AddAttribute(73, "fill", bar.Color);
                builder.AddAttribute(74, "opacity", bar.Selected ? "1" : "0.8");
                builder.AddAttribute(75, "stroke", bar.Selected ? "var(--bev-fg)" : "none");
                // Selecting from a bar highlights the same event in the list and the detail pane,
                // since all three read Ui.SelectedEventId.
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create(this, () => Select(bar.Id)));
                builder.OpenElement(77, "title");
                builder.AddContent(78, bar.Title);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "bev-scroll");
        if (_events.Count == 0)
        {
            builder.AddMarkupContent(81, "<div class=\"bev-empty\">No events match.</div>");
        }
        else
        {
            // Row template for Virtualize, which builds only the rows near the viewport. It writes
            // to its own builder, so its sequence numbers are separate from the outer tree's.
            RenderFragment<BevToolsEvent> row = e => rowBuilder =>
            {
                rowBuilder.OpenElement(87, "div");
                rowBuilder.AddAttribute(88, "class", "bev-ev-row " + (Ui.SelectedEventId == e.Id ? "bev-selected" : "") + " " + BevToolsFmt.SevClass(e.Severity));
                rowBuilder.AddAttribute(89, "onclick", EventCallback.Factory.Create(this, () => Select(e.Id)));
                rowBuilder.AddAttribute(90, "title", e.Detail);
                rowBuilder.OpenElement(91, "span");
                rowBuilder.AddAttribute(92, "class", "bev-time");
                rowBuilder.AddContent(93, BevToolsFmt.Time(e.Timestamp));
                rowBuilder.CloseElement();
                rowBuilder.OpenElement(95, "span");
                rowBuilder.AddAttribute(96, "class", BevToolsFmt.KindClass(e.Kind));
                rowBuilder.AddContent(97, BevToolsFmt.KindLabel(e.Kind));
                rowBuilder.CloseElement();
                rowBuilder.OpenElement(99, "span");
                rowBuilder.AddAttribute(100, "class", "bev-ev-title");
                rowBuilder.AddContent(101, e.Title);
                // The component name is appended only when one is set and the kind is not the
                // enum's default value.
                if (e.ComponentName is not null && e.Kind != default)
                {
                    rowBuilder.OpenElement(102, "span");
                    rowBuilder.AddAttribute(103, "class", "bev-muted");
                    rowBuilder.AddMarkupContent(104, "· ");
                    rowBuilder.AddContent(105, e.ComponentName);
                    rowBuilder.CloseElement();
                }
                rowBuilder.CloseElement();
                rowBuilder.OpenElement(107, "span");
                rowBuilder.AddAttribute(108, "class", "bev-ev-dur");
                rowBuilder.AddContent(109, e.DurationMs is null ? "" : BevToolsFmt.Ms(e.DurationMs));
                rowBuilder.CloseElement();
                rowBuilder.CloseElement();
            };
            builder.OpenComponent<Virtualize<BevToolsEvent>>(82);
            builder.AddComponentParameter(83, "Items", _events);
            // ItemSize is Virtualize's estimate of a row's height in pixels, and OverscanCount is
            // the number of extra rows rendered beyond the visible range.
            builder.AddComponentParameter(84, "ItemSize", 22f);
            builder.AddComponentParameter(85, "OverscanCount", 30);
            builder.AddComponentParameter(86, "ChildContent", row);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "bev-right");
        // The right pane renders only from _selected and the three lists computed alongside it.
        var d = _selected;
        if (d is not null)
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "bev-section");
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "bev-section-title");
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "class", BevToolsFmt.KindClass(d.Kind));
            builder.AddContent(119, BevToolsFmt.KindLabel(d.Kind));
            builder.CloseElement();
            builder.AddContent(120, " ");
            builder.AddContent(121, d.Title);
            builder.CloseElement();

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "bev-section-body");
            builder.OpenElement(125, "dl");
            builder.AddAttribute(126, "class", "bev-kv");
            builder.AddMarkupContent(127, "<dt>Time</dt>");
            builder.OpenElement(128, "dd");
            builder.AddContent(129, BevToolsFmt.Time(d.Timestamp));
            builder.AddContent(130, " ");
            builder.OpenElement(131, "span");
            builder.AddAttribute(132, "class", "bev-muted");
            builder.AddContent(133, BevToolsFmt.Rel(d.Timestamp, Session.StartedAt));
            builder.AddContent(134, " since session start");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(136, "<dt>Duration</dt>");
            builder.OpenElement(137, "dd");
            builder.AddContent(138, d.DurationMs is null ? "n/a" : BevToolsFmt.Ms(d.DurationMs));
            builder.CloseElement();
            builder.AddMarkupContent(140, "<dt>Category</dt>");
            builder.OpenElement(141, "dd");
            builder.AddAttribute(142, "class", "bev-mono");
            builder.AddContent(143, d.Category);
            builder.CloseElement();
            builder.AddMarkupContent(145, "<dt>Severity</dt>");
            builder.OpenElement(146, "dd");
            builder.AddContent(147, d.Severity);
            builder.CloseElement();
            if (d.Detail is not null)
            {
                builder.AddMarkupContent(148, "<dt>Detail</dt>");
                builder.OpenElement(149, "dd");
                builder.AddContent(150, d.Detail);
                builder.CloseElement();
            }
            if (d.ComponentInstanceId is { } cid)
            {
                builder.AddMarkupContent(151, "<dt>Component</dt>");
                builder.OpenElement(152, "dd");
                builder.OpenElement(153, "button");
                builder.AddAttribute(154, "type", "button");
                builder.AddAttribute(155, "class", "bev-link");
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create(this, () => Host.SelectComponent(cid)));
                builder.AddContent(157, d.ComponentName);
                builder.AddContent(158, " #");
                builder.AddContent(159, cid);
                builder.CloseElement();
                builder.CloseElement();
            }
            // With ValueAccess at its default, the full value tree is shown; any other setting
            // gets the flat rows below.
            if (d.Data is { Count: > 0 } && Session.ValueAccess == default)
            {
                builder.AddMarkupContent(160, "<dt>Data</dt>");
                builder.OpenElement(161, "dd");
                builder.OpenComponent<BevToolsValueTree>(162);
                builder.AddComponentParameter(163, "Root", d.Data);
                builder.AddComponentParameter(164, "Name", "data");
                builder.AddComponentParameter(165, "Inspector", Session.Inspector);
                builder.AddComponentParameter(166, "ChildrenOnly", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (d.Data is { Count: > 0 })
            {
                builder.AddMarkupContent(167, "<dt>Data</dt>");
                builder.OpenElement(168, "dd");
                foreach (var (name, value) in d.Data)
                {
                    // Each entry is described first. A redacted entry skips EventDataItems, so
                    // only its Display text is shown.
                    var node = Session.Inspector.DescribeMetadata(name, value);
                    var items = node.Kind != BevToolsNodeKind.Redacted
                        ? Session.Inspector.EventDataItems(d.Data, name, value)?.Take(100).ToList()
                        : null;
                    builder.OpenElement(169, "div");
                    builder.AddAttribute(170, "class", "bev-vt-row");
                    builder.OpenElement(171, "span");
                    builder.AddAttribute(172, "class", "bev-vt-name");
                    builder.AddContent(173, name);
                    builder.AddContent(174, ":");
                    builder.CloseElement();
                    builder.AddContent(175, " ");
                    builder.OpenElement(176, "span");
                    // The value span's CSS class is derived from the node kind, lowercased.
                    builder.AddAttribute(177, "class", "bev-vt-value bev-k-" + node.Kind.ToString().ToLowerInvariant());
                    builder.AddContent(178, items is { Count: > 0 } ? string.Join("; ", items) : node.Display);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            // Each jump button appears only when the data holds that id boxed as a long; other
            // numeric types do not match.
            if (d.Data?.TryGetValue("errorId", out var errorValue) == true && errorValue is long eid)
            {
                builder.OpenElement(179, "button");
                builder.AddAttribute(180, "type", "button");
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create(this, () => Host.SelectError(eid)));
                builder.AddMarkupContent(182, "Open error ↗");
                builder.CloseElement();
            }
            if (d.Data?.TryGetValue("requestId", out var requestValue) == true && requestValue is long rid)
            {
                builder.OpenElement(183, "button");
                builder.AddAttribute(184, "type", "button");
                builder.AddAttribute(185, "onclick", EventCallback.Factory.Create(this, () => Host.SelectHttp(rid)));
                builder.AddMarkupContent(186, "Open request ↗");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "bev-section");
            builder.AddMarkupContent(190, "<div class=\"bev-section-title\">Caused by</div>");
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "bev-section-body");
            if (_ancestors.Count == 0)
            {
                builder.AddMarkupContent(193, "<div class=\"bev-muted\">No known trigger (not inside a UI event, navigation or parent render).</div>");
            }
            // Nearest parent first, as built in OnParametersSet. Clicking one makes it the new
            // selection.
            foreach (var a in _ancestors)
            {
                builder.OpenElement(194, "div");
                builder.OpenElement(195, "button");
                builder.AddAttribute(196, "type", "button");
                builder.AddAttribute(197, "class", "bev-link");
                builder.AddAttribute(198, "onclick", EventCallback.Factory.Create(this, () => Select(a.Id)));
                builder.OpenElement(199, "span");
                builder.AddAttribute(200, "class", BevToolsFmt.KindClass(a.Kind));
                builder.AddContent(201, BevToolsFmt.KindLabel(a.Kind));
                builder.CloseElement();
                builder.AddContent(202, " ");
                builder.AddContent(203, a.Title);
                builder.CloseElement();
                builder.AddContent(204, " ");
                builder.OpenElement(205, "span");
                builder.AddAttribute(206, "class", "bev-muted");
                builder.AddContent(207, BevToolsFmt.Time(a.Timestamp));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "bev-section");
            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "bev-section-title");
            builder.AddContent(213, "Caused (");
            // The header counts all children, even though at most 200 are listed.
            builder.AddContent(214, _children.Count);
            builder.AddContent(215, ")");
            builder.CloseElement();
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "bev-section-body");
            if (_children.Count == 0)
            {
                builder.AddMarkupContent(219, "<div class=\"bev-muted\">Nothing attributed to this event.</div>");
            }
            foreach (var c in _children.Take(200))
            {
                builder.OpenElement(220, "div");
                builder.OpenElement(221, "button");
                builder.AddAttribute(222, "type", "button");
                builder.AddAttribute(223, "class", "bev-link");
                builder.AddAttribute(224, "onclick", EventCallback.Factory.Create(this, () => Select(c.Id)));
                builder.OpenElement(225, "span");
                builder.AddAttribute(226, "class", BevToolsFmt.KindClass(c.Kind));
                builder.AddContent(227, BevToolsFmt.KindLabel(c.Kind));
                builder.CloseElement();
                builder.AddContent(228, " ");
                builder.AddContent(229, c.Title);
                builder.CloseElement();
                builder.AddContent(230, " ");
                builder.OpenElement(231, "span");
                builder.AddAttribute(232, "class", "bev-muted");
                builder.AddContent(233, c.DurationMs is null ? "" : BevToolsFmt.Ms(c.DurationMs));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(235, "div");
            builder.AddAttribute(236, "class", "bev-section");
            builder.AddMarkupContent(237, "<div class=\"bev-section-title\">Just before</div>");
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "bev-section-body");
            // This list is empty when the selection is first in the snapshot or absent from it,
            // and no placeholder is shown then.
            foreach (var b in _before)
            {
                builder.OpenElement(240, "div");
                builder.OpenElement(241, "button");
                builder.AddAttribute(242, "type", "button");
                builder.AddAttribute(243, "class", "bev-link");
                builder.AddAttribute(244, "onclick", EventCallback.Factory.Create(this, () => Select(b.Id)));
                builder.OpenElement(245, "span");
                builder.AddAttribute(246, "class", BevToolsFmt.KindClass(b.Kind));
                builder.AddContent(247, BevToolsFmt.KindLabel(b.Kind));
                builder.CloseElement();
                builder.AddContent(248, " ");
                builder.AddContent(249, b.Title);
                builder.CloseElement();
                builder.AddContent(250, " ");
                builder.OpenElement(251, "span");
                builder.AddAttribute(252, "class", "bev-muted");
                builder.AddContent(253, BevToolsFmt.Time(b.Timestamp));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Shown whenever _selected is null, including when the selected id no longer resolves
            // in the store.
            builder.AddMarkupContent(254, "<div class=\"bev-empty\">Select an event to see what caused it and what it caused.</div>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
