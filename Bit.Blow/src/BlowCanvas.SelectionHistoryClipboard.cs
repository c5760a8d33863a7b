using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Bit.Blow;

public partial class BlowCanvas : IBlowContext
{
    // ---- element factories ----

    private EventCallback<MouseEventArgs> NodeMouse(EventCallback<BlowNodeMouseEvent> handler, BlowNode node)
        => handler.HasDelegate ? EventCallback.Factory.Create<MouseEventArgs>(this, e => handler.InvokeAsync(new BlowNodeMouseEvent(node, e))) : default;

    private EventCallback<MouseEventArgs> EdgeMouse(EventCallback<BlowEdgeMouseEvent> handler, BlowEdge edge)
        => handler.HasDelegate ? EventCallback.Factory.Create<MouseEventArgs>(this, e => handler.InvokeAsync(new BlowEdgeMouseEvent(edge, e))) : default;

    private async Task OnNodeContextMenuHandler(BlowNode node, MouseEventArgs e)
    {
        await OnNodeContextMenu.InvokeAsync(new BlowNodeMouseEvent(node, e));
        if (OnSelectionContextMenu.HasDelegate && node.Selected)
        {
            // The selection menu is raised only when the right-clicked node belongs to a
            // multi-node selection.
            var selected = Nodes.Where(n => n.Selected).ToList();
            if (selected.Count > 1)
                await OnSelectionContextMenu.InvokeAsync(new BlowSelectionMouseEvent(selected, e));
        }
    }

    // ---- pointer interaction ----

    /// <summary>Node body / handle pointerdown: one down may both press and drag. Touch additionally gets
    /// the multi-pointer recognizer, which a second pointer hands the press off to in one step.</summary>
    private void StartNodeDrag(BlowNode node, PointerEventArgs e)
    {
        // Touch pointers are tracked before anything else. A second finger then turns this press
        // into a pinch, and none of the select or drag steps run.
        if (e.PointerType == "touch")
        {
            TrackPointer(e);
            if (TryStartPinch(e.PointerId)) return;
        }
        OnPointerPress(node);
        // A fresh press re-enables the click that follows it.
        _suppressNextClick = false;
        SelectOnPointerDown(node, e);
        // Nodes with a custom drag handle select on body press but only drag from their handle.
        if (node.UseCustomDragHandle) return;
        BeginDrag(node, e);
    }

    /// <summary>Arm a drag from a <see cref="BlowHost"/>-rendered body/handle <c>@onpointerdown</c>.</summary>
    public void BeginNodeDrag(BlowNode node, PointerEventArgs e)
    {
        OnPointerPress(node);
        SelectOnPointerDown(node, e);
        BeginDrag(node, e);
    }

    private void SelectOnPointerDown(BlowNode node, PointerEventArgs e)
    {
        if (!ElementsSelectable || !node.Selectable) return;
        // With SelectNodesOnDrag off, pressing an already selected node keeps the current selection as it is.
        if (!SelectNodesOnDrag && !IsMultiSelect(e) && node.Selected) return;
        if (!node.Selected && !IsMultiSelect(e)) ClearSelection();
        node.Selected = true;
        SurfaceFailureAsync(NotifySelectionChangedAsync());
    }

    private void BeginDrag(BlowNode node, PointerEventArgs e)
    {
        if (!NodesDraggable || !node.Draggable) return;
        _draggingNodes = true;
        // The gesture id is bumped so that late async work tied to an earlier gesture can tell it
        // is stale.
        _gestureId++;
        // Drag intent still needs to cross the activation threshold before this drag becomes history.
        _dragArmed = false;
        _dragPrimary = node;
        _dragStartClientX = e.ClientX;
        _dragStartClientY = e.ClientY;
        _dragStartFlow = ScreenToFlowPosition(e.ClientX, e.ClientY);
        MarkGestureStart(StaleGesture.Drag, e.PointerId);
        _dragPrimaryStartRect = node.GetRect();
        _guides = [];
        _dragSet.Clear();
        _dragSubtree = null;
        var nodes = node.Selected
            ? Nodes.Where(n => n.Selected && n.Draggable && IsShown(n)).ToList()
            : [];
        // Pressing an unselected node, or a selected one that cannot be dragged with the others,
        // still drags that node alone.
        if (nodes.Count == 0) nodes.Add(node);
        var selectedIds = nodes.Select(n => n.Id).ToHashSet();
        foreach (var n in nodes)
        {
            // Nodes whose ancestor is also being dragged are skipped so they move with their
            // parent. Adding them to the drag set as well would apply the drag delta twice.
            if (HasAncestorIn(n, selectedIds)) continue;
            n.Dragging = true;
            _dragSet.Add((n, n.Position));
        }
        RememberDragOriginals();
        CapturePane(e.PointerId);
        SurfaceFailureAsync(OnNodeDragStart.InvokeAsync(node));
        // The selection drag callback fires only when more than one node actually moves.
        if (IsSelectionDrag)
        {
            if (OnSelectionDragStart.HasDelegate)
                SurfaceFailureAsync(OnSelectionDragStart.InvokeAsync(new BlowSelectionMouseEvent(DraggedNodes(), e)));
        }
        StateHasChanged();
    }

    /// <summary>Snapshot every node the drag settle may roll back: the dragged nodes, ancestors that an expanding
    /// (<c>ExpandParent</c>) drag widened, and every node parented to a touched ancestor (the container reshaping).</summary>
    private void RememberDragOriginals()
    {
        _dragOriginals.Clear();
        HashSet<string>? expanded = null;
        foreach (var (n, start) in _dragSet)
        {
            _dragOriginals[n] = (start, n.Width, n.Height);
            // Only an ExpandParent node that is not confined to its parent's extent can widen that
            // parent. Only those parents and their other children need a snapshot.
            if (n.ExpandParent && !n.ExtentParent && n.ParentId is { } p)
                (expanded ??= []).Add(p);
        }
        if (expanded is null) return;
        foreach (var n in Nodes)
            if ((expanded.Contains(n.Id) || (n.ParentId is { } p && expanded.Contains(p))) && !_dragOriginals.ContainsKey(n))
                _dragOriginals[n] = (n.Position, n.Width, n.Height);
    }

    private bool IsSelectionDrag => _dragSet.Count > 1;

    private List<BlowNode> DraggedNodes()
    {
        var nodes = new List<BlowNode>(_dragSet.Count);
        foreach (var (n, _) in _dragSet) nodes.Add(n);
        return nodes;
    }

    private void SelectEdge(BlowEdge edge, PointerEventArgs e)
    {
        OnPointerPress(null);
        if (ElementsSelectable && edge.Selectable)
        {
            if (!IsMultiSelect(e)) ClearSelection();
            edge.Selected = true;
            SurfaceFailureAsync(NotifySelectionChangedAsync());
        }
        StateHasChanged();
    }

    private void ClearSelection()
    {
        foreach (var n in Nodes)
        {
            if (n.Selected) _deselected = true;
            n.Selected = false;
        }
        foreach (var ed in Edges)
        {
            if (ed.Selected) _deselected = true;
            ed.Selected = false;
        }
    }

    /// <summary>Click / Enter / Space on a node element.</summary>
    private async Task ActivateNode(BlowNode node, bool additive)
    {
        if (_keyboardConnecting)
        {
            // While a keyboard connection is pending, activating a node completes it.
            await CompleteKeyboardConnectionAsync(node);
            return;
        }
        if (!ElementsSelectable || !node.Selectable) return;
        if (!await ShouldHandleKeyAsync()) return;
        if (!additive) ClearSelection();
        // An additive activation toggles the node; a plain one always selects it.
        node.Selected = additive ? !node.Selected : true;
        await NotifySelectionChangedAsync();
        Announce(node.Selected ? AriaLabels.NodeSelected(NameOf(node)) : AriaLabels.NodeDeselected(NameOf(node)));
        StateHasChanged();
    }

    private static string NameOf(BlowNode node) => string.IsNullOrWhiteSpace(node.AriaLabel)
        ? (string.IsNullOrWhiteSpace(node.Label) ? node.Id : node.Label!)
        : node.AriaLabel!;

    private EventCallback<FocusEventArgs> NodeFocusHandler(BlowNode node)
        => AutoPanOnNodeFocus || KeyboardConnections
            ? EventCallback.Factory.Create<FocusEventArgs>(this, () => OnNodeFocused(node))
            : default;

    private async Task OnNodeFocused(BlowNode node)
    {
        // While connecting by keyboard, focusing a node other than the source makes it the target.
        if (_keyboardConnecting)
        {
            // Focusing the source node again clears the pending target instead of connecting the
            // node to itself.
            if (node.Id == _connSource!.NodeId) ClearKeyboardTarget();
            else TargetKeyboardConnection(node, null);
        }
        if (!AutoPanOnNodeFocus || _paneRect is null || IsGesturing) return;
        // A node that just took pointer focus is already under the cursor — the pointer pressed it, so the
        // node is in view; panning under a still pointer would both be pointless and fight the user.
        try
        {
            // A teardown failure during interop is treated as "don't pan" and is not surfaced.
            if (await _interop.IsPointerFocusAsync(_paneRef, node.Id)) return;
        }
        catch (Exception ex) when (IsInteropTeardown(ex)) { return; }
        BringNodeIntoView(node);
    }

    /// <summary>Nudge just far enough that the node's box sits inside the pane with
    /// <see cref="AutoPanMargin"/> to spare; a node larger than the pane is aligned on its near edge.</summary>
    private void BringNodeIntoView(BlowNode node)
    {
        if (!AutoPanOnNodeFocus || _paneRect is null || IsGesturing) return;
        var r = node.GetRect();
        var p0 = _viewport.FlowToScreen(new BlowXYPosition(r.Left, r.Top));
        var p1 = _viewport.FlowToScreen(new BlowXYPosition(r.Right, r.Bottom));
        var margin = Math.Max(0, AutoPanMargin);
        var dx = Nudge(p0.X, p1.X, _paneRect.Width);
        var dy = Nudge(p0.Y, p1.Y, _paneRect.Height);
        // If no nudge is needed, nothing is animated, so no animation is started for a node
        // already in view.
        if (dx == 0 && dy == 0) return;
        var next = ResolveViewport(_viewport with { X = _viewport.X + dx, Y = _viewport.Y + dy });
        AnimateViewportAsync(next, AutoPanOnNodeFocusDuration);

        // Zero when the box's [near, far] span already fits inside [margin, extent - margin];
        // otherwise the signed nudge that lands it the nearest way — pulling back or pushing on.
        double Nudge(double near, double far, double extent)
            => far - near > extent - 2 * margin ? margin - near
             : near < margin ? margin - near
             : far > extent - margin ? extent - margin - far
             : 0;
    }

    /// <summary>Click / Enter / Space on an edge element.</summary>
    private async Task ActivateEdge(BlowEdge edge, bool additive)
    {
        if (!ElementsSelectable || !edge.Selectable) return;
        if (!await ShouldHandleKeyAsync()) return;
        if (!additive) ClearSelection();
        edge.Selected = additive ? !edge.Selected : true;
        await NotifySelectionChangedAsync();
        Announce(edge.Selected ? AriaLabels.EdgeSelected(NameOf(edge.Source), NameOf(edge.Target)) : AriaLabels.EdgeDeselected(NameOf(edge.Source), NameOf(edge.Target)));
        StateHasChanged();
    }

    /// <summary>Publish a message onto the polite live region. The region re-announces on a changed value,
    /// so an action repeated with the same label — a second Delete, a second Copy — appends a zero-width
    /// space to re-trigger it.</summary>
    public void Announce(string message)
    {
        // Compare the message, not the raw value, so a busy canvas (one notification per drag frame)
        // doesn't grow the live buffer without bound — and a repeated announcement still re-triggers.
        var message2 = _liveMessage.TrimEnd('\u200B') == message
            ? (_liveMessage.EndsWith('\u200B') ? message : message + '\u200B')
            : message;
        if (_liveMessage == message2) return;
        _liveMessage = message2;
        if (!InEdit) RenderOverlay();
    }

    // ---- undo / redo -------------------------------------------------------------

    /// <summary>The undo / redo stack, or <see langword="null"/> while <see cref="HistoryEnabled"/> is off.</summary>
    public BlowHistory? History => _history;
    public bool CanUndo => _history?.CanUndo == true;
    public bool CanRedo => _history?.CanRedo == true;

    /// <summary>Commit the current normalized graph as a history entry <em>without</em> emitting a change
    /// event. Applications call this after loading a layout/template or when an external edit has already
    /// been persisted, so the next user edit can undo back to that baseline.</summary>
    public void CaptureHistory() => CaptureHistory(null);

    /// <summary>Commit the current normalized graph as a labeled history entry without emitting a change event.</summary>
    public void CaptureHistory(string? label)
    {
        // Captures are ignored during an edit batch and during undo or redo replay. Either would
        // otherwise push intermediate or duplicate entries onto the stack.
        if (_history is null || _restoring || InEdit) return;
        if (_history.Capture(Nodes, Edges, _viewport, label)) NotifyHistoryChanged();
    }

    /// <summary>Push a history entry (when <paramref name="history"/> is <see cref="HistoryAction.Record"/>)
    /// and notify <see cref="OnGraphChanged"/>.</summary>
    private void Commit(BlowChangeKind kind, string? label,
        IReadOnlyList<BlowNode>? nodes = null,
        IReadOnlyList<BlowEdge>? edges = null,
        IReadOnlyList<BlowNode>? removedNodes = null,
        IReadOnlyList<BlowEdge>? removedEdges = null,
        BlowChangeOrigin origin = BlowChangeOrigin.Api,
        HistoryAction history = HistoryAction.Record)
    {
        if (InEdit) return;
        if (history == HistoryAction.Record)
        {
            CaptureHistory(label);
        }
        else if (history == HistoryAction.Rebase && _history is not null && !_restoring && _history.Rebase(NodesOutsideGesture(), Edges, _viewport))
        {
            // A change published mid-gesture: the history entry is rebased onto the pre-gesture state.
            NotifyHistoryChanged();
        }
        if (OnGraphChanged.HasDelegate)
            SurfaceFailureAsync(OnGraphChanged.InvokeAsync(new BlowGraphChange(kind, origin)
            {
                Nodes = nodes ?? [],
                Edges = edges ?? [],
                RemovedNodes = removedNodes ?? [],
                RemovedEdges = removedEdges ?? [],
                Label = label
            }));
    }

    /// <summary>The nodes as they would settle if the active gesture ended now: positions of a live node
    /// drag undone, and the resized node's pre-gesture rect restored.</summary>
    private IReadOnlyList<BlowNode> NodesOutsideGesture()
    {
        BlowNode Settled(BlowNode node, BlowXYPosition position, double? width, double? height)
        {
            // Clones are used so the history rebase sees settled geometry without moving the live
            // nodes mid-gesture.
            var copy = node.Clone();
            copy.Position = position;
            copy.Width = width;
            copy.Height = height;
            return copy;
        }
        var resized = _resizing ? _resizeNode : null;
        // With no drag snapshot and no active resize, the live list is returned as is; no copies
        // are made.
        if (_dragOriginals.Count == 0 && resized is null) return Nodes;
        var list = new List<BlowNode>(Nodes.Count);
        foreach (var node in Nodes)
        {
            if (_dragOriginals.TryGetValue(node, out var original))
                list.Add(Settled(node, original.Position, original.Width, original.Height));
            else if (ReferenceEquals(node, resized))
                list.Add(Settled(node, _resizeStartPos, _resizeOriginalSize.Width, _resizeOriginalSize.Height));
            else
                list.Add(node);
        }
        return list;
    }

    /// <summary>Undo the last graph-mutating action. Returns <see langword="true"/> when a prior snapshot
    /// existed and was restored, otherwise <see langword="false"/>.</summary>
    public async Task<bool> UndoAsync()
    {
        if (_history?.Undo() is not { } snapshot) return false;
        await ApplyHistoryAsync(snapshot, "undo");
        return true;
    }

    /// <summary>Redo the last undone action.</summary>
    public async Task<bool> RedoAsync()
    {
        if (_history?.Redo() is not { } snapshot) return false;
        await ApplyHistoryAsync(snapshot, "redo");
        return true;
    }

    private async Task ApplyHistoryAsync(BlowSnapshot snapshot, string label)
    {
        // The restoring flag is cleared in finally so that a failed restore does not leave history
        // capture disabled.
        _restoring = true;
        try
        {
            await RestoreCoreAsync(snapshot, restoreViewport: false, detach: true, origin: BlowChangeOrigin.History, label: label);
        }
        finally
        {
            _restoring = false;
        }
        // The history state is published after the flag is cleared, so listeners see the final
        // undo and redo depths.
        NotifyHistoryChanged();
    }

    private void NotifyHistoryChanged()
    {
        if (_history is not { } h || !OnHistoryChanged.HasDelegate) return;
        SurfaceFailureAsync(OnHistoryChanged.InvokeAsync(new BlowHistoryState(h.CanUndo, h.CanRedo, h.UndoDepth, h.RedoDepth)
        {
            UndoLabel = h.UndoLabel,
            RedoLabel = h.RedoLabel
        }));
    }

    /// <summary>Drop the stack when history is disabled; otherwise start a fresh one from the current state
    /// whenever there is none yet or the capacity parameter changed.</summary>
    private void SyncHistory()
    {
        if (!HistoryEnabled) { _history = null; return; }
        // A capacity of zero or below is treated as 1, so the stack always keeps at least the
        // baseline.
        var capacity = Math.Max(1, HistoryCapacity);
        // Already tracking at this capacity: nothing to do.
        if (_history is not null && _history.Capacity == capacity) return;
        _history = new BlowHistory(capacity);
        // The fresh stack starts from the current graph, viewport included. The first undo then
        // returns here rather than to nothing.
        _history.Capture(ToObject(deep: true));
    }

    // ---- copy / cut / paste / duplicate -------------------------------------------

    /// <summary>Whether there's a fragment to paste — <see cref="Copy()"/> / <see cref="CutAsync()"/> has captured something.</summary>
    public bool CanPaste => !_clipboard.IsEmpty;

    /// <summary>The selected nodes and their edges (see <see cref="BlowClipboard.Copy"/>), stashed for the
    /// next <c>PasteAsync()</c>. When nothing is selected the previously stashed fragment is returned.</summary>
    public BlowFragment Copy()
    {
        var nodes = Nodes.Where(n => n.Selected).ToList();
        // With nothing selected, the clipboard is left alone, so a stray copy does not wipe a
        // fragment stashed earlier.
        if (nodes.Count == 0) return _clipboard;
        _clipboard = BlowClipboard.Copy(nodes, Edges, NodeOrigin);
        return _clipboard;
    }

    /// <summary><see cref="Copy()"/>, then delete the selection.</summary>
    public Task<BlowFragment> CutAsync() => CutAsync(BlowChangeOrigin.Api);

    private async Task<BlowFragment> CutAsync(BlowChangeOrigin origin)
    {
        // The copy runs before the delete, because the delete clears the selected nodes that Copy
        // reads.
        var copied = Copy();
        await DeleteSelectionAsync("cut", origin);
        return copied;
    }

    /// <summary>Paste the stashed fragment with fresh ids, shifted by <see cref="PasteOffset"/>.</summary>
    public Task<BlowFragment> PasteAsync() => PasteAsync(_clipboard);

    /// <summary>Paste <paramref name="fragment"/> with fresh ids, shifted by <paramref name="offset"/>
    /// (default: <see cref="PasteOffset"/>).</summary>
    public Task<BlowFragment> PasteAsync(BlowFragment fragment, BlowXYPosition? offset = null)
        => PasteAsync(fragment, offset, "paste", BlowChangeOrigin.Api);

    private async Task<BlowFragment> PasteAsync(BlowFragment fragment, BlowXYPosition? offset, string label, BlowChangeOrigin origin)
    {
        if (fragment.IsEmpty) return BlowFragment.Empty;
        var pasted = BlowClipboard.Paste(fragment, new BlowPasteOptions
        {
            Offset = offset ?? PasteOffset,
            ExistingIds = Nodes.Select(n => n.Id).Concat(Edges.Select(e => e.Id)),
            Select = ElementsSelectable
        });
        // Selection is cleared before the pasted nodes are added, so only the pasted parts, which
        // the paste marks selected, end up selected.
        if (ElementsSelectable) ClearSelection();
        Nodes.AddRange(pasted.Nodes);
        Edges.AddRange(pasted.Edges);
        _indexDirty = true;
        _edgeIndexDirty = true;
        _needsMeasure = true;
        // The commit happens before the events are raised, so handlers see a history that already
        // includes the paste.
        Commit(BlowChangeKind.Added, label, nodes: pasted.Nodes, edges: pasted.Edges, origin: origin);
        await NotifySelectionChangedAsync();
        await OnPaste.InvokeAsync(pasted);
        await RaiseNodesChangedAsync();
        await RaiseEdgesChangedAsync();
        StateHasChanged();
        return pasted;
    }

    /// <summary>Copy the selection and paste it, shifted by <see cref="PasteOffset"/>, without touching the
    /// stashed fragment.</summary>
    public Task<BlowFragment> DuplicateSelectionAsync() => DuplicateSelectionAsync(BlowChangeOrigin.Api);

    private async Task<BlowFragment> DuplicateSelectionAsync(BlowChangeOrigin origin)
    {
        var nodes = Nodes.Where(n => n.Selected).ToList();
        if (nodes.Count == 0) return BlowFragment.Empty;
        // A local fragment is built so that duplicating leaves the stashed clipboard untouched.
        var fragment = BlowClipboard.Copy(nodes, Edges, NodeOrigin);
        return await PasteAsync(fragment, null, "duplicate", origin);
    }

    /// <summary>Select every selectable, shown node and every selectable, visible edge, notifying
    /// <see cref="OnSelectionChange"/> when the selection changed.</summary>
    public async Task SelectAllAsync()
    {
        if (!ElementsSelectable) return;
        // Layout is computed first so that the visibility checks use current state.
        ComputeLayout();
        foreach (var node in Nodes)
            node.Selected = node.Selectable && IsShown(node);
        foreach (var edge in Edges)
            edge.Selected = edge.Selectable && !edge.Hidden && IsEdgeVisible(edge);
        await NotifySelectionChangedAsync();
        StateHasChanged();
    }

    private void ApplyBoxSelection()
    {
        var rect = SelectionRect();
        var partial = SelectionMode == BlowSelectionMode.Partial;
        var picked = new HashSet<string>();
        foreach (var node in Nodes)
        {
            if (!IsShown(node) || !node.Selectable) continue;
            var hit = NodeIntersects(node.GetRect(), rect, partial);
            // In additive box selection, anything selected before the box started stays selected
            // even when outside the box.
            node.Selected = hit || (_selAdditive && _preSelected.Contains(NodeKey(node.Id)));
            if (node.Selected) picked.Add(node.Id);
        }
        if (!SelectEdgesOnSelectionBox) return;
        foreach (var edge in Edges)
        {
            if (edge.Hidden || !edge.Selectable) continue;
            // An edge is box-selected only when both of its endpoints were picked, including
            // endpoints kept from an additive pre-selection.
            var hit = picked.Contains(edge.Source) && picked.Contains(edge.Target);
            edge.Selected = hit || (_selAdditive && _preSelected.Contains(EdgeKey(edge.Id)));
        }
    }

    private BlowRect SelectionRect()
    {
        var x = Math.Min(_selStart.X, _selEnd.X);
        var y = Math.Min(_selStart.Y, _selEnd.Y);
        var w = Math.Abs(_selEnd.X - _selStart.X);
        var h = Math.Abs(_selEnd.Y - _selStart.Y);
        return new BlowRect(x, y, w, h);
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only touch at an edge do not count as intersecting.
    /// </summary>
    private static bool RectsIntersect(BlowRect a, BlowRect b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    private string GuideStyle(BlowAlignmentGuide guide)
    {
        // Guides are drawn in flow space. Dividing by zoom keeps them one screen pixel thick; at
        // zoom 2 the thickness is 0.5.
        var thickness = 1d / _viewport.Zoom;
        var length = guide.End - guide.Start;
        return guide.Orientation == BlowGuideOrientation.Horizontal
            ? string.Create(CultureInfo.InvariantCulture, $"transform:translate({guide.Start}px,{guide.Coordinate - thickness / 2}px);width:{length}px;height:{thickness}px;background:{GuideColor};")
            : string.Create(CultureInfo.InvariantCulture, $"transform:translate({guide.Coordinate - thickness / 2}px,{guide.Start}px);width:{thickness}px;height:{length}px;background:{GuideColor};");
    }

    private string SelectionStyle() => string.Create(CultureInfo.InvariantCulture, $"transform:translate({SelectionRect().X}px,{SelectionRect().Y}px);width:{SelectionRect().Width}px;height:{SelectionRect().Height}px;");

    private Task NotifySelectionChangedAsync()
    {
        var nodes = Nodes.Where(n => n.Selected).ToList();
        var edges = Edges.Where(ed => ed.Selected).ToList();
        // The deselected flag forces a notification even when the new selection equals the last
        // one. Take a selection cleared and then reselected to the same set: that sequence is
        // still reported once, and the flag is reset here so it fires only once.
        var cleared = _deselected;
        _deselected = false;
        if (!cleared && _lastSelection.Count == nodes.Count + edges.Count &&
            nodes.TrueForAll(n => _lastSelection.Contains(NodeKey(n.Id))) &&
            edges.TrueForAll(e => _lastSelection.Contains(EdgeKey(e.Id))))
        {
            return Task.CompletedTask; // unchanged → no notification
        }
        _lastSelection.Clear();
        foreach (var n in nodes) _lastSelection.Add(NodeKey(n.Id));
        foreach (var e in edges) _lastSelection.Add(EdgeKey(e.Id));
        if (!OnSelectionChange.HasDelegate) return Task.CompletedTask;
        return OnSelectionChange.InvokeAsync(new BlowSelectionChange(nodes, edges));
    }

    /// <summary>
    /// Node and edge ids share one selection set, so each key gets a one-letter kind prefix and a
    /// unit-separator control character. A node and an edge with the same id then stay distinct, so
    /// a node "a" and an edge "a" never stand in for each other when selection changes are
    /// detected.
    /// </summary>
    private static string NodeKey(string id) => "n\u001F" + id;
    private static string EdgeKey(string id) => "e\u001F" + id;
}
