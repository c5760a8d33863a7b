/*
 * Renders a component panel: a filterable, collapsible tree of tracked components with an
 * inspector for the selected one beside it. Parameter sets and every query, hidden-toggle or
 * collapse change call Rebuild. Rebuild refreshes the component registry, builds the tree and
 * flattens it depth-first into _visible through Walk. BuildRenderTree then draws the toolbar, a
 * virtualized list over _visible and the inspector. Keyboard navigation indexes into the same
 * _visible list, so it moves only across rows that are currently shown.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace Bit.BevTools;

public class BevToolsComponentsPanel : BevToolsTab
{
    /// <summary>
    /// Read again on every access, so the toolbar and Rebuild see the value just stored by OnQuery.
    /// </summary>
    private string Query => Ui.GetQuery("components");

    /// <summary>
    /// Flattened rows in preorder, with each parent before its descendants. Rebuild replaces the
    /// whole list and never edits it in place. It is both the Virtualize item source and the index
    /// space for arrow-key navigation.
    /// </summary>
    private List<Row> _visible = [];
    /// <summary>
    /// Counts every node Walk visits, including rows the filter later prunes. Nodes under a
    /// collapsed node are not counted while the filter is empty, because Walk does not descend into
    /// them.
    /// </summary>
    private int _liveCount;
    /// <summary>
    /// Set only when OnKeyDown handled a navigation key; it gates the highlight call at the end of
    /// that method.
    /// </summary>
    private bool _preventDefault;

    protected override void OnParametersSet()
    {
        // Rebuilding here keeps the tree current whenever the parent re-renders this panel.
        Rebuild();
    }

    private void Rebuild()
    {
        // The registry is refreshed before BuildTree so the tree reflects current records.
        Session.Components.Refresh(render: false);
        var roots = Session.Components.BuildTree(Ui.ShowHiddenComponents);
        var filter = BevToolsQueryFilter.Parse(Query);
        var rows = new List<Row>();
        // Reset before walking, since Walk only increments it.
        _liveCount = 0;
        foreach (var root in roots)
            Walk(root, rows, filter, false);
        _visible = rows;
    }

    /// <summary>
    /// Returns whether the node's row was kept. A row is added before its children are walked and
    /// removed afterwards if nothing in its subtree qualified. With filter "Grid", a root App that
    /// does not match stays because its child Grid matches. Grid's whole walked subtree is kept
    /// through forceShow, and a sibling Footer with no matching descendant is dropped.
    /// </summary>
    private bool Walk(BevToolsComponentTreeNode node, List<Row> rows,
                      BevToolsQueryFilter filter, bool forceShow)
    {
        _liveCount++;
        var matches = filter.MatchesText(node.Record.DisplayName, node.Record.TypeName);
        // Collapse is ignored while the filter has text, so matches inside collapsed subtrees are
        // still found and shown.
        var collapsed = Ui.CollapsedTreeNodes.Contains(node.Record.InstanceId) && !filter.HasText;
        // RemoveAt(insertAt) is valid because a child that returns false has already removed its
        // own row and all rows beneath it. When no child is shown, this node's row is therefore
        // the last in the list.
        var insertAt = rows.Count;
        rows.Add(new Row(node));
        var childShown = false;
        if (!collapsed)
            foreach (var child in node.Children)
                childShown |= Walk(child, rows, filter, forceShow || matches);
        // With no filter text this never removes, so every walked node is kept.
        if (!matches && !childShown && !forceShow && filter.HasText)
        {
            rows.RemoveAt(insertAt);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs on every input event through the binder, so the tree refilters per keystroke.
    /// </summary>
    private void OnQuery(string value)
    {
        Ui.SetQuery("components", value);
        Rebuild();
    }

    /// <summary>
    /// Order matters: "InteractiveWebAssembly" must become "WASM" before "Interactive" is stripped,
    /// or it would read "WebAssembly". For example, "InteractiveServer" becomes "Server", and
    /// "InteractiveAuto, no prerendering" becomes "Auto · no prerender".
    /// </summary>
    private static string ShortRenderMode(string mode) =>
        mode.Replace("InteractiveWebAssembly", "WASM")
            .Replace("Interactive", "")
            .Replace(", no prerendering", " · no prerender");

    private void ToggleHidden(ChangeEventArgs e)
    {
        // Only a boxed true checks the box; null or any other value counts as unchecked.
        Ui.ShowHiddenComponents = e.Value is true;
        Rebuild();
    }

    private void ToggleCollapse(long id)
    {
        // Toggles membership: an id that was present is removed, which expands the node, and an
        // absent id is added, which collapses it.
        if (!Ui.CollapsedTreeNodes.Remove(id))
            Ui.CollapsedTreeNodes.Add(id);
        Rebuild();
    }

    private void Select(long id)
    {
        Host.InspectComponent(id);
        Ui.Touch();
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Reset on every key so that only the navigation keys handled below highlight the selection.
        // Their browser default, such as scrolling, is held back by bit-bevtools.js as the key is
        // pressed; a flag rendered here would only apply to the next key.
        _preventDefault = false;
        // With no rows, no key is handled and _preventDefault stays false.
        if (_visible.Count == 0) return;
        // current is -1 when the selection is not among the shown rows, for example when nothing
        // is selected, it is filtered out or it sits under a collapsed node. ArrowDown then gives
        // Min(count-1, 0) = 0 and ArrowUp gives Max(0, -2) = 0, so both pick the first row.
        // ArrowLeft and ArrowRight do nothing in that case.
        var current = _visible.FindIndex(r => r.Node.Record.InstanceId == Ui.SelectedComponentId);
        switch (e.Key)
        {
            case "ArrowDown":
            {
                // On the last row this selects the same row again instead of running past the end.
                Select(_visible[Math.Min(_visible.Count - 1, current + 1)].Node.Record.InstanceId);
                _preventDefault = true;
                break;
            }
            case "ArrowUp":
            {
                Select(_visible[Math.Max(0, current - 1)].Node.Record.InstanceId);
                _preventDefault = true;
                break;
            }
            case "ArrowLeft" when current >= 0:
            {
                // An expanded node with children collapses on the first press; the next press
                // moves the selection to the parent.
                var node = _visible[current].Node;
                if (node.Children.Count > 0 && !Ui.CollapsedTreeNodes.Contains(node.Record.InstanceId))
                    ToggleCollapse(node.Record.InstanceId);
                else if (node.Record.Parent is not null)
                    Select(node.Record.Parent.InstanceId);
                _preventDefault = true;
                break;
            }
            case "ArrowRight" when current >= 0:
            {
                var node = _visible[current].Node;
                // A collapsed node expands first, and a further press moves to its first child. On
                // a leaf nothing changes, but the key still counts as handled.
                if (node.Children.Count > 0 && Ui.CollapsedTreeNodes.Contains(node.Record.InstanceId))
                    ToggleCollapse(node.Record.InstanceId);
                else if (node.Children.Count > 0)
                    Select(node.Children[0].Record.InstanceId);
                _preventDefault = true;
                break;
            }
            case "Home":
            {
                Select(_visible[0].Node.Record.InstanceId);
                _preventDefault = true;
                break;
            }
            case "End":
            {
                Select(_visible[^1].Node.Record.InstanceId);
                _preventDefault = true;
                break;
            }
        }

        // The highlight is fired and not awaited, and only for handled navigation keys with a
        // selection.
        if (_preventDefault && Ui.SelectedComponentId is { } selected)
            _ = Host.HighlightAsync(selected, false);
    }

    /// <summary>
    /// Sequence numbers are fixed constants, and each helper uses its own range (10–39, 40–53,
    /// 60–106, 110–114). This lets the diff match frames across renders even when branches such as
    /// the empty message switch on and off.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-split");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-left");
        BuildToolbar(builder);
        builder.AddMarkupContent(4, " ");
        BuildTree(builder);
        builder.CloseElement();

        builder.AddMarkupContent(5, " ");
        BuildInspector(builder);

        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "bev-toolbar");

        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "text");
        builder.AddAttribute(14, "placeholder", "Filter components (name)…");
        builder.AddAttribute(15, "aria-label", "Filter components");
        // Value, the oninput binder and SetUpdatesAttributeName together form a two-way binding
        // that updates on each keystroke, and the renderer keeps the element's value in step with
        // Query.
        builder.AddAttribute(16, "value", BindConverter.FormatValue(Query));
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder<string>(this, OnQuery, Query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(18, " ");

        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "title", "Show framework/library components that are hidden by default");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "type", "checkbox");
        builder.AddAttribute(23, "checked", Ui.ShowHiddenComponents);
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleHidden));
        builder.CloseElement();
        builder.AddContent(25, " internals");
        builder.CloseElement();

        builder.AddMarkupContent(26, " ");

        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "title", "Outline components in the page as they render: blue once, green 2–3, amber 4–9, red 10 or more times since the previous outline");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "checkbox");
        builder.AddAttribute(31, "checked", Ui.FlashRenders);
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Host.ToggleFlashRenders));
        builder.CloseElement();
        builder.AddContent(33, " flash renders");
        builder.CloseElement();

        builder.AddMarkupContent(34, " ");

        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "bev-muted bev-nowrap");
        // Shows rows shown against nodes walked, for example "12 / 40" when a filter hides 28.
        builder.AddContent(37, _visible.Count);
        builder.AddContent(38, " / ");
        builder.AddContent(39, _liveCount);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "bev-scroll bev-tree");
        builder.AddAttribute(42, "style", "overflow:auto");
        builder.AddAttribute(43, "tabindex", "0");
        builder.AddAttribute(44, "role", "tree");
        builder.AddAttribute(45, "aria-label", "Component tree");
        builder.AddAttribute(46, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

        // This message is shown whenever _visible is empty.
        if (_visible.Count == 0)
        {
            builder.AddMarkupContent(48, "<div class=\"bev-empty\">No components tracked yet. Components are registered as they are created; interact with the page.</div>");
        }
        else
        {
            // Virtualize renders only the rows in view, plus 20 extra on each side. It estimates
            // 22 px per row to size the scroll area.
            builder.OpenComponent<Virtualize<Row>>(49);
            builder.AddComponentParameter(50, nameof(Virtualize<Row>.Items), _visible);
            builder.AddComponentParameter(51, nameof(Virtualize<Row>.ItemSize), 22f);
            builder.AddComponentParameter(52, nameof(Virtualize<Row>.OverscanCount), 20);
            builder.AddComponentParameter(53, nameof(Virtualize<Row>.ChildContent),
                (RenderFragment<Row>)(row => rowBuilder => BuildRow(rowBuilder, row)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildRow(RenderTreeBuilder builder, Row row)
    {
        var record = row.Node.Record;
        // A row flashes if its component rendered less than 800 ms before this row renders, for
        // example 300 ms earlier. The class stays until the row renders again.
        var flashing = record.LastRenderAt is { } lastRender &&
                       (DateTimeOffset.UtcNow - lastRender).TotalMilliseconds < 800d;
        var selected = Ui.SelectedComponentId == record.InstanceId;
        var hasChildren = row.Node.Children.Count > 0;
        var collapsed = hasChildren && Ui.CollapsedTreeNodes.Contains(record.InstanceId);

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "bev-tree-row " + (selected ? "bev-selected" : "") + " " +
                                          (flashing ? "bev-flash" : "") + " " +
                                          (record.IsHidden ? "bev-hidden-comp" : ""));
        builder.AddAttribute(62, "role", "treeitem");
        // aria-level is 1-based, so a root at Depth 0 is level 1.
        builder.AddAttribute(63, "aria-level", row.Node.Depth + 1);
        builder.AddAttribute(64, "aria-selected", selected ? "true" : "false");
        // Leaves get null, which leaves aria-expanded off the element.
        builder.AddAttribute(65, "aria-expanded", hasChildren ? (collapsed ? "false" : "true") : null);
        // A row at Depth 2 gets padding-left:calc(2 * var(--bev-indent) + 4px).
        builder.AddAttribute(66, "style", "padding-left:calc(" + row.Node.Depth + " * var(--bev-indent) + 4px)");
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(record.InstanceId)));
        builder.AddAttribute(68, "data-bev-id", record.InstanceId);
        builder.AddAttribute(69, "title", record.TypeName);

        if (hasChildren)
        {
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "bev-caret");
            builder.AddAttribute(72, "role", "presentation");
            // Stopping propagation lets a caret click toggle collapse without also selecting the
            // row through its own onclick.
            builder.AddEventStopPropagationAttribute(73, "onclick", true);
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCollapse(record.InstanceId)));
            builder.AddContent(75, collapsed ? "▸" : "▾");
            builder.CloseElement();
        }
        else
        {
            // An empty caret keeps leaf names aligned with their siblings that have carets.
            builder.AddMarkupContent(76, "<span class=\"bev-caret\"></span>");
        }

        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "bev-name");
        builder.AddContent(79, record.DisplayName);
        builder.CloseElement();

        if (record.RenderModeName is { } renderMode)
        {
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "bev-chip bev-info");
            builder.AddAttribute(82, "title", renderMode + ": @rendermode starts an interactive subtree here");
            builder.AddMarkupContent(83, "⚡ ");
            builder.AddContent(84, ShortRenderMode(renderMode));
            builder.CloseElement();
        }

        // Hidden components get no chip even when they are not instrumented.
        if (!record.IsInstrumented && !record.IsHidden)
        {
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "bev-chip");
            builder.AddAttribute(87, "title", record.InstrumentationNote);
            builder.AddContent(88, "not measured");
            builder.CloseElement();
        }

        builder.OpenElement(89, "span");
        builder.AddAttribute(90, "class", "bev-meta");

        if (record.ErrorCount > 0)
        {
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "bev-err");
            builder.AddContent(93, record.ErrorCount);
            builder.AddMarkupContent(94, " ✕ ");
            builder.CloseElement();
        }

        // The subtree total appears only on a collapsed node whose subtree rendered more than the
        // node itself. For example, own 3 and subtree 10 shows "⊕ 10 × · " followed by the subtree
        // time.
        if (collapsed && row.Node.SubtreeRenders > record.RenderCount)
        {
            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "bev-subtree");
            builder.AddAttribute(97, "title", "renders in the collapsed subtree · time");
            builder.AddMarkupContent(98, "⊕ ");
            builder.AddContent(99, row.Node.SubtreeRenders);
            builder.AddMarkupContent(100, " × · ");
            builder.AddContent(101, BevToolsFmt.Ms(row.Node.SubtreeRenderMs));
            builder.CloseElement();
        }

        // Components that never rendered show no count or duration.
        if (record.RenderCount > 0)
        {
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "title", "renders · last render duration");
            builder.AddContent(104, record.RenderCount);
            builder.AddMarkupContent(105, " × · ");
            builder.AddContent(106, BevToolsFmt.Ms(record.LastRenderMs));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildInspector(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "bev-right");

        // An id that no longer resolves in the registry falls back to the empty-state text.
        if (Ui.SelectedComponentId is { } id && Session.Components.Get(id) is { } selectedRecord)
        {
            builder.OpenComponent<BevToolsComponentInspector>(112);
            builder.AddComponentParameter(113, "Record", selectedRecord);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(114, "<div class=\"bev-empty\">Select a component to inspect parameters, cascading values, state, services, rendering and events. Arrow keys navigate the tree.</div>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a tree node as the item type for Virtualize.
    /// </summary>
    private sealed record Row(BevToolsComponentTreeNode Node);
}
