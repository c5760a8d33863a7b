/*
 * Shows the session's registered state providers in a list on the left and, for the selected one,
 * its current snapshot, its change history and the before/after diff of a chosen change on the
 * right. OnParametersSet derives every field from Session.State and from the "state" filter text
 * held in Ui. The render methods only read those fields, Ui and Session. OnQuery and RestoreAsync
 * call OnParametersSet themselves, so a new filter or a restore takes effect without waiting for
 * new parameters. Clicking a provider row writes Ui.SelectedStateProvider, while clicking a
 * history row only sets _selectedChange.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

/// <summary>
/// Inspects the app's registered state containers (any service exposed through <see cref="IBevToolsStateProvider"/>),
/// listing both their <b>current</b> state (reflection tree) and their <b>change history</b>. Each recorded change
/// pairs a timestamp with a before/after diff and links back to the timeline event that triggered it. Component state
/// is per-component and is shown in the Components panel.
/// </summary>
public class BevToolsStatePanel : BevToolsTab
{
    /// <summary>
    /// Read from Ui on every access under the key "state", so the filter text is held outside this
    /// component and OnQuery writes it back through Ui.SetQuery.
    /// </summary>
    private string Query => Ui.GetQuery("state");

    /// <summary>
    /// Every registered provider, unfiltered; the list header counts these, not the visible ones.
    /// </summary>
    private BevToolsStateProviderEntry[] _entries = Array.Empty<BevToolsStateProviderEntry>();
    /// <summary>
    /// Subset of _entries whose name or description matches the filter, or which still has a
    /// matching change in _changes; drives the list rows and the selection lookup.
    /// </summary>
    private BevToolsStateProviderEntry[] _visible = Array.Empty<BevToolsStateProviderEntry>();
    /// <summary>
    /// Parsed from null so the field holds a usable filter before the first OnParametersSet runs.
    /// </summary>
    private BevToolsQueryFilter _filter = BevToolsQueryFilter.Parse(null);
    /// <summary>
    /// Resolved by name from Ui.SelectedStateProvider against _visible, so it becomes null when the
    /// filter hides the selected provider.
    /// </summary>
    private BevToolsStateProviderEntry? _selected;
    /// <summary>
    /// Either the provider's snapshot object or, if GetSnapshot threw, a message string that the
    /// value tree then shows as the root.
    /// </summary>
    private object? _snapshot;
    /// <summary>
    /// Per entry, its changes in reversed order that pass the filter; the history section reads
    /// only from here.
    /// </summary>
    private Dictionary<BevToolsStateProviderEntry, BevToolsStateChangeRecord[]> _changes = new();
    /// <summary>
    /// Kept across recomputes as long as the selected provider still records a change with the same
    /// Id.
    /// </summary>
    private BevToolsStateChangeRecord? _selectedChange;

    /// <summary>
    /// Rebuilds all derived state in one pass, in dependency order: entries, filter, filtered
    /// changes, visible entries, selection, selected change, snapshot.
    /// </summary>
    protected override void OnParametersSet()
    {
        _entries = Session.State.Entries;
        _filter = BevToolsQueryFilter.Parse(Query);
        // A change is kept if the entry's own name or description matches, which keeps all its
        // changes, or if its action, detail or any diff path matches. The paths are joined with
        // spaces first, so a query for a member path such as "Items" keeps only the changes that
        // touched it.
        _changes = _entries.ToDictionary(e => e, e => Enumerable.Reverse(e.Changes)
            .Where(c => _filter.MatchesText(e.Name, e.Description)
                || _filter.MatchesText(c.Action, c.Detail, string.Join(" ", c.Changes.Select(d => d.Path))))
            .ToArray());
        // With no filter text every entry keeps an array, possibly empty. With text, entries left
        // with no matching change are removed, so ContainsKey below means "has a matching change".
        // The keys are copied with ToList because removing from a dictionary while enumerating it
        // would throw.
        if (_filter.HasText)
            foreach (var pair in _changes.Where(p => p.Value.Length == 0).Select(p => p.Key).ToList())
                _changes.Remove(pair);
        // A provider whose name matches stays visible even if it was removed from _changes because
        // it has no changes at all.
        _visible = _entries.Where(e => _filter.MatchesText(e.Name, e.Description) || _changes.ContainsKey(e)).ToArray();
        // Defaults only when nothing is selected, and it picks the first of all entries, not of
        // the visible ones. A filter can therefore hide the default and leave _selected null.
        Ui.SelectedStateProvider ??= _entries.FirstOrDefault()?.Name;
        _selected = _visible.FirstOrDefault(e => e.Name == Ui.SelectedStateProvider);
        // The Id is checked against the provider's unfiltered Changes, so a selected change that
        // the filter hides from the history list keeps its diff open.
        if (_selectedChange is not null
            && (_selected is null || !_selected.Changes.Any(change => change.Id == _selectedChange.Id)))
            _selectedChange = null;
        // A throwing provider must not break rendering, so the exception type and message become
        // the snapshot shown in the tree.
        try { _snapshot = _selected?.Provider.GetSnapshot(); }
        catch (Exception ex) { _snapshot = $"«GetSnapshot threw {ex.GetType().Name}: {ex.Message}»"; }
    }

    /// <summary>
    /// Stores the new text and recomputes at once, since typing changes no component parameter.
    /// </summary>
    private void OnQuery(string value)
    {
        Ui.SetQuery("state", value);
        OnParametersSet();
    }

    /// <summary>
    /// Asks the session to restore the state recorded after this change, hands the result to
    /// Host.Notify, then recomputes so the new snapshot and history show.
    /// </summary>
    private async Task RestoreAsync(BevToolsStateChangeRecord change)
    {
        Host.Notify(await Session.State.RestoreAsync(change.Id));
        OnParametersSet();
    }

    /// <summary>
    /// Sequence numbers are fixed constants and are unique across the helper methods: 2–40 in the
    /// list, 44–65 in the snapshot, 67–113 in the history, 114–165 in the diff and 166 in the empty
    /// message. The renderer's diff matches frames by these numbers, so any new frame needs a
    /// number not used elsewhere.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-split");
        BuildProviderList(builder);
        builder.AddMarkupContent(41, "\r\n    ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "bev-right");
        if (_selected is { } entry)
        {
            BuildSnapshotSection(builder, entry);
            builder.AddMarkupContent(66, "\r\n            ");
            BuildHistorySection(builder, entry);
            // The diff section appears only after a history row has been clicked.
            if (_selectedChange is { } selectedChange)
                BuildDiffSection(builder, selectedChange);
        }
        else
        {
            // Shown when no provider is selected or the filter has hidden the selected one.
            builder.AddMarkupContent(166, "<div class=\"bev-empty\">Select a provider.</div>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildProviderList(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-left");
        builder.AddAttribute(4, "style", "flex-basis:30%");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bev-toolbar");
        builder.AddMarkupContent(7, "<strong>State providers</strong> ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "bev-muted");
        builder.AddContent(10, "(");
        // Counts all providers, so the number does not change with the filter.
        builder.AddContent(11, _entries.Length);
        builder.AddContent(12, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "bev-toolbar");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "aria-label", "Filter state providers and changes");
        builder.AddAttribute(19, "placeholder", "Filter: provider, action, detail, member");
        // The value is bound to Query and oninput goes through a binder that calls OnQuery on
        // every keystroke. SetUpdatesAttributeName tells the renderer that the input itself
        // updates "value".
        builder.AddAttribute(20, "value", BindConverter.FormatValue(Query));
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, OnQuery, Query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "bev-scroll");
        // The help text appears only when no provider is registered at all; a filter that hides
        // every provider leaves an empty list with no message.
        if (_entries.Length == 0)
        {
            builder.AddMarkupContent(25, "<div class=\"bev-empty\">\r\n                    No state providers registered. Implement <code>IBevToolsStateProvider</code> on your state container and register it\r\n                    (<code>services.AddBevToolsStateProvider&lt;T&gt;()</code>), or adapt an existing service with\r\n                    <code>AddBevToolsStateProvider&lt;TService&gt;(name, snapshot, subscribe)</code>. For a long-lived custom\r\n                    subscription, use <code>AddBevToolsStateProviderWithSubscription</code> so it is disposed with the scope.\r\n                    Component state is inspected per component in the Components panel.\r\n                </div>");
        }
        foreach (var entry in _visible)
        {
            // Copied into a local so each row's click handler captures its own provider name.
            var name = entry.Name;
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "bev-ev-row " + (Ui.SelectedStateProvider == name ? "bev-selected" : ""));
            // Clears the selected change because it belongs to the previously selected provider,
            // then calls Ui.Touch.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Ui.SelectedStateProvider = name;
                _selectedChange = null;
                Ui.Touch();
            }));
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "bev-ev-title bev-mono");
            builder.AddContent(31, entry.Name);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n                    ");
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "bev-chip");
            builder.AddContent(35, entry.Origin);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n                    ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "bev-ev-dur");
            // The change count is the provider's total, not the number of changes that passed the
            // filter.
            builder.AddContent(39, entry.ChangeCount);
            builder.AddMarkupContent(40, " Δ");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildSnapshotSection(RenderTreeBuilder builder, BevToolsStateProviderEntry entry)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "bev-section");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "bev-section-title");
        builder.AddContent(48, "Current snapshot ");
        builder.OpenElement(49, "span");
        builder.AddAttribute(50, "class", "bev-muted");
        builder.AddAttribute(51, "style", "font-weight:normal");
        builder.AddContent(52, entry.Description);
        builder.AddMarkupContent(53, " · last change ");
        builder.AddContent(54, BevToolsFmt.Ago(entry.LastChangedAt));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n                ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "bev-section-body");
        // A recorded provider error is shown above the tree, which still renders whatever
        // _snapshot holds.
        if (entry.Error is not null)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "bev-chip bev-err");
            builder.AddContent(60, entry.Error);
            builder.CloseElement();
        }
        builder.OpenComponent<BevToolsValueTree>(61);
        // _snapshot is computed in OnParametersSet for _selected, which is the entry passed in
        // here; ChildrenOnly is set to true.
        builder.AddComponentParameter(62, "Root", _snapshot);
        builder.AddComponentParameter(63, "Name", entry.Name);
        builder.AddComponentParameter(64, "Inspector", Session.Inspector);
        builder.AddComponentParameter(65, "ChildrenOnly", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHistorySection(RenderTreeBuilder builder, BevToolsStateProviderEntry entry)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "bev-section");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "bev-section-title");
        builder.AddContent(71, "Change history (");
        builder.AddContent(72, entry.ChangeCount);
        builder.AddContent(73, ") ");
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "bev-muted");
        builder.AddAttribute(76, "style", "font-weight:normal");
        builder.AddMarkupContent(77, "newest first · click to see before/after");
        // The hint appears only for providers that implement IBevToolsStateRestorer, and it says
        // whether restoring is currently allowed.
        builder.AddContent(78, entry.Provider is IBevToolsStateRestorer
            ? (Session.AllowsStateRestore
                ? " · ⟲ restores the state after a change"
                : " · restoring is off outside Development in a multi-user process")
            : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n                ");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "bev-section-body");
        // The fallback covers an entry removed from _changes under a text filter.
        foreach (var change in _changes.GetValueOrDefault(entry) ?? Array.Empty<BevToolsStateChangeRecord>())
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "bev-ev-row " + (_selectedChange?.Id == change.Id ? "bev-selected" : ""));
            // Selecting a row only records the change; the diff section picks it up on the next
            // render.
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedChange = change));

            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "bev-time");
            builder.AddContent(87, BevToolsFmt.Time(change.At));
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n                            ");

            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "bev-ev-title");
            // A change without an action is labelled "changed".
            builder.AddContent(91, change.Action ?? "changed");
            if (!string.IsNullOrEmpty(change.Detail))
            {
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "bev-mono");
                builder.AddContent(94, " · " + change.Detail);
                builder.CloseElement();
            }
            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "bev-muted");
            builder.AddContent(97, change.Changes.Count);
            builder.AddContent(98, " member");
            builder.AddContent(99, change.Changes.Count == 1 ? "" : "s");
            builder.CloseElement();
            // The trigger link appears only when a triggering event id was recorded. Stopping
            // propagation keeps the click from also selecting the row underneath.
            if (change.TriggerEventId is long trigger)
            {
                builder.OpenElement(100, "button");
                builder.AddAttribute(101, "type", "button");
                builder.AddAttribute(102, "class", "bev-link");
                builder.AddEventStopPropagationAttribute(103, "onclick", true);
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(trigger)));
                builder.AddMarkupContent(105, "trigger ↗");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Needs both a restore token on the change and the session allowing restore; the
            // restorer interface itself is not checked here.
            if (change.RestoreToken is not null && Session.AllowsStateRestore)
            {
                builder.OpenElement(106, "button");
                builder.AddAttribute(107, "type", "button");
                builder.AddAttribute(108, "class", "bev-link");
                builder.AddAttribute(109, "title", "Ask " + entry.Name + " to restore the state it had right after this change");
                builder.AddAttribute(110, "aria-label", "Restore " + entry.Name + " to after " + (change.Action ?? "this change") + " at " + BevToolsFmt.Time(change.At));
                // Stops propagation so that restoring does not also select the row.
                builder.AddEventStopPropagationAttribute(111, "onclick", true);
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAsync(change)));
                builder.AddMarkupContent(113, "⟲ restore");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the member-level before/after rows for one change, plus the full flattened snapshot
    /// taken at that point.
    /// </summary>
    private void BuildDiffSection(RenderTreeBuilder builder, BevToolsStateChangeRecord change)
    {
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "bev-section");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "bev-section-title");
        builder.AddContent(118, "Diff ");
        builder.AddContent(119, BevToolsFmt.Time(change.At));
        builder.AddContent(120, " ");
        // A null action adds no text here, unlike the history row's "changed" fallback.
        builder.AddContent(121, change.Action);
        if (!string.IsNullOrEmpty(change.Detail))
        {
            builder.OpenElement(122, "span");
            builder.AddAttribute(123, "class", "bev-mono");
            builder.AddAttribute(124, "style", "font-weight:normal");
            builder.AddContent(125, " · " + change.Detail);
            builder.CloseElement();
        }
        builder.OpenElement(126, "button");
        builder.AddAttribute(127, "type", "button");
        builder.AddAttribute(128, "class", "bev-link");
        builder.AddAttribute(129, "style", "margin-left:auto;font-weight:normal");
        // Links to the change's own timeline event, while the history row's link goes to
        // TriggerEventId.
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(change.TimelineEventId)));
        builder.AddMarkupContent(131, "timeline ↗");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(132, "\r\n                    ");

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "bev-section-body");
        // An empty change list still reaches this panel, so the diff section explains why no
        // member is listed.
        if (change.Changes.Count == 0)
        {
            builder.AddMarkupContent(135, "<div class=\"bev-muted\">No observable member changed (the object may have changed a private field or a member beyond the inspection depth).</div>");
        }
        else
        {
            builder.OpenElement(136, "table");
            builder.AddMarkupContent(137, "<thead><tr><th>Member</th><th>Before</th><th>After</th></tr></thead>\r\n                                ");
            builder.OpenElement(138, "tbody");
            foreach (var diff in change.Changes)
            {
                builder.OpenElement(139, "tr");
                builder.OpenElement(140, "td");
                builder.AddAttribute(141, "class", "bev-mono");
                builder.AddContent(142, diff.Path);
                builder.CloseElement();
                builder.OpenElement(143, "td");
                builder.AddAttribute(144, "class", "bev-mono bev-muted");
                // Null before or after values, for example a member that did not exist on one
                // side, are shown as ∅.
                builder.AddContent(145, diff.Before ?? "∅");
                builder.CloseElement();
                builder.OpenElement(146, "td");
                builder.AddAttribute(147, "class", "bev-mono");
                builder.AddContent(148, diff.After ?? "∅");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The snapshot is collapsed inside a details element so that a large snapshot does not
        // push the diff out of view.
        builder.OpenElement(149, "details");
        builder.AddAttribute(150, "style", "margin-top:6px");
        builder.OpenElement(151, "summary");
        builder.AddAttribute(152, "class", "bev-muted");
        builder.AddContent(153, "Snapshot at that point (");
        builder.AddContent(154, change.Snapshot.Count);
        builder.AddContent(155, " entries)");
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n                            ");
        builder.OpenElement(157, "table");
        builder.OpenElement(158, "tbody");
        // Entries are sorted by key so the rows keep a stable order however the snapshot was
        // filled.
        foreach (var item in change.Snapshot.OrderBy(k => k.Key))
        {
            builder.OpenElement(159, "tr");
            builder.OpenElement(160, "td");
            builder.AddAttribute(161, "class", "bev-mono");
            builder.AddContent(162, item.Key);
            builder.CloseElement();
            builder.OpenElement(163, "td");
            builder.AddAttribute(164, "class", "bev-mono");
            builder.AddContent(165, item.Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
