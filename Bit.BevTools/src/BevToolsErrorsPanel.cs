/*
 * Shows the session's recorded errors on the left, either one row per error or one row per group
 * summary, and the selected error's details on the right. The rows are filtered by the "errors"
 * query and sorted by the column chosen in the shared Errors view state. OnParametersSet is the
 * one place that derives _rows, _groups, _selected, _preceding and _before from the store
 * snapshots and from Ui. Each handler first changes Ui or View and then calls OnParametersSet
 * directly, so the next render reads fresh lists. The render tree reads only those fields plus Ui
 * and View, so state that changes without a recompute would show stale rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace Bit.BevTools;

/// <summary>
/// Errors tab: recorded errors, one by one or grouped by problem, every column sortable
/// ( <see cref="BevToolsErrorsView"/>), selectable rows linking to the component and the UI event
/// that preceded them.
/// </summary>
public class BevToolsErrorsPanel : BevToolsTab
{
    /// <summary>
    /// The errors currently passing the query (and the opened group, if any), in the selected order.
    /// </summary>
    List<BevToolsErrorRecord> _rows = new();

    /// <summary>
    /// The group summaries in the selected order, or empty while groups are off. Computed in
    /// <see cref="OnParametersSet"/>.
    /// </summary>
    List<BevToolsErrorGroupSummary> _groups = new();

    /// <summary>
    /// Up to ten timeline events recorded before the selected error, in reverse timeline order.
    /// </summary>
    List<BevToolsEvent> _before = new();

    /// <summary>The selected error, resolved once per <see cref="OnParametersSet"/>.</summary>
    BevToolsErrorRecord _selected;

    /// <summary>The event it says preceded it, when still in the retained timeline.</summary>
    BevToolsEvent _preceding;

    /// <summary>
    /// Read from Ui under the "errors" key on each access, so the filter box and the filtering
    /// below use the same stored string.
    /// </summary>
    string Query => Ui.GetQuery("errors");

    /// <summary>
    /// Holds the mode, the opened group and both sort states; OnParametersSet reads them on each
    /// recompute, so changing them here changes what the next recompute yields.
    /// </summary>
    BevToolsErrorsView View => Ui.Errors;

    /// <summary>
    /// Rebuilds every derived field from one error snapshot and one timeline snapshot. The order
    /// matters: the group check runs before filtering, because a group dropped there must not scope
    /// the rows. It runs on the framework's parameter pass and is also called explicitly by every
    /// handler below.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Parsed again on each recompute. Free text is matched by MatchesText against the message,
        // exception type, component name and source, while the "source:" token is read separately
        // just below.
        var filter = BevToolsQueryFilter.Parse(Query);

        // Null when the query has no source token, and then sources are not restricted. A value
        // matches by case-insensitive prefix, so "js" keeps both "javascript" and "js-interop"
        // errors, and "http" keeps only "http".
        var source = filter.Token("source");

        // This one snapshot feeds both the vanished-group check and the filter, so they agree with
        // each other even if new errors are recorded during the recompute.
        var rows = Session.Errors.Snapshot();

        // A group that lost its last error ( the ring rolled over, Clear) takes its title with it:
        // the heading would outlive the rows.
        if (View.Group is { } groupKey && !rows.Any(e => e.Group == groupKey))
        {
            // Clearing both together keeps GroupTitle set only while Group is, as every method
            // here does. Otherwise the group chip in the toolbar would render with a title but no
            // group behind it.
            View.Group = null;
            View.GroupTitle = null;
        }

        // Deferred query: nothing is filtered on this line. Summarize and the ordering of scoped
        // each enumerate it afresh, and each pass runs over the same rows snapshot, so the group
        // counts and the error list come from identical matches.
        var matching = rows.Where(e => filter.MatchesText(e.Message, e.ExceptionType, e.ComponentName, e.Source)
            && (source is null || e.Source.StartsWith(source, StringComparison.OrdinalIgnoreCase)));

        // Group mode also computes the error list below, because the toolbar shows the error count
        // in both modes.
        if (View.ByGroup)
        {
            // One pass over the rows builds every summary; ordering then sorts the (few) summaries.
            var ascending = View.Groups.Ascending;

            // Built from the filtered matches rather than from all rows, so each summary's
            // occurrences, messages and components reflect the current query.
            var summaries = BevToolsErrorGroups.Summarize(matching);

            // Any key without its own arm, "occurrences" among them, sorts by occurrence count.
            // For example, with descending order, groups with 40, 3 and 12 occurrences list as 40,
            // 12, 3.
            var ordered = View.Groups.Key switch
            {
                "source" => Ordered(summaries, g => g.Source, ascending),
                "error" => Ordered(summaries, g => g.MessageTemplate, ascending),
                "messages" => Ordered(summaries, g => g.DistinctMessages, ascending),
                "first" => Ordered(summaries, g => g.FirstAt, ascending),
                "last" => Ordered(summaries, g => g.LastSeen, ascending),
                _ => Ordered(summaries, g => g.Occurrences, ascending),
            };

            // Materialized once, so the render can read Count and loop over the groups without
            // re-running the sort.
            _groups = ordered.ToList();
        }
        else
        {
            // Reset to empty rather than left with stale summaries, even though the render reads
            // _groups only in group mode.
            _groups = [];
        }

        // A group's errors: the same query, only their group.
        var scoped = View.Group is { } only ? matching.Where(e => e.Group == only) : matching;

        // The error table has its own sort state, separate from View.Groups, so switching modes
        // keeps each table's chosen column and direction.
        var errorsAscending = View.Errors.Ascending;

        // "last" and any unknown key sort by LastSeen. A null ComponentName is sorted as empty
        // text, so errors without a component sort next to each other at one end of the list.
        var rankedErrors = View.Errors.Key switch
        {
            "source" => Ordered(scoped, e => e.Source, errorsAscending),
            "error" => Ordered(scoped, e => e.Message, errorsAscending),
            "component" => Ordered(scoped, e => e.ComponentName ?? "", errorsAscending),
            "count" => Ordered(scoped, e => e.Count, errorsAscending),
            _ => Ordered(scoped, e => e.LastSeen, errorsAscending),
        };

        // Materialized because Virtualize receives it as Items and the toolbar reads its Count.
        _rows = rankedErrors.ToList();

        // Looked up in Session.Errors, not in _rows, so the detail pane does not depend on whether
        // the current filter still shows the selected row.
        _selected = Ui.SelectedErrorId is { } id ? Session.Errors.Find(id) : null;

        if (_selected is not null)
        {
            // A null PrecedingEventId skips the lookup and leaves null, which the pane renders as
            // the "no UI event recorded" note.
            _preceding = _selected.PrecedingEventId is { } pid ? Session.Timeline.Find(pid) : null;

            // The preceding ten: events BEFORE the error. Index lookup over the ordered snapshot.
            var events = Session.Timeline.Snapshot();

            // This gives -1 when the error's own timeline event is not in the snapshot, for
            // example when its TimelineEventId is 0 because capture was paused.
            var index = Array.FindIndex(events, e => e.Id == _selected.TimelineEventId);

            // Takes up to ten events just before the error's event, nearest first. With index 3 it
            // skips 0 and takes 3, giving events 2, 1, 0. With index 25 it skips 15 and takes 10,
            // giving events 24 down to 15. An index of -1 or 0 yields an empty list.
            _before = index <= 0 ? [] : events.Skip(Math.Max(0, index - 10)).Take(Math.Min(10, index)).Reverse().ToList();
        }
    }

    /// <summary>
    /// Called by the input's oninput binder on each keystroke. Blazor re-renders after an event
    /// handler but does not run OnParametersSet for it, so the explicit call is what refilters
    /// _rows and _groups.
    /// </summary>
    void OnQuery(string value)
    {
        Ui.SetQuery("errors", value);
        OnParametersSet();
    }

    /// <summary>
    /// Enumerable.OrderBy and OrderByDescending are stable, so rows with equal keys keep their
    /// snapshot order. The result stays deferred until the caller's ToList.
    /// </summary>
    static IEnumerable<T> Ordered<T, TKey>(IEnumerable<T> rows, Func<T, TKey> key, bool ascending)
        => ascending ? rows.OrderBy(key) : rows.OrderByDescending(key);

    void ShowGroups(bool byGroup)
    {
        // Changing the mode only picks which table renders; the recompute at the end rebuilds
        // _groups, which is filled only while ByGroup is true.
        View.ByGroup = byGroup;

        // Each mode has one meaning, and it is whole: Groups lists every group, Errors lists every
        // error. A group left focused would leak in under the wrong heading.
        if (byGroup)
        {
            View.Group = null;
            View.GroupTitle = null;
        }

        OnParametersSet();
    }

    /// <summary>A group's heading: drill into its errors, every query restriction kept.</summary>
    void OpenGroup(BevToolsErrorGroupSummary group, string title)
    {
        // Group holds the key that OnParametersSet compares against each error's Group to scope
        // the list, and GroupTitle is only the chip's text.
        View.Group = group.Group;

        View.GroupTitle = title;

        // Leaving group mode is what makes the left pane render the error table, now limited to
        // this group while the query still applies.
        View.ByGroup = false;

        // Open on its latest occurrence: selecting is what its component and preceded-by facts need.
        Ui.SelectedErrorId = group.LatestId;

        // Called after SelectedErrorId changes, as the row click handler also does.
        Ui.Touch();

        OnParametersSet();
    }

    /// <summary>
    /// Drops only the group scope, so the list widens back to every error matching the query; the
    /// mode and the selected error stay as they are.
    /// </summary>
    void ClearGroup()
    {
        View.Group = null;
        View.GroupTitle = null;

        OnParametersSet();
    }

    void Clear()
    {
        // Runs before ClearGroup, so ClearGroup's recompute takes a snapshot of the emptied store.
        Session.Errors.Clear();

        ClearGroup();
    }

    void SortErrors(string key)
    {
        // The second argument is true only for the text columns (source, error, component) and
        // false for "count" and "last". Select on the Errors sort state decides the key and
        // direction, which the recompute then applies.
        View.Errors.Select(key, key is "source" or "error" or "component");

        OnParametersSet();
    }

    void SortGroups(string key)
    {
        // As for errors: true for "source" and "error", false for "messages", "occurrences",
        // "first" and "last".
        View.Groups.Select(key, key is "source" or "error");

        OnParametersSet();
    }

    async Task Copy(BevToolsErrorRecord e)
    {
        // The copied text is "Type: message", a newline, then the stack trace. The only caller is
        // the Copy button, which renders only when StackTrace is non-null.
        var ok = await Host.CopyAsync(e.ExceptionType + ": " + e.Message + "\n" + e.StackTrace);

        // CopyAsync's bool picks the notification, so a failed copy shows a message instead of
        // throwing here.
        Host.Notify(ok ? "Copied" : "Clipboard unavailable");
    }

    /// <summary>
    /// Renders a split view: the left pane holds the toolbar, the optional group chip and one
    /// table, and the right pane shows the selected error. The integer first arguments are sequence
    /// numbers that Blazor's diff matches elements by. Each is a fixed constant per call site,
    /// including inside loops, and must stay unique in this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "bev-split");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "bev-left");
        // The list pane takes half the width, leaving the other half to the detail pane opened
        // below.
        __builder.AddAttribute(4, "style", "flex-basis:50%");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "bev-toolbar");
        __builder.OpenElement(7, "input");
        __builder.AddAttribute(8, "type", "text");
        __builder.AddAttribute(9, "aria-label", "Filter errors");
        __builder.AddAttribute(10, "placeholder", "Filter: text, source:render|blazor|error-boundary|http|javascript|resource|csp|circuit|signalr|js-interop|log");
        // The box shows the stored query, not a local copy, so after a recompute it renders
        // exactly what was saved.
        __builder.AddAttribute(11, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Query));
        // The binder converts the input's text and passes it to OnQuery on each input event, so
        // filtering happens as the user types, not on blur.
        __builder.AddAttribute(12, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(OnQuery, Query), Query));
        // Marks "value" as the attribute this binding updates, so the renderer treats the
        // browser's current value as already applied.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n            ");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "bev-segmented");
        __builder.AddAttribute(16, "role", "group");
        __builder.AddAttribute(17, "aria-label", "Show");
        __builder.OpenElement(18, "button");
        __builder.AddAttribute(19, "type", "button");
        // The two buttons' aria-pressed values are always opposite, so exactly one segment reads
        // as pressed.
        __builder.AddAttribute(20, "aria-pressed", View.ByGroup ? "false" : "true");
        __builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowGroups(false)));
        __builder.AddContent(22, "Errors");
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\r\n                ");
        __builder.OpenElement(24, "button");
        __builder.AddAttribute(25, "type", "button");
        __builder.AddAttribute(26, "aria-pressed", View.ByGroup ? "true" : "false");
        __builder.AddAttribute(27, "title", "Errors that are one problem although their messages differ in ids, numbers or quoted values, thrown from the same place");
        __builder.AddAttribute(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ShowGroups(true)));
        __builder.AddContent(29, "Groups");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\r\n            ");
        __builder.OpenElement(31, "button");
        __builder.AddAttribute(32, "type", "button");
        __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Clear));
        __builder.AddContent(34, "Clear");
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n            ");
        __builder.OpenElement(36, "span");
        __builder.AddAttribute(37, "class", "bev-muted bev-nowrap");
        // The group count appears only in group mode. The error count that follows is _rows.Count,
        // which group mode also fills because the group is cleared there.
        __builder.AddContent(38, View.ByGroup ? _groups.Count + " groups · " : "");
        __builder.AddContent(39, _rows.Count);
        __builder.AddMarkupContent(40, " errors · ");
        // Read from the store, not from the filtered rows, so this total does not change with the
        // query.
        __builder.AddContent(41, Session.Errors.TotalOccurrences);
        __builder.AddContent(42, " occurrences");
        __builder.CloseElement();
        __builder.CloseElement();
        // Shown only in error mode with a group open; the ✕ button calls ClearGroup to widen the
        // list again.
        if (!View.ByGroup && View.Group != null)
        {
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "bev-toolbar");
            __builder.AddMarkupContent(45, "<span class=\"bev-muted\">Group</span> ");
            __builder.OpenElement(46, "span");
            __builder.AddAttribute(47, "class", "bev-chip bev-on bev-mono bev-truncate");
            __builder.AddAttribute(48, "style", "max-width:420px");
            __builder.AddAttribute(49, "title", View.GroupTitle);
            __builder.AddContent(50, View.GroupTitle);
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\r\n                ");
            __builder.OpenElement(52, "button");
            __builder.AddAttribute(53, "type", "button");
            __builder.AddAttribute(54, "aria-label", "Show every error");
            __builder.AddAttribute(55, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearGroup));
            __builder.AddMarkupContent(56, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(57, "div");
        __builder.AddAttribute(58, "class", "bev-scroll");
        __builder.AddAttribute(59, "style", "overflow:auto");
        // The empty check follows the mode: group mode tests the summaries and error mode tests
        // the rows, so an empty table never renders without the note.
        if (View.ByGroup ? _groups.Count == 0 : _rows.Count == 0)
        {
            __builder.AddMarkupContent(60, "<div class=\"bev-empty\">No errors. Render exceptions, event handler exceptions, ErrorBoundary catches, JS errors, HTTP failures, JS interop failures and circuit errors all land here.</div>");
        }
        else if (View.ByGroup)
        {
            __builder.OpenElement(61, "table");
            __builder.OpenElement(62, "thead");
            __builder.OpenElement(63, "tr");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(64);
            __builder.AddComponentParameter(65, "Key", "last");
            __builder.AddComponentParameter(66, "Label", "Last");
            __builder.AddComponentParameter(67, "Numeric", false);
            __builder.AddComponentParameter(68, "Active", View.Groups.Key == "last");
            __builder.AddComponentParameter(69, "Ascending", View.Groups.Ascending);
            __builder.AddComponentParameter(70, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortGroups));
            __builder.CloseComponent();
            __builder.AddMarkupContent(71, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(72);
            __builder.AddComponentParameter(73, "Key", "source");
            __builder.AddComponentParameter(74, "Label", "Source");
            __builder.AddComponentParameter(75, "Numeric", false);
            __builder.AddComponentParameter(76, "Active", View.Groups.Key == "source");
            __builder.AddComponentParameter(77, "Ascending", View.Groups.Ascending);
            __builder.AddComponentParameter(78, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortGroups));
            __builder.CloseComponent();
            __builder.AddMarkupContent(79, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(80);
            __builder.AddComponentParameter(81, "Key", "error");
            __builder.AddComponentParameter(82, "Label", "Error");
            __builder.AddComponentParameter(83, "Numeric", false);
            __builder.AddComponentParameter(84, "Active", View.Groups.Key == "error");
            __builder.AddComponentParameter(85, "Ascending", View.Groups.Ascending);
            __builder.AddComponentParameter(86, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortGroups));
            __builder.CloseComponent();
            __builder.AddMarkupContent(87, "\r\n                            ");
            // The Components column gets a plain header because it holds a list, which has no sort
            // arm in OnParametersSet.
            __builder.AddMarkupContent(88, "<th>Components</th>\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(89);
            __builder.AddComponentParameter(90, "Key", "messages");
            __builder.AddComponentParameter(91, "Label", "Messages");
            __builder.AddComponentParameter(92, "Title", "Different messages in the group: the values that differ (ids, numbers, quoted text) are replaced in its title");
            __builder.AddComponentParameter(93, "Active", View.Groups.Key == "messages");
            __builder.AddComponentParameter(94, "Ascending", View.Groups.Ascending);
            __builder.AddComponentParameter(95, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortGroups));
            __builder.CloseComponent();
            __builder.AddMarkupContent(96, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(97);
            __builder.AddComponentParameter(98, "Key", "occurrences");
            __builder.AddComponentParameter(99, "Label", "×");
            __builder.AddComponentParameter(100, "Title", "Occurrences");
            __builder.AddComponentParameter(101, "Active", View.Groups.Key == "occurrences");
            __builder.AddComponentParameter(102, "Ascending", View.Groups.Ascending);
            __builder.AddComponentParameter(103, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortGroups));
            __builder.CloseComponent();
            __builder.AddMarkupContent(104, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(105);
            __builder.AddComponentParameter(106, "Key", "first");
            __builder.AddComponentParameter(107, "Label", "First");
            __builder.AddComponentParameter(108, "Numeric", false);
            __builder.AddComponentParameter(109, "Active", View.Groups.Key == "first");
            __builder.AddComponentParameter(110, "Ascending", View.Groups.Ascending);
            __builder.AddComponentParameter(111, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortGroups));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\r\n                    ");
            __builder.OpenElement(113, "tbody");
            // C# foreach gives each iteration a fresh variable, so each row's lambdas capture
            // their own group and title.
            foreach (var group in _groups)
            {
                // Naming the problem is useless when every occurrence names a DIFFERENT one
                // (HTTP 500s under load): show its shape instead.
                var title = BevToolsErrorCenter.ShortTypeName(group.ExceptionType) + ": " + group.MessageTemplate;

                __builder.OpenElement(114, "tr");
                __builder.AddAttribute(115, "class", "bev-row bev-sev-error");
                // Clicking anywhere on the row opens the group in the same way as the link button
                // in the Error cell.
                __builder.AddAttribute(116, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenGroup(group, title)));
                __builder.OpenElement(117, "td");
                __builder.AddAttribute(118, "class", "bev-mono");
                __builder.AddContent(119, BevToolsFmt.Time(group.LastSeen));
                __builder.CloseElement();
                __builder.AddMarkupContent(120, "\r\n                                ");
                __builder.OpenElement(121, "td");
                __builder.OpenElement(122, "span");
                __builder.AddAttribute(123, "class", "bev-chip");
                __builder.AddContent(124, group.Source);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(125, "\r\n                                ");
                __builder.OpenElement(126, "td");
                __builder.AddAttribute(127, "class", "bev-truncate");
                __builder.AddAttribute(128, "style", "max-width:320px");
                __builder.OpenElement(129, "button");
                __builder.AddAttribute(130, "type", "button");
                __builder.AddAttribute(131, "class", "bev-link");
                // The tooltip appends " at " and the location when the group has one, then ": show
                // its errors".
                __builder.AddAttribute(132, "title", title + (group.SourceLocation is null ? "" : " at " + group.SourceLocation) + ": show its errors");
                // Stops the click from reaching the row, whose handler would otherwise call
                // OpenGroup a second time.
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 133, "onclick", true);
                __builder.AddAttribute(134, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenGroup(group, title)));
                __builder.OpenElement(135, "span");
                __builder.AddAttribute(136, "class", "bev-mono");
                __builder.AddContent(137, BevToolsErrorCenter.ShortTypeName(group.ExceptionType));
                __builder.CloseElement();
                __builder.AddContent(138, ": ");
                __builder.AddContent(139, group.MessageTemplate);
                __builder.CloseElement();
                if (group.SourceLocation is not null)
                {
                    __builder.OpenElement(140, "span");
                    __builder.AddAttribute(141, "class", "bev-muted bev-mono");
                    __builder.AddAttribute(142, "style", "margin-left:4px");
                    __builder.AddContent(143, "@ " + group.SourceLocation);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(144, "\r\n                                ");
                __builder.OpenElement(145, "td");
                __builder.AddAttribute(146, "class", "bev-truncate");
                __builder.AddAttribute(147, "style", "max-width:180px");
                __builder.AddAttribute(148, "title", string.Join(", ", group.Components));
                // Lists at most three names and counts the rest. Five components A to E show "A,
                // B, C +2", and an empty list shows a dash. The full list is kept in the title
                // attribute.
                __builder.AddContent(149, group.Components.Count == 0
                    ? "–"
                    : string.Join(", ", group.Components.Take(3)) + (group.Components.Count > 3 ? " +" + (group.Components.Count - 3) : ""));
                __builder.CloseElement();
                __builder.AddMarkupContent(150, "\r\n                                ");
                __builder.OpenElement(151, "td");
                __builder.AddAttribute(152, "class", "bev-num");
                __builder.AddContent(153, group.DistinctMessages);
                __builder.CloseElement();
                __builder.AddMarkupContent(154, "\r\n                                ");
                __builder.OpenElement(155, "td");
                __builder.AddAttribute(156, "class", "bev-num");
                __builder.AddContent(157, group.Occurrences);
                __builder.CloseElement();
                __builder.AddMarkupContent(158, "\r\n                                ");
                __builder.OpenElement(159, "td");
                __builder.AddAttribute(160, "class", "bev-mono");
                __builder.AddContent(161, BevToolsFmt.Time(group.FirstAt));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(162, "table");
            __builder.OpenElement(163, "thead");
            __builder.OpenElement(164, "tr");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(165);
            __builder.AddComponentParameter(166, "Key", "last");
            __builder.AddComponentParameter(167, "Label", "Time");
            __builder.AddComponentParameter(168, "Numeric", false);
            __builder.AddComponentParameter(169, "Active", View.Errors.Key == "last");
            __builder.AddComponentParameter(170, "Ascending", View.Errors.Ascending);
            __builder.AddComponentParameter(171, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortErrors));
            __builder.CloseComponent();
            __builder.AddMarkupContent(172, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(173);
            __builder.AddComponentParameter(174, "Key", "source");
            __builder.AddComponentParameter(175, "Label", "Source");
            __builder.AddComponentParameter(176, "Numeric", false);
            __builder.AddComponentParameter(177, "Active", View.Errors.Key == "source");
            __builder.AddComponentParameter(178, "Ascending", View.Errors.Ascending);
            __builder.AddComponentParameter(179, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortErrors));
            __builder.CloseComponent();
            __builder.AddMarkupContent(180, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(181);
            __builder.AddComponentParameter(182, "Key", "error");
            __builder.AddComponentParameter(183, "Label", "Error");
            __builder.AddComponentParameter(184, "Numeric", false);
            __builder.AddComponentParameter(185, "Active", View.Errors.Key == "error");
            __builder.AddComponentParameter(186, "Ascending", View.Errors.Ascending);
            __builder.AddComponentParameter(187, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortErrors));
            __builder.CloseComponent();
            __builder.AddMarkupContent(188, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(189);
            __builder.AddComponentParameter(190, "Key", "component");
            __builder.AddComponentParameter(191, "Label", "Component");
            __builder.AddComponentParameter(192, "Numeric", false);
            __builder.AddComponentParameter(193, "Active", View.Errors.Key == "component");
            __builder.AddComponentParameter(194, "Ascending", View.Errors.Ascending);
            __builder.AddComponentParameter(195, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortErrors));
            __builder.CloseComponent();
            __builder.AddMarkupContent(196, "\r\n                            ");
            __builder.OpenComponent<global::Bit.BevTools.BevToolsSortHeader>(197);
            __builder.AddComponentParameter(198, "Key", "count");
            __builder.AddComponentParameter(199, "Label", "×");
            __builder.AddComponentParameter(200, "Title", "Occurrences");
            __builder.AddComponentParameter(201, "Active", View.Errors.Key == "count");
            __builder.AddComponentParameter(202, "Ascending", View.Errors.Ascending);
            __builder.AddComponentParameter(203, "OnSort", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, SortErrors));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(204, "\r\n                    ");
            __builder.OpenElement(205, "tbody");
            // Virtualize renders only the rows in view. It assumes each row is 23 pixels tall, and
            // it uses "tr" spacers so the placeholder rows stay valid inside tbody.
            __builder.OpenComponent<Virtualize<BevToolsErrorRecord>>(206);
            __builder.AddComponentParameter(207, "Items", _rows);
            __builder.AddComponentParameter(208, "ItemSize", 23f);
            __builder.AddComponentParameter(209, "SpacerElement", "tr");
            __builder.AddComponentParameter(210, "ChildContent", (RenderFragment<BevToolsErrorRecord>)(e => __builder2 =>
            {
                __builder2.OpenElement(211, "tr");
                // The row is highlighted by comparing its Id with Ui.SelectedErrorId, not with
                // _selected, so the highlight follows the stored id.
                __builder2.AddAttribute(212, "class", "bev-row bev-sev-error " + (Ui.SelectedErrorId == e.Id ? "bev-selected" : ""));
                __builder2.AddAttribute(213, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () =>
                {
                    // Selecting stores the id on Ui; the recompute then fills the detail fields
                    // through Session.Errors.Find.
                    Ui.SelectedErrorId = e.Id;
                    Ui.Touch();
                    OnParametersSet();
                }));
                __builder2.OpenElement(214, "td");
                __builder2.AddAttribute(215, "class", "bev-mono");
                __builder2.AddContent(216, BevToolsFmt.Time(e.LastSeen));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(217, "\r\n                                ");
                __builder2.OpenElement(218, "td");
                __builder2.OpenElement(219, "span");
                __builder2.AddAttribute(220, "class", "bev-chip");
                __builder2.AddContent(221, e.Source);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(222, "\r\n                                ");
                __builder2.OpenElement(223, "td");
                __builder2.AddAttribute(224, "class", "bev-truncate");
                __builder2.AddAttribute(225, "style", "max-width:360px");
                __builder2.AddAttribute(226, "title", e.Message);
                __builder2.OpenElement(227, "span");
                __builder2.AddAttribute(228, "class", "bev-mono");
                __builder2.AddContent(229, BevToolsErrorCenter.ShortTypeName(e.ExceptionType));
                __builder2.CloseElement();
                __builder2.AddContent(230, ": ");
                __builder2.AddContent(231, e.Message);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(232, "\r\n                                ");
                __builder2.OpenElement(233, "td");
                // The cell stays empty for errors without a component instance, even when they
                // have a ComponentName.
                if (e.ComponentInstanceId is { } componentId)
                {
                    __builder2.OpenElement(234, "button");
                    __builder2.AddAttribute(235, "type", "button");
                    __builder2.AddAttribute(236, "class", "bev-link");
                    // Stops propagation so opening the component does not also select the error
                    // row underneath.
                    Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 237, "onclick", true);
                    __builder2.AddAttribute(238, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.SelectComponent(componentId)));
                    __builder2.AddContent(239, e.ComponentName);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(240, "\r\n                                ");
                __builder2.OpenElement(241, "td");
                __builder2.AddAttribute(242, "class", "bev-num");
                // An error seen once leaves the cell blank; the cast to object lets the numeric
                // and empty-string branches share one expression.
                __builder2.AddContent(243, e.Count > 1 ? (object)e.Count : "");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(244, "\r\n    ");
        __builder.OpenElement(245, "div");
        __builder.AddAttribute(246, "class", "bev-right");
        // Everything in this pane comes from the fields set by the last recompute: _selected,
        // _preceding and _before.
        if (_selected is { } selected)
        {
            __builder.OpenElement(247, "div");
            __builder.AddAttribute(248, "class", "bev-section");
            __builder.OpenElement(249, "div");
            __builder.AddAttribute(250, "class", "bev-section-title");
            __builder.OpenElement(251, "span");
            __builder.AddAttribute(252, "class", "bev-chip bev-err");
            __builder.AddContent(253, selected.Source);
            __builder.CloseElement();
            __builder.AddContent(254, " ");
            __builder.OpenElement(255, "span");
            __builder.AddAttribute(256, "class", "bev-mono");
            __builder.AddContent(257, selected.ExceptionType);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(258, "\r\n                ");
            __builder.OpenElement(259, "div");
            __builder.AddAttribute(260, "class", "bev-section-body");
            __builder.OpenElement(261, "div");
            __builder.AddAttribute(262, "style", "margin-bottom:6px");
            __builder.AddContent(263, selected.Message);
            __builder.CloseElement();
            __builder.AddMarkupContent(264, "\r\n                    ");
            __builder.OpenElement(265, "dl");
            __builder.AddAttribute(266, "class", "bev-kv");
            __builder.AddMarkupContent(267, "<dt>First seen</dt>");
            __builder.OpenElement(268, "dd");
            // "First seen" shows At and "Last seen" shows LastSeen, which can differ when one
            // record counts repeated occurrences.
            __builder.AddContent(269, BevToolsFmt.Time(selected.At));
            __builder.CloseElement();
            __builder.AddMarkupContent(270, "\r\n                        ");
            __builder.AddMarkupContent(271, "<dt>Last seen</dt>");
            __builder.OpenElement(272, "dd");
            __builder.AddContent(273, BevToolsFmt.Time(selected.LastSeen));
            __builder.AddContent(274, " (");
            __builder.AddContent(275, selected.Count);
            __builder.AddContent(276, " occurrence");
            // Count 1 reads "(1 occurrence)", and count 3 reads "(3 occurrences)".
            __builder.AddContent(277, selected.Count == 1 ? "" : "s");
            __builder.AddContent(278, ")");
            __builder.CloseElement();
            if (selected.SourceLocation is { } location)
            {
                __builder.AddMarkupContent(279, "<dt>Location</dt>");
                __builder.OpenElement(280, "dd");
                __builder.AddAttribute(281, "class", "bev-mono");
                __builder.AddContent(282, location);
                __builder.CloseElement();
            }
            if (selected.ComponentInstanceId is { } cid)
            {
                __builder.AddMarkupContent(283, "<dt>Component</dt>");
                __builder.OpenElement(284, "dd");
                __builder.OpenElement(285, "button");
                __builder.AddAttribute(286, "type", "button");
                __builder.AddAttribute(287, "class", "bev-link");
                // Host.SelectComponent receives the instance id captured by the pattern, not the
                // name, so components with the same name are told apart.
                __builder.AddAttribute(288, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.SelectComponent(cid)));
                __builder.AddContent(289, selected.ComponentName);
                __builder.AddContent(290, " #");
                __builder.AddContent(291, cid);
                __builder.AddMarkupContent(292, " ↗");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(293, "<dt>Preceded by</dt>\r\n                        ");
            __builder.OpenElement(294, "dd");
            // _preceding is null both when no id was stored and when Find returned nothing for it,
            // and both cases show the same note.
            if (_preceding is { } p)
            {
                __builder.OpenElement(295, "button");
                __builder.AddAttribute(296, "type", "button");
                __builder.AddAttribute(297, "class", "bev-link");
                __builder.AddAttribute(298, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.SelectEvent(p.Id)));
                __builder.OpenElement(299, "span");
                __builder.AddAttribute(300, "class", BevToolsFmt.KindClass(p.Kind));
                __builder.AddContent(301, BevToolsFmt.KindLabel(p.Kind));
                __builder.CloseElement();
                __builder.AddContent(302, " ");
                __builder.AddContent(303, p.Title);
                __builder.AddMarkupContent(304, " ↗");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(305, "<span class=\"bev-muted\">no UI event recorded before this error</span>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(306, "\r\n                        ");
            __builder.AddMarkupContent(307, "<dt>Timeline</dt>");
            __builder.OpenElement(308, "dd");
            // A TimelineEventId of 0 or less is treated as never written to the timeline, matching
            // the paused-capture note.
            if (selected.TimelineEventId > 0)
            {
                __builder.OpenElement(309, "button");
                __builder.AddAttribute(310, "type", "button");
                __builder.AddAttribute(311, "class", "bev-link");
                __builder.AddAttribute(312, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.SelectEvent(selected.TimelineEventId)));
                __builder.AddMarkupContent(313, "open ↗");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(314, "<span class=\"bev-muted\">not in the timeline (capture was paused when it occurred)</span>");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            if (selected.InnerError is { } inner)
            {
                __builder.OpenElement(315, "div");
                __builder.AddAttribute(316, "style", "margin-top:6px");
                __builder.AddMarkupContent(317, "<strong>Inner:</strong> ");
                __builder.OpenElement(318, "span");
                __builder.AddAttribute(319, "class", "bev-mono");
                __builder.AddContent(320, inner);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (selected.StackTrace is not null)
            {
                __builder.OpenElement(321, "div");
                __builder.AddAttribute(322, "style", "margin-top:6px; display:flex; gap:6px; align-items:center");
                __builder.AddMarkupContent(323, "<strong>Stack trace</strong> ");
                __builder.OpenElement(324, "button");
                __builder.AddAttribute(325, "type", "button");
                // The lambda captures selected from this render, so Copy copies the error that was
                // on screen when the button was drawn.
                __builder.AddAttribute(326, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Copy(selected)));
                __builder.AddContent(327, "Copy");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(328, "\r\n                        ");
                __builder.OpenElement(329, "pre");
                __builder.AddAttribute(330, "class", "bev-pre");
                __builder.AddContent(331, selected.StackTrace);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(332, "\r\n            ");
            __builder.OpenElement(333, "div");
            __builder.AddAttribute(334, "class", "bev-section");
            __builder.AddMarkupContent(335, "<div class=\"bev-section-title\">Activity before the error</div>\r\n                ");
            __builder.OpenElement(336, "div");
            __builder.AddAttribute(337, "class", "bev-section-body");
            // The note and the loop below both run, and they never show together because the loop
            // has nothing to draw when the list is empty.
            if (_before.Count == 0)
            {
                __builder.AddMarkupContent(338, "<div class=\"bev-muted\">Nothing recorded before it.</div>");
            }
            // _before is already reversed, so the event just before the error comes first and each
            // link opens that event through Host.SelectEvent.
            foreach (var ev in _before)
            {
                __builder.OpenElement(339, "div");
                __builder.OpenElement(340, "button");
                __builder.AddAttribute(341, "type", "button");
                __builder.AddAttribute(342, "class", "bev-link");
                __builder.AddAttribute(343, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Host.SelectEvent(ev.Id)));
                __builder.OpenElement(344, "span");
                __builder.AddAttribute(345, "class", BevToolsFmt.KindClass(ev.Kind));
                __builder.AddContent(346, BevToolsFmt.KindLabel(ev.Kind));
                __builder.CloseElement();
                __builder.AddContent(347, " ");
                __builder.AddContent(348, ev.Title);
                __builder.CloseElement();
                __builder.AddContent(349, " ");
                __builder.OpenElement(350, "span");
                __builder.AddAttribute(351, "class", "bev-muted");
                __builder.AddContent(352, BevToolsFmt.Time(ev.Timestamp));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            // Shown when no id is selected or when the stored id resolves to no error.
            __builder.AddMarkupContent(353, "<div class=\"bev-empty\">Select an error to see its stack trace, the component involved and what happened right before it.</div>");
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
