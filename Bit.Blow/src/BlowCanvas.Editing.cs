using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// A flow diagram canvas. Renders a set of <see cref="BlowNode"/>s connected by
/// <see cref="BlowEdge"/>s.
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    private async Task CompleteKeyboardConnectionAsync(BlowNode node)
    {
        // Shift+Enter keeps opening the node menu.
        if (!await ShouldHandleKeyAsync())
        {
            return;
        }

        if (!_keyboardConnecting)
        {
            return;
        }

        // Finishes only on a handle of this node under the pointer while the
        // aim is valid; otherwise the keyboard line is retargeted.
        (string Node, string Handle, BlowHandleType Type)? hover =
            _connHover is { } current && current.Item1 == node.Id ? current : null;
        // The keyboard line is retargeted first. The connection completes only if the hover is
        // still the same afterwards and the aim is valid.
        TargetKeyboardConnection(node, hover is { } aim ? (aim.Handle, aim.Type) : default((string, BlowHandleType)?), true);
        if (hover is not { } target || _connHover != target || !_keyboardAimValid)
        {
            return;
        }

        CompleteConnection(target.Node, target.Handle, target.Type);
    }

    /// <summary>
    /// Enter/Space on a focused edge starts a keyboard reconnection while
    /// keyboard connections are on and edges are reconnectable.
    /// </summary>
    private bool KeyboardReconnections => KeyboardConnections && EdgesReconnectable;

    private string EdgeInstructionsText =>
        KeyboardReconnections
            ? AriaLabels.EdgeInstructions + " " + AriaLabels.KeyboardReconnectionInstructions(ConnectionKeyName)
            : AriaLabels.EdgeInstructions;

    // Announcement name: the label, else one built from the endpoint names.
    private string NameOf(BlowEdge edge) =>
        !string.IsNullOrWhiteSpace(edge.Label) ? edge.Label! : AriaLabels.EdgeLabel(NameOf(edge.Source), NameOf(edge.Target));

    private async Task OnEdgeConnectKey(BlowEdge edge)
    {
        // Shift+Enter keeps opening the edge menu.
        if (!KeyboardReconnections || !await ShouldHandleKeyAsync() ||
            (_connecting && !_keyboardConnecting))
        {
            return;
        }

        // Pressing the key again on the edge being reconnected keeps the dragged end; otherwise
        // the target end is the one that moves.
        var handle = _keyboardConnecting && ReferenceEquals(_reconnectEdge, edge)
            ? _connSource.Type
            : BlowHandleType.Target;
        if (!edge.Reconnectable || !Index.ContainsKey(edge.Source) || !Index.ContainsKey(edge.Target))
        {
            Announce(AriaLabels.KeyboardReconnectionUnavailable(NameOf(edge)));
            return;
        }

        // Any connection already in progress is ended and reported before the reconnection starts.
        if (_connecting)
        {
            RaiseConnectionEnd(TakeConnectionEnd());
        }

        var (edgeSource, edgeTarget) = GetEdgeEndpoints(edge);
        // The line's free end starts at the dragged end; BeginReconnect holds the other end fixed.
        var draggedPoint = handle == BlowHandleType.Target ? edgeTarget : edgeSource;
        // With no pointer, the dragged end's screen position stands in for the cursor's.
        var draggedScreen = FlowToScreenPosition(draggedPoint);
        if (!BeginReconnect(edge, handle, draggedPoint, draggedScreen.X, draggedScreen.Y))
        {
            return;
        }

        _keyboardConnecting = true;
        Announce(AriaLabels.KeyboardReconnectionStarted(
            NameOf(edge),
            NameOf(handle == BlowHandleType.Target ? edge.Target : edge.Source),
            ConnectionKeyName));
    }

    /// <summary>
    /// Brings a node into view, optionally selecting it, and focuses its
    /// element. Returns false when the node isn't shown.
    /// </summary>
    public async Task<bool> FocusNodeAsync(string nodeId, bool select = false, double? zoom = null, int durationMs = 0)
    {
        ArgumentNullException.ThrowIfNull(nodeId);

        ComputeLayout();
        if (!Index.TryGetValue(nodeId, out var node) || !IsShown(node))
        {
            return false;
        }

        if (select)
        {
            await SelectAsync([node]);
        }

        var rect = node.GetRect();
        // The view is centered on the middle of the node's rectangle.
        await SetCenterAsync(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2), zoom, durationMs);
        return await FocusElementAsync("node", nodeId);
    }

    /// <summary>
    /// Brings an edge into view, optionally selecting it, and focuses its
    /// element. Returns false when the edge isn't visible.
    /// </summary>
    public async Task<bool> FocusEdgeAsync(string edgeId, bool select = false, double? zoom = null, int durationMs = 0)
    {
        ArgumentNullException.ThrowIfNull(edgeId);

        ComputeLayout();
        if (!EdgeIndex.TryGetValue(edgeId, out var edge) || edge.Hidden || !IsEdgeVisible(edge))
        {
            return false;
        }

        if (select)
        {
            await SelectAsync(null, [edge]);
        }

        var (source, target) = GetEdgeEndpoints(edge);
        // The view is centered on the midpoint between the edge's two endpoints.
        await SetCenterAsync((source.X + target.X) / 2, (source.Y + target.Y) / 2, zoom, durationMs);
        return await FocusElementAsync("edge", edgeId);
    }

    private Task<bool> FocusElementAsync(string kind, string id) => FocusRegionAsync(kind, id);

    /// <summary>
    /// Selects the given nodes/edges. <paramref name="additive"/> keeps
    /// existing selection; otherwise everything else is deselected.
    /// </summary>
    public async Task SelectAsync(IEnumerable<BlowNode>? nodes = null, IEnumerable<BlowEdge>? edges = null, bool additive = false)
    {
        if (!ElementsSelectable)
        {
            return;
        }
        if (!additive)
        {
            // Clearing happens before the new items are validated, so a non-additive call with no
            // selectable items leaves nothing selected.
            ClearSelection();
        }

        ComputeLayout();
        foreach (var n in nodes ?? [])
        {
            if (n.Selectable && IsShown(n))
            {
                n.Selected = true;
            }
        }

        foreach (var e in edges ?? [])
        {
            if (e.Selectable && !e.Hidden && IsEdgeVisible(e))
            {
                e.Selected = true;
            }
        }

        await NotifySelectionChangedAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Shown nodes matching <paramref name="query"/>; <paramref name="text"/>
    /// optionally supplies the searched text of a node.
    /// </summary>
    public IReadOnlyList<BlowNode> FindNodes(string query, Func<BlowNode, string?>? text = null)
    {
        ComputeLayout();
        return BlowGraphSearch.FindNodes(Nodes.Where(IsShown), query, text);
    }

    /// <summary>
    /// Visible edges matching <paramref name="query"/>; <paramref name="text"/>
    /// optionally supplies the searched text of an edge.
    /// </summary>
    public IReadOnlyList<BlowEdge> FindEdges(string query, Func<BlowEdge, string?>? text = null)
    {
        ComputeLayout();
        return BlowGraphSearch.FindEdges(
            Edges.Where(e => !e.Hidden && IsEdgeVisible(e)),
            query,
            NameOf,
            text);
    }

    // --- Editing operations ---------------------------------------------

    // Inside an open edit scope the change events are held back until it ends.
    private bool InEdit => _editScope.Value is { } scope && _openEdits.Contains(scope);

    private Task RaiseNodesChangedAsync() => InEdit ? Task.CompletedTask : NodesChanged.InvokeAsync(Nodes);
    private Task RaiseEdgesChangedAsync() => InEdit ? Task.CompletedTask : EdgesChanged.InvokeAsync(Edges);

    /// <summary>
    /// Runs <paramref name="edit"/> with the <see cref="NodesChanged"/> and
    /// <see cref="EdgesChanged"/> events it causes held back and raised once,
    /// together with a single change record, when the edit ends. Nested calls
    /// join the outer edit.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="edit"/> is null.</exception>
    public Task EditAsync(Action edit, string? label = null, BlowChangeOrigin origin = BlowChangeOrigin.Api, bool recordHistory = true)
    {
        ArgumentNullException.ThrowIfNull(edit);
        return EditAsync(() =>
        {
            edit();
            return Task.CompletedTask;
        }, label, origin, recordHistory);
    }

    /// <summary>Async version of <see cref="EditAsync(Action, string?, BlowChangeOrigin, bool)"/> for edits that await.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="edit"/> is null.</exception>
    public async Task EditAsync(Func<Task> edit, string? label = null, BlowChangeOrigin origin = BlowChangeOrigin.Api, bool recordHistory = true)
    {
        ArgumentNullException.ThrowIfNull(edit);

        // A nested call neither snapshots nor commits; its changes are picked up by the outer
        // scope's before/after comparison.
        if (InEdit)
        {
            // Nested in an outer batch: join it, the outermost one commits.
            await edit();
            return;
        }

        // Reference sets let the commit see which instances were added or removed, even when two
        // nodes compare equal by value.
        var nodesBefore = new HashSet<BlowNode>(Nodes, ReferenceEqualityComparer.Instance);
        var edgesBefore = new HashSet<BlowEdge>(Edges, ReferenceEqualityComparer.Instance);

        // A fresh object marks this scope; InEdit holds only while this token stays in _openEdits
        // and is the current scope value.
        var token = new object();
        _openEdits.Add(token);
        _editScope.Value = token;
        try
        {
            await edit();
        }
        finally
        {
            // The token is cleared before the commit, so the change events raised by
            // CommitEditAsync are no longer held back by InEdit.
            _openEdits.Remove(token);
            _editScope.Value = null;
            // The commit runs in finally, so an edit that throws still records and announces
            // whatever it changed before the exception.
            await CommitEditAsync(nodesBefore, edgesBefore, label ?? "edit", origin,
                recordHistory ? HistoryAction.Record : HistoryAction.Skip);
        }
    }

    /// <summary>
    /// Records the nodes and edges added and removed since the edit began,
    /// then raises selection and change events and redraws.
    /// </summary>
    private async Task CommitEditAsync(HashSet<BlowNode> nodesBefore, HashSet<BlowEdge> edgesBefore, string label, BlowChangeOrigin origin, HistoryAction history)
    {
        var nodesAfter = new HashSet<BlowNode>(Nodes, ReferenceEqualityComparer.Instance);
        var edgesAfter = new HashSet<BlowEdge>(Edges, ReferenceEqualityComparer.Instance);
        // The indexes are marked dirty because the edit may have changed the lists directly.
        _indexDirty = true;
        _edgeIndexDirty = true;
        _needsMeasure = true;
        Commit(BlowChangeKind.Edited, label,
            nodes: Nodes.Where(n => !nodesBefore.Contains(n)).ToList(),
            edges: Edges.Where(e => !edgesBefore.Contains(e)).ToList(),
            removedNodes: nodesBefore.Where(n => !nodesAfter.Contains(n)).ToList(),
            removedEdges: edgesBefore.Where(e => !edgesAfter.Contains(e)).ToList(),
            origin: origin,
            history: history);
        await NotifySelectionChangedAsync();
        await RaiseNodesChangedAsync();
        await RaiseEdgesChangedAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Removes a group node, leaving its children where they were. Children
    /// re-parent to the group's parent and their <see cref="BlowNode.Position"/>
    /// is converted to that parent's frame. Edges to/from the group itself are
    /// dropped.
    /// </summary>
    /// <returns>
    /// The detached children. Empty when <paramref name="group"/> isn't in
    /// the document, isn't deletable, or the deletion is cancelled.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="group"/> is null.</exception>
    public async Task<IReadOnlyList<BlowNode>> UngroupAsync(BlowNode group)
    {
        ArgumentNullException.ThrowIfNull(group);
        if (!Nodes.Contains(group) || !group.Deletable)
        {
            return [];
        }

        ComputeLayout();
        // ComputeLayout runs first so that the nesting table used by PositionPoint holds current
        // absolute positions.
        var children = Nodes.Where(n => n.ParentId == group.Id).ToList();
        // Edges to/from the group go with it; OnBeforeDelete may cancel.
        var removedEdges = Edges.Where(e => e.Source == group.Id || e.Target == group.Id).ToList();
        if (OnBeforeDelete is not null && !OnBeforeDelete(new List<BlowNode> { group }, removedEdges))
        {
            return [];
        }
        // Children are rebased onto the grandparent's absolute position, or onto the origin when
        // the group was top-level. For example, a child at absolute (150, 80) under a parent at
        // (100, 50) ends up at (50, 30).
        var target = group.ParentId is { } pid && Index.TryGetValue(pid, out var p) ? PositionPoint(p) : BlowXYPosition.Zero;
        // Absolute positions are read before any child is changed, because changing a ParentId
        // would alter the nesting that PositionPoint reads.
        var origins = children.Select(PositionPoint).ToList();
        for (var i = 0; i < children.Count; i++)
        {
            // Absolute position made relative to the new parent, so the child
            // stays where it was drawn.
            children[i].Position = origins[i].Subtract(target);
            children[i].ParentId = group.ParentId;
        }
        Edges.RemoveAll(e => e.Source == group.Id || e.Target == group.Id);
        Nodes.Remove(group);
        _indexDirty = true;
        _edgeIndexDirty = true;
        // Removing the group may leave an in-progress connection pointing at a node that no longer
        // exists.
        EndConnectionIfOrphaned();
        await FinishEditAsync(BlowChangeKind.Edited, "ungroup", children, [group], removedEdges);
        await RaiseDeleteEventsAsync([group], removedEdges);
        return children;
    }

    /// <summary>
    /// Moves <paramref name="nodes"/> — the selection when null, children
    /// following their parents — to the end of the document, so they render
    /// above every other node.
    /// </summary>
    public Task BringToFrontAsync(IEnumerable<BlowNode>? nodes = null) =>
        ReorderAsync(nodes, toFront: true);

    /// <summary>
    /// Moves <paramref name="nodes"/> — the selection when null, children
    /// following their parents — to the start of their parent's block, so
    /// everything else renders above them.
    /// </summary>
    public Task SendToBackAsync(IEnumerable<BlowNode>? nodes = null) =>
        ReorderAsync(nodes, toFront: false);

    // Reorders the node list (the draw order) without changing parents. Each
    // picked node moves together with its descendants; sent back, a block
    // lands right after its parent, or at the start for top-level nodes.
    private async Task ReorderAsync(IEnumerable<BlowNode>? nodes, bool toFront)
    {
        // Reference equality, so value-equal nodes are told apart.
        var picked = (nodes ?? Nodes.Where(n => n.Selected)).ToHashSet(ReferenceEqualityComparer.Instance);
        if (picked.Count == 0)
        {
            return;
        }

        // Ids are used to test ancestry, because descendants are reached by ParentId rather than
        // by reference.
        var ids = picked.Cast<BlowNode>().Select(n => n.Id).ToHashSet();
        // The block keeps document order, so a child that followed its parent before still follows
        // it after the move.
        var block = Nodes.Where(n => picked.Contains(n) || HasAncestorIn(n, ids)).ToList();
        var blockSet = block.ToHashSet(ReferenceEqualityComparer.Instance);
        var rest = Nodes.Where(n => !blockSet.Contains(n)).ToList();
        if (toFront)
        {
            rest.AddRange(block);
        }
        else
        {
            // Roots are inserted in reverse so that repeated insertions at the same spot leave
            // them in their original relative order.
            foreach (var root in block.Where(n => !HasAncestorIn(n, ids)).Reverse())
            {
                // A part is one root with all of its descendants inside the block, so each subtree
                // moves as a unit.
                var part = block.Where(n => ReferenceEquals(n, root) || HasAncestorIn(n, [root.Id])).ToList();
                var pid = root.ParentId;
                // Top-level roots go to index 0; a nested root goes right after its parent's
                // position in the reordered list, so the parent still draws beneath it.
                var at = pid is null ? -1 : rest.FindIndex(n => n.Id == pid);
                rest.InsertRange(at + 1, part);
            }
        }

        Nodes.Clear();
        Nodes.AddRange(rest);
        await FinishEditAsync(BlowChangeKind.Edited, "order", block, null, null);
    }

    /// <summary>
    /// Lays out nodes with an <see cref="IBlowLayout"/>: the given nodes, else
    /// the selection, else the top-level nodes. Only shown, selectable nodes
    /// sharing the first one's parent take part, with the edges between them;
    /// edges into their descendants count for the arranged ancestor. With
    /// <paramref name="keepPlace"/> the arranged nodes keep their center.
    /// </summary>
    /// <returns>The arranged nodes; empty if there was nothing to lay out.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="layout"/> is null.</exception>
    public async Task<IReadOnlyList<BlowNode>> LayoutAsync(IBlowLayout layout, IEnumerable<BlowNode>? nodes = null, bool keepPlace = true)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ComputeLayout();
        var selection = (nodes ?? (Nodes.Exists(n => n.Selected) ? Nodes.Where(n => n.Selected) : Nodes.Where(n => n.ParentId is null)))
            .Where(n => n.Selectable && IsShown(n)).ToList();
        if (selection.Count == 0)
        {
            return [];
        }

        // Only siblings of the first picked node are arranged; picked nodes under other parents
        // are left where they are.
        var parentId = selection[0].ParentId;
        var arranged = selection.Where(n => n.ParentId == parentId).Distinct().ToList();
        var ids = arranged.Select(n => n.Id).ToHashSet();

        // Endpoints fold onto their arranged ancestor; a shared endpoint drops
        // the edge and folded duplicates are kept once.
        var edges = new List<BlowEdge>();
        var seen = new HashSet<(string, string)>();
        foreach (var e in Edges)
        {
            var source = FoldedEndpoint(e.Source);
            if (source is null)
            {
                continue;
            }

            var target = FoldedEndpoint(e.Target);
            if (target is null || source == target)
            {
                continue;
            }

            // Edges whose endpoints are both arranged nodes are passed through unchanged. Folded
            // edges become new edges that keep the original id.
            if (source == e.Source && target == e.Target)
            {
                edges.Add(e);
            }
            else if (seen.Add((source, target)))
            {
                // The seen set is only checked for folded edges, so a folded edge can still
                // duplicate an unfolded one with the same endpoints.
                edges.Add(new() { Id = e.Id, Source = source, Target = target });
            }
        }

        var before = Center(arranged);
        layout.Arrange(arranged, edges);
        if (keepPlace)
        {
            // The layout's new bounding-box center is shifted back onto the old one. For example,
            // a center that was at (200, 100) and is now at (50, 40) moves every node by (150,
            // 60).
            var shift = before.Subtract(Center(arranged));
            foreach (var n in arranged)
            {
                n.Position = new(n.Position.X + shift.X, n.Position.Y + shift.Y);
            }
        }

        await FinishEditAsync(BlowChangeKind.Moved, "layout", arranged, null, null);
        return arranged;

        string? FoldedEndpoint(string id)
        {
            // This walks up the ParentId chain until it reaches an arranged id. It returns null
            // when the chain leaves the index or reaches the top without a match.
            for (var current = id; current is not null; current = Index.TryGetValue(current, out var n) ? n.ParentId : null)
            {
                if (ids.Contains(current))
                {
                    return current;
                }
            }

            return null;
        }

        BlowXYPosition Center(List<BlowNode> set)
        {
            // Center uses the bounds of Position plus EffectiveSize, ignoring the node's origin;
            // the list is never empty here.
            var left = set.Min(n => n.Position.X);
            var top = set.Min(n => n.Position.Y);
            var right = set.Max(n => n.Position.X + n.EffectiveSize.Width);
            var bottom = set.Max(n => n.Position.Y + n.EffectiveSize.Height);
            return new((left + right) / 2, (top + bottom) / 2);
        }
    }

    /// <summary>
    /// Collapses or expands a node — toggles it when <paramref name="collapsed"/>
    /// is null — hiding or showing its descendants. Hidden nodes and edges that
    /// are no longer visible are deselected.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="node"/> is null.</exception>
    public async Task SetCollapsedAsync(BlowNode node, bool? collapsed = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (!Nodes.Contains(node))
        {
            return;
        }

        var value = collapsed ?? !node.Collapsed;
        node.Collapsed = value;
        var changed = new List<BlowNode> { node };
        var descendants = WithDescendants([node]).Where(n => !ReferenceEquals(n, node)).ToList();
        var count = 0;
        foreach (var descendant in descendants)
        {
            // A descendant stays hidden when the node itself is hidden, or when another collapsed
            // node lies between it and this node, so expanding does not reveal a nested collapsed
            // branch.
            var hidden = value || node.Hidden || UnderCollapsed(descendant, node);
            if (hidden)
            {
                descendant.Selected = false;
            }

            if (descendant.Hidden != hidden)
            {
                descendant.Hidden = hidden;
                changed.Add(descendant);
                // The count holds only descendants whose Hidden flag actually flipped, and that is
                // the number the announcement reports.
                count++;
            }
        }

        // Layout is recomputed after the Hidden flags change, so IsEdgeVisible sees the new state
        // before stale edge selections are cleared.
        ComputeLayout();
        foreach (var e in Edges)
        {
            if (e.Selected && !IsEdgeVisible(e))
            {
                e.Selected = false;
            }
        }

        Announce(value ? AriaLabels.NodeCollapsed(NameOf(node), count) : AriaLabels.NodeExpanded(NameOf(node), count));
        await FinishEditAsync(BlowChangeKind.Edited, value ? "collapse" : "expand", changed, null, null);

        // Whether a collapsed node lies between the descendant and the root.
        bool UnderCollapsed(BlowNode descendant, BlowNode root)
        {
            // The walk stops at the root, because the root's own collapsed state is handled by the
            // value check.
            for (var id = descendant.ParentId; id is not null && id != root.Id && Index.TryGetValue(id, out var parent); id = parent.ParentId)
            {
                if (parent.Collapsed)
                {
                    return true;
                }
            }

            return false;
        }
    }

    private async Task FinishEditAsync(BlowChangeKind kind, string label, IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowNode>? removedNodes = null, IReadOnlyList<BlowEdge>? removedEdges = null)
    {
        _indexDirty = true;
        _edgeIndexDirty = true;
        _needsMeasure = true;
        Commit(kind, label, nodes, null, removedNodes, removedEdges, BlowChangeOrigin.Api, HistoryAction.Record);
        await NotifySelectionChangedAsync();
        await RaiseNodesChangedAsync();
        // EdgesChanged is raised only when edges were removed; edits that only reorder or move
        // nodes skip it.
        if (removedEdges is { Count: > 0 })
        {
            await RaiseEdgesChangedAsync();
        }

        StateHasChanged();
    }

    private BlowXYPosition PositionPoint(BlowNode node) => _nesting[node.Id].Position;

    private BlowXYPosition OriginPosition(BlowNode node, BlowXYPosition topLeft)
    {
        // Origin values are fractions of the size. For example, an origin of (0.5, 0.5) on a
        // 100×40 node at (0, 0) gives (50, 20).
        var origin = node.Origin ?? NodeOrigin;
        var size = node.EffectiveSize;
        return new(topLeft.X + (origin.X * size.Width), topLeft.Y + (origin.Y * size.Height));
    }

    private string UniqueNodeId(string prefix)
    {
        var index = Index;
        // This probes prefix-1, prefix-2 and so on, and returns the first id that is not already
        // in the index.
        for (var i = 1; ; i++)
        {
            var id = $"{prefix}-{i}";
            if (!index.ContainsKey(id))
            {
                return id;
            }
        }
    }

    /// <summary>
    /// Shown nodes overlapping <paramref name="area"/>, or lying wholly inside
    /// it when <paramref name="partially"/> is false.
    /// </summary>
    public IReadOnlyList<BlowNode> GetIntersectingNodes(BlowRect area, bool partially = true)
    {
        ComputeLayout();
        var result = new List<BlowNode>();
        foreach (var n in Nodes)
        {
            if (IsShown(n) && NodeIntersects(n.GetRect(), area, partially))
            {
                result.Add(n);
            }
        }

        return result;
    }

    /// <summary>
    /// Other shown nodes overlapping <paramref name="node"/>, or lying wholly
    /// inside it when <paramref name="partially"/> is false.
    /// </summary>
    public IReadOnlyList<BlowNode> GetIntersectingNodes(BlowNode node, bool partially = true)
    {
        ComputeLayout();
        var rect = node.GetRect();
        var result = new List<BlowNode>();
        foreach (var n in Nodes)
        {
            if (IsShown(n) && !ReferenceEquals(n, node) && NodeIntersects(n.GetRect(), rect, partially))
            {
                result.Add(n);
            }
        }

        return result;
    }

    /// <summary>
    /// Whether <paramref name="node"/> overlaps <paramref name="area"/>, or lies
    /// wholly inside it when <paramref name="partially"/> is false.
    /// </summary>
    public bool IsNodeIntersecting(BlowNode node, BlowRect area, bool partially = true)
    {
        ComputeLayout();
        return NodeIntersects(node.GetRect(), area, partially);
    }

    private static bool NodeIntersects(BlowRect node, BlowRect area, bool partially) =>
        partially
            ? RectsIntersect(node, area)
            : node.Left >= area.Left && node.Right <= area.Right && node.Top >= area.Top && node.Bottom <= area.Bottom;

    /// <summary>
    /// A snapshot of the nodes, edges and viewport; with <paramref name="deep"/>
    /// the nodes and edges are cloned.
    /// </summary>
    public BlowSnapshot ToObject(bool deep = true) =>
        deep
            ? new BlowSnapshot(Nodes.Select(n => n.Clone()).ToList(), Edges.Select(e => e.Clone()).ToList(), _viewport)
            : new BlowSnapshot(Nodes.ToList(), Edges.ToList(), _viewport);

    /// <summary>The nodes, edges and viewport as a serializable document.</summary>
    public BlowDocument ToDocument() =>
        new() { Nodes = Nodes.ToList(), Edges = Edges.ToList(), Viewport = _viewport };

    /// <summary>The document as JSON.</summary>
    public string ToJson(BlowSerializerOptions? options = null) =>
        BlowSerializer.Serialize(ToDocument(), options);
}
