using System.Diagnostics;
using Microsoft.AspNetCore.Components;

namespace Bit.Blow;

public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    // ===== Connector data =====

    /// <summary>
    /// Resolves the port an endpoint should get: its declared port overlaid with the registration found for the
    /// handle.
    /// </summary>
    private BlowPort? ResolvePort(BlowNode node, BlowHandleType type, string? handleId)
    {
        // The registration wins only for DataType and MaxConnections; every other field comes from
        // the declared port, so a registration for an undeclared handle yields a port with no
        // position, label or data and a MinConnections of 0.
        var port = node.FindPort(type, handleId);
        var registration = HandleFor(node.Id, type, handleId);
        // A registration that sets neither DataType nor MaxConnections would change nothing, so
        // the declared port object is returned as it is rather than copied.
        if (registration == null || (registration.DataType == null && registration.MaxConnections == null))
        {
            return port;           // nothing overridden; the declared port or none
        }

        return new BlowPort
        {
            Id               = handleId,
            Type             = type,
            Position         = port?.Position,
            Label            = port?.Label,
            DataType         = registration.DataType ?? port?.DataType,
            MaxConnections   = registration.MaxConnections ?? port?.MaxConnections,
            MinConnections   = port?.MinConnections ?? 0,
            Data             = port?.Data
        };
    }

    private IReadOnlyDictionary<string, BlowEdge> EdgeIndex
    {
        get
        {
            // An edge changes without gaining or losing a key often enough that counting alone is not enough.
            if (!_edgeIndexDirty && _edgeIndex.Count == Edges.Count)
            {
                return _edgeIndex;
            }

            // The index is rebuilt whole; a stale entry for an edge that was removed or re-keyed
            // would otherwise linger.
            _edgeIndex.Clear();
            foreach (var edge in Edges)
            {
                // A duplicate id names an edge nothing could reach.
                if (!_edgeIndex.TryAdd(edge.Id, edge))
                {
                    // The first edge with the id keeps the slot, which is why GetEdge returns the
                    // first of a duplicated pair; each later duplicate is reported every time the
                    // index is rebuilt.
                    ReportError(
                        "duplicate-edge-id",
                        edge.Id,
                        $"More than one edge uses the id '{edge.Id}'.");
                }
            }
            // Cleared only after a full rebuild, so a rebuild that throws part-way leaves the
            // index marked dirty and the next read tries again.
            _edgeIndexDirty = false;
            return _edgeIndex;
        }
    }

    /// <summary>
    /// Whether the handle may start another connection, by its max-connections limit.
    /// </summary>
    public bool CanStartConnection(string nodeId, string? handleId, BlowHandleType handleType)
    {
        return NodesConnectable
            && Index.TryGetValue(nodeId, out var node)
            && node.Connectable
            && IsShownNow(node)
            && !IsHandleAtLimit(nodeId, handleId, handleType);
    }

    /// <summary>
    /// Whether the handle already carries MaxConnections connections.
    /// </summary>
    public bool IsHandleAtLimit(string nodeId, string? handleId, BlowHandleType handleType)
    {
        // A missing node, or a port with no MaxConnections, means there is no limit to reach.
        if (!Index.TryGetValue(nodeId, out var node)
            || ResolvePort(node, handleType, handleId)?.MaxConnections is not { } max)
        {
            return false;
        }

        var count = CountConnections(nodeId, handleType, handleId);

        // A reconnection does not add to the handle it is reconnecting.
        if (_reconnectEdge is { } reconnect && Attaches(reconnect, nodeId, handleType, handleId))
        {
            // The edge being reconnected is still in Edges and still counted at its old handle;
            // without this, a handle at exactly its limit would refuse its own edge being dropped
            // back on it.
            count--;
        }

        // With max 2 and two attached edges, count is 2 and the handle is at its limit; while one
        // of those two is being reconnected, count drops to 1 and it is not.
        return count >= max;
    }

    /// <summary>
    /// Whether an edge attaches to the handle: at either end in loose mode, otherwise at the end matching the
    /// handle type.
    /// </summary>
    private bool Attaches(BlowEdge edge, string nodeId, BlowHandleType handleType, string? handleId)
    {
        var atSource = edge.Source == nodeId && BlowGraphIndex.SameHandle(edge.SourceHandle, handleId);
        var atTarget = edge.Target == nodeId && BlowGraphIndex.SameHandle(edge.TargetHandle, handleId);

        // In loose mode a source handle may serve as a target and the reverse, so an edge at
        // either end uses up the handle.
        if (ConnectionMode == BlowConnectionMode.Loose)
        {
            return atSource || atTarget;
        }

        return handleType == BlowHandleType.Target ? atTarget : atSource;
    }

    /// <summary>
    /// The number of connections attached to the handle.
    /// </summary>
    public int CountConnections(string nodeId, BlowHandleType handleType, string? handleId)
    {
        // The counts are built lazily from Edges and then reused; whatever changes Edges has to
        // reset _handleCounts, or this keeps returning the old totals.
        return (_handleCounts ??= new BlowHandleCounts(Edges)).At(nodeId, handleType, handleId, ConnectionMode);
    }

    // ===== Viewport API =====

    /// <summary>
    /// Zooms in by a factor of 1.2.
    /// </summary>
    public void ZoomIn() => ZoomBy(1.2);

    /// <summary>
    /// Zooms out by a factor of 1.2.
    /// </summary>
    public void ZoomOut() => ZoomBy(1.0 / 1.2);

    private void ZoomBy(double factor)
    {
        // Going through ZoomTo keeps the pane centre fixed and clamps the result to MinZoom and
        // MaxZoom, so a repeated ZoomIn stops at MaxZoom.
        ZoomTo(_viewport.Zoom * factor);
    }

    /// <summary>
    /// Moves the view to the given pose immediately, clamped to the zoom bounds and the translate extent.
    /// </summary>
    public void SetViewport(BlowViewport viewport)
    {
        // With a translate extent the move goes through the pane path, which clamps the pose
        // against it; the plain path only stops any animation and applies the pose.
        if (TranslateExtent is not null)
        {
            MovePaneViewport(() => ResolveViewport(viewport));
            return;
        }

        StopViewportAnimation();
        ApplyViewport(ResolveViewport(viewport));
    }

    /// <summary>
    /// Animates the view to the given pose over durationMs, clamped to the zoom bounds and the translate extent.
    /// </summary>
    public Task SetViewportAsync(BlowViewport viewport, int durationMs)
    {
        if (TranslateExtent is null)
        {
            return AnimateViewportAsync(ResolveViewport(viewport), durationMs);
        }

        return MovePaneViewportAsync(() => ResolveViewport(viewport), durationMs);
    }

    private BlowViewport ResolveViewport(BlowViewport viewport)
    {
        // The zoom is clamped before the pan so that ClampViewport checks the extent at the zoom
        // that will actually be used.
        var target = viewport with { Zoom = Math.Clamp(viewport.Zoom, MinZoom, MaxZoom) };
        return ClampViewport(target);
    }

    private async Task AnimateViewportAsync(BlowViewport target, int durationMs)
    {
        StopViewportAnimation();

        var from = _viewport;
        // A zero or negative duration, no change at all, or a request for reduced motion jumps
        // straight to the target and raises neither OnMoveStart nor OnMoveEnd.
        if (durationMs <= 0 || from == target || ReducesMotion)
        {
            ApplyViewport(target);
            return;
        }

        var transition = new ViewportTransition(target);
        // The transition object is this animation's identity; each tick and the finally block
        // check it by reference to see whether a later move has taken over.
        _viewportTransition = transition;

        await OnMoveStart.InvokeAsync(from);

        var clock = Stopwatch.StartNew();
        try
        {
            // About 60 ticks per second; progress comes from the stopwatch, not the tick count, so
            // late or dropped ticks change only how smooth it looks, not how long it takes.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(16));

            while (await timer.WaitForNextTickAsync(transition.Cts.Token))
            {
                // For example, 150 ms into a 300 ms animation gives t 0.5, which eases to 0.5 as
                // well, so the view is halfway there.
                var t = Math.Clamp(clock.Elapsed.TotalMilliseconds / durationMs, 0, 1);
                var eased = EaseInOut(t);

                await InvokeAsync(() =>
                {
                    // Another animation, or a pan or zoom, may have taken over the viewport meanwhile.
                    if (!ReferenceEquals(_viewportTransition, transition))
                    {
                        return;
                    }

                    var step = transition.Target;
                    // The last tick applies the target exactly, so easing rounding can't leave the
                    // view a little short.
                    ApplyViewport(t >= 1
                        ? step
                        : new BlowViewport(
                            from.X + (step.X - from.X) * eased,
                            from.Y + (step.Y - from.Y) * eased,
                            from.Zoom + (step.Zoom - from.Zoom) * eased));
                });

                if (t >= 1)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // StopViewportAnimation cancels and disposes the source while this loop still waits on it.
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        finally
        {
            // Only the owner clears and disposes; if StopViewportAnimation already took over, it
            // has disposed the source itself and a second dispose here must be avoided.
            if (ReferenceEquals(_viewportTransition, transition))
            {
                _viewportTransition = null;
                transition.Cts.Dispose();
            }
        }

        // A cancelled animation does not raise OnMoveEnd; the move that replaced it owns the end
        // event.
        if (transition.Cts.IsCancellationRequested)
        {
            return;
        }

        await OnMoveEnd.InvokeAsync(_viewport);
    }

    /// <summary>
    /// Cubic ease-in-out over t in [0, 1].
    /// </summary>
    private static double EaseInOut(double t)
    {
        // The two halves meet at t 0.5 with a value of 0.5: 4 × 0.125 = 0.5 and 1 − 1³/2 = 0.5.
        // The result runs from 0 at t 0 to 1 at t 1.
        return t < 0.5
            ? 4 * t * t * t
            : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    private void StopViewportAnimation()
    {
        if (_viewportTransition is not { } transition)
        {
            return;
        }

        // The field is cleared before the cancel so the animation loop, waking on the
        // cancellation, sees it no longer owns the transition.
        _viewportTransition = null;
        transition.Cts.Cancel();
        transition.Cts.Dispose();
    }

    private void ApplyViewport(BlowViewport viewport)
    {
        _viewport = viewport;
        // Handlers run without being awaited, so a slow handler can't hold up the render; failures
        // are surfaced instead of lost.
        SurfaceFailureAsync(OnViewportChanged.InvokeAsync(_viewport));
        SurfaceFailureAsync(OnMove.InvokeAsync(_viewport));
        RenderOverlay();
    }

    /// <summary>
    /// Returns the current viewport.
    /// </summary>
    public BlowViewport GetViewport() => _viewport;

    /// <summary>
    /// Converts a client position (e.g. a drop location) to flow coordinates.
    /// </summary>
    public BlowXYPosition ScreenToFlowPosition(double clientX, double clientY)
    {
        var rect = _paneRect;
        // With no pane rect measured yet, the client point is taken as pane-relative, so results
        // from before the first measurement can be off by the pane's page offset.
        var paneX = clientX - (rect?.Left ?? 0);
        var paneY = clientY - (rect?.Top ?? 0);
        return _viewport.ScreenToFlow(paneX, paneY);
    }

    /// <summary>
    /// Converts flow coordinates to client coordinates.
    /// </summary>
    public BlowXYPosition FlowToScreenPosition(BlowXYPosition flow)
    {
        var screen = _viewport.FlowToScreen(flow);
        return new BlowXYPosition(screen.X + (_paneRect?.Left ?? 0), screen.Y + (_paneRect?.Top ?? 0));
    }

    /// <summary>
    /// Converts a client position to flow coordinates, making sure the cached pane rect is current first.
    /// </summary>
    public async Task<BlowXYPosition> ScreenToFlowPositionAsync(double clientX, double clientY)
    {
        await EnsurePaneRectCurrentAsync();
        return ScreenToFlowPosition(clientX, clientY);
    }

    /// <summary>
    /// Converts flow coordinates to client coordinates, measuring the pane first. See ScreenToFlowPositionAsync.
    /// </summary>
    public async Task<BlowXYPosition> FlowToScreenPositionAsync(BlowXYPosition flow)
    {
        await EnsurePaneRectCurrentAsync();
        return FlowToScreenPosition(flow);
    }

    /// <summary>
    /// Makes sure the cached pane rect is current: a cached rect is refreshed when stale, and a missing one is read
    /// from the pane.
    /// </summary>
    private Task EnsurePaneRectCurrentAsync()
    {
        // Either branch fills in the rect before the synchronous conversion reads it; without
        // this, a call made right after layout changes would use old offsets.
        return _paneRect is not null ? RefreshStalePaneRectAsync() : ReadPaneForCheckAsync();
    }

    /// <summary>
    /// Zooms to the given zoom level, keeping the pane's center fixed. Use <see cref="SetViewport"/> for an exact pose.
    /// </summary>
    public void ZoomTo(double zoom)
    {
        // The starting pose is captured now, not when the deferred move runs, so the zoom is
        // computed from the view the caller saw.
        var from = _viewport;
        MovePaneViewport(() => ComputeZoomTo(from, zoom));
    }

    /// <summary>
    /// Animates to the given zoom level over durationMs, keeping the pane's center fixed.
    /// </summary>
    public Task ZoomToAsync(double zoom, int durationMs)
    {
        var from = _viewport;
        return MovePaneViewportAsync(() => ComputeZoomTo(from, zoom), durationMs);
    }

    private BlowViewport? ComputeZoomTo(BlowViewport from, double zoom)
    {
        var clamped = Math.Clamp(zoom, MinZoom, MaxZoom);
        // A zoom already at the clamped level gives null, meaning no move, instead of an identical
        // pose that would still raise change events.
        if (Math.Abs(clamped - from.Zoom) < 1e-9)
        {
            return null;
        }

        var centerX = (_paneRect?.Width ?? 0) / 2;
        var centerY = (_paneRect?.Height ?? 0) / 2;
        var flowX = (centerX - from.X) / from.Zoom;
        var flowY = (centerY - from.Y) / from.Zoom;
        // The flow point under the pane centre stays put. At zoom 1 with pan 0 and a 800-wide
        // pane, the centre x 400 is flow x 400; zooming to 2 gives pan 400 − 800 = −400, which
        // puts flow x 400 back at screen x 400.
        return ClampViewport(new BlowViewport(centerX - (flowX * clamped), centerY - (flowY * clamped), clamped));
    }

    /// <summary>
    /// Returns the current zoom level — the <see cref="BlowViewport.Zoom"/> of <see cref="GetViewport"/>.
    /// </summary>
    public double GetZoom() => _viewport.Zoom;

    /// <summary>
    /// Centers the view on the given flow position at the current zoom (or the supplied zoom).
    /// </summary>
    public void SetCenter(double x, double y, double? zoom = null)
    {
        var level = zoom ?? _viewport.Zoom;
        MovePaneViewport(() => ComputeCenter(x, y, level));
    }

    /// <summary>
    /// Animates the view to center on the given flow position over durationMs.
    /// </summary>
    public Task SetCenterAsync(double x, double y, double? zoom, int durationMs)
    {
        var level = zoom ?? _viewport.Zoom;
        return MovePaneViewportAsync(() => ComputeCenter(x, y, level), durationMs);
    }

    private BlowViewport ComputeCenter(double x, double y, double zoom)
    {
        var clamped = Math.Clamp(zoom, MinZoom, MaxZoom);
        var width = _paneRect?.Width ?? 0;
        var height = _paneRect?.Height ?? 0;
        // A pane 800 wide at zoom 2 centring on flow x 100 gives pan 400 − 200 = 200.
        var viewport = new BlowViewport((width / 2) - (x * clamped), (height / 2) - (y * clamped), clamped);
        return ClampViewport(viewport);
    }

    /// <summary>
    /// Zooms and pans so all given bounds are visible, clamped to the zoom bounds and the translate extent.
    /// </summary>
    public void FitBounds(BlowRect bounds, double padding = 0.1)
    {
        MovePaneViewport(() => ComputeFitBounds(bounds, padding));
    }

    /// <summary>
    /// Animates to fit all given bounds over durationMs, clamped to the zoom bounds and the translate extent.
    /// </summary>
    public Task FitBoundsAsync(BlowRect bounds, double padding, int durationMs)
    {
        return MovePaneViewportAsync(() => ComputeFitBounds(bounds, padding), durationMs);
    }

    private BlowViewport? ComputeFitBounds(BlowRect bounds, double padding)
    {
        if (_paneRect is null)
        {
            // Without a pane size there is nothing to fit into, so the move is skipped.
            return null;
        }

        var viewport = BlowGraphUtils.GetViewportForBounds(
            bounds, _paneRect.Width, _paneRect.Height, MinZoom, MaxZoom, padding);
        return ClampViewport(viewport);
    }

    /// <summary>
    /// Returns the node with the given id, or null.
    /// </summary>
    public BlowNode? GetNode(string id) => Index.GetValueOrDefault(id);

    /// <summary>
    /// Returns the edge with the given id, or null. When two edges share an id, the first one wins.
    /// </summary>
    public BlowEdge? GetEdge(string id) => EdgeIndex.GetValueOrDefault(id);

    /// <summary>
    /// The connections attached to a node, optionally narrowed to one handle type and one handle id.
    /// </summary>
    public IReadOnlyList<BlowConnection> GetNodeConnections(string nodeId, BlowHandleType? type = null, string? handleId = null)
    {
        return BlowGraphUtils.GetNodeConnections(nodeId, Edges, type, handleId);
    }

    /// <summary>
    /// The connections attached to one handle of a node, selected by its type and handle id.
    /// </summary>
    public IReadOnlyList<BlowConnection> GetHandleConnections(string nodeId, BlowHandleType type, string? handleId)
    {
        return BlowGraphUtils.GetHandleConnections(nodeId, type, handleId, Edges);
    }

    // ===== Imperative mutation API =====

    /// <summary>
    /// Adds nodes to the canvas and pushes one undo step. Ignores an empty call.
    /// </summary>
    public void AddNodes(params BlowNode[] nodes)
    {
        if (nodes.Length == 0)
        {
            return;
        }

        Nodes.AddRange(nodes);
        // New nodes have no measured size yet; they are measured before layout depends on their
        // bounds.
        _needsMeasure = true;
        _indexDirty = true;
        Commit(BlowChangeKind.Added, "add", nodes, null, null, null, BlowChangeOrigin.Api, HistoryAction.Record);
        SurfaceFailureAsync(RaiseNodesChangedAsync());
        StateHasChanged();
    }

    /// <summary>
    /// Adds edges to the canvas and pushes one undo step. Ignores an empty call.
    /// </summary>
    public void AddEdges(params BlowEdge[] edges)
    {
        if (edges.Length == 0)
        {
            return;
        }

        Edges.AddRange(edges);
        _edgeIndexDirty = true;
        Commit(BlowChangeKind.Added, "add", null, edges, null, null, BlowChangeOrigin.Api, HistoryAction.Record);
        SurfaceFailureAsync(RaiseEdgesChangedAsync());
        StateHasChanged();
    }

    /// <summary>
    /// Deletes nodes (and their connected edges) and standalone edges, asking OnBeforeDelete whether the removal may
    /// happen and firing the change events afterwards. Only deletable elements are removed.
    /// </summary>
    public async Task DeleteElementsAsync(IEnumerable<BlowNode>? nodes = null, IEnumerable<BlowEdge>? edges = null)
    {
        // Only deletable nodes are taken, and their descendants are added to them, so a
        // non-deletable parent keeps its children.
        var nodeList = WithDescendants(nodes?.Where(n => n.Deletable).ToList() ?? []);
        var edgeList = edges?.Where(e => e.Deletable).ToList() ?? [];
        if (nodeList.Count == 0 && edgeList.Count == 0)
        {
            return;
        }

        var nodeIds = nodeList.Select(n => n.Id).ToHashSet();
        var edgeIds = edgeList.Select(e => e.Id).ToHashSet();
        // The edges are gathered before OnBeforeDelete so the callback sees every edge that will
        // go, including edges that go only because one of their nodes does.
        var removedEdges = Edges
            .Where(e => edgeIds.Contains(e.Id)
                || nodeIds.Contains(e.Source)
                || nodeIds.Contains(e.Target))
            .ToList();

        // A veto leaves everything as it was: nothing has been removed and nothing recorded in
        // history yet.
        if (OnBeforeDelete is not null && !OnBeforeDelete(nodeList, removedEdges))
        {
            return;
        }

        if (nodeIds.Count > 0)
        {
            Nodes.RemoveAll(n => nodeIds.Contains(n.Id));
            Edges.RemoveAll(e => nodeIds.Contains(e.Source) || nodeIds.Contains(e.Target));
        }

        if (edgeIds.Count > 0)
        {
            Edges.RemoveAll(e => edgeIds.Contains(e.Id));
        }

        _indexDirty = true;
        _edgeIndexDirty = true;
        // Deleting a connection's source node or the edge being reconnected would otherwise leave
        // the drag pointing at nothing.
        EndConnectionIfOrphaned();

        Commit(BlowChangeKind.Removed, "delete",
            null, null, nodeList, removedEdges, BlowChangeOrigin.Api, HistoryAction.Record);
        // The deletion is committed to history before any event runs, so handlers see the graph
        // already changed.
        await NotifySelectionChangedAsync();
        await RaiseDeleteEventsAsync(nodeList, removedEdges);
        await RaiseNodesChangedAsync();
        await RaiseEdgesChangedAsync();
        StateHasChanged();
    }

    // ===== Aligning and equalizing spacing =====

    /// <summary>
    /// Aligns the selected nodes' bounding boxes to the given edge, as one undo step.
    /// </summary>
    public async Task AlignSelectionAsync(BlowAlignEdge edge)
    {
        var moved = BlowAlign.Align(SelectedDraggableNodes(), edge, NodeOrigin);
        await AfterNodesMovedAsync(moved, "align");
    }

    /// <summary>
    /// Distributes the selected nodes along one axis, as one undo step. horizontal spaces along the x-axis; otherwise
    /// along the y-axis.
    /// </summary>
    public async Task DistributeSelectionAsync(bool horizontal, double? gap = null)
    {
        var moved = BlowAlign.Distribute(SelectedDraggableNodes(), horizontal, NodeOrigin, gap);
        await AfterNodesMovedAsync(moved, "distribute");
    }

    private List<BlowNode> SelectedDraggableNodes()
    {
        if (!NodesDraggable)
        {
            return [];
        }

        // Layout is computed first so the visibility check and alignment read current bounds.
        ComputeLayout();
        return Nodes.Where(n => n.Selected && IsShown(n)).ToList();
    }

    private async Task AfterNodesMovedAsync(IReadOnlyList<BlowNode> moved, string label)
    {
        if (moved.Count == 0)
        {
            return;
        }

        foreach (var node in moved)
        {
            // Each moved node is clamped to its extent and its parent grown to fit before the undo
            // step is taken, so undo restores the positions as they stood before the move.
            node.Position = ClampNodePosition(node, node.Position);
            ExpandParentFor(node);
        }

        _needsMeasure = true;
        Commit(BlowChangeKind.Moved, label, moved, null, null, null, BlowChangeOrigin.Api, HistoryAction.Record);
        Announce(AriaLabels.NodesMoved(moved.Count));
        await RaiseNodesChangedAsync();
        StateHasChanged();
    }

    // ===== Keyboard access for ports =====
    //
    // The keyboard alternative to drag-to-connect: focus a node and press the connection key to start a connection,
    // then choose a target port. The start and target are the connection session's own state throughout, so the flow
    // that follows is the one a drag uses.

    /// <summary>
    /// Whether the keyboard alternative to drag-to-connect is active.
    /// </summary>
    private bool KeyboardConnections => !DisableKeyboardA11y && NodesConnectable && !string.IsNullOrEmpty(ConnectionKey);

    /// <summary>
    /// The connection key upper-cased for announcement, or empty — so the instructions below read without a second
    /// null branch where this is already known to be set.
    /// </summary>
    private string ConnectionKeyName => ConnectionKey is { Length: 1 } key ? key.ToUpperInvariant() : ConnectionKey ?? "";

    // The node's description. The keyboard connection clause is added only while keyboard connections are on.
    private string NodeInstructionsText => KeyboardConnections
        ? $"{AriaLabels.NodeInstructions} {AriaLabels.KeyboardConnectionInstructions(ConnectionKeyName)}"
        : AriaLabels.NodeInstructions;

    private static List<BlowHandleBounds> PortsOf(BlowNode node)
    {
        // Sources before targets, then top to bottom, then left to right.
        return node.Handles.Values
            .OrderBy(h => h.Type == BlowHandleType.Target ? 1 : 0)
            .ThenBy(h => h.OffsetY)
            .ThenBy(h => h.OffsetX)
            .ToList();
    }

    /// <summary>
    /// An empty handle id is treated as the same as none.
    /// </summary>
    private static string? HandleIdOf(BlowHandleBounds handle) => string.IsNullOrEmpty(handle.HandleId) ? null : handle.HandleId;

    private static string? PortLabel(BlowNode node, BlowHandleBounds handle)
        => node.FindPort(handle.Type, HandleIdOf(handle))?.Label is { } label && !string.IsNullOrWhiteSpace(label)
            ? label
            : HandleIdOf(handle);

    /// <summary>
    /// Returns −1 when the handle is not found; the callers add 1 to it, which then starts from the
    /// first port.
    /// </summary>
    private static int IndexOfPort(List<BlowHandleBounds> ports, string? handleId, BlowHandleType type)
        => ports.FindIndex(p => p.Type == type && HandleIdOf(p) == handleId);

    /// <summary>
    /// Starts a keyboard connection at the given node's first connectable port on an idle canvas. While a keyboard
    /// connection is in progress, a press on another node targets its next port; a press on the node the connection
    /// began at restarts it from that node's next port, or clears the target when an edge is being reconnected.
    /// </summary>
    private async Task OnNodeConnectKey(BlowNode node)
    {
        if (!KeyboardConnections || !await ShouldHandleKeyAsync())
        {
            return;
        }

        if (_keyboardConnecting)
        {
            if (node.Id != _connSource.NodeId)
            {
                // When this node's port is already being aimed at, the search moves on to the port
                // after it, so pressing the key again steps through the node's ports.
                TargetKeyboardConnection(
                    node,
                    after: _connHover is { } hover && hover.Item1 == node.Id ? (hover.Item2, hover.Item3) : null);
            }
            // Back on the node the connection began at: start again from its next port, unless an edge is being
            // reconnected.
            else if (_reconnectEdge is null)
            {
                // The handle id here may be null, since an unnamed handle is kept as null; the
                // null-forgiving operator only silences the compiler.
                StartKeyboardConnection(node, (_connSource.HandleId!, _connSource.Type));
            }
            else
            {
                ClearKeyboardTarget();
            }
            return;
        }

        if (_connecting)
        {
            // A drag-started connection is left alone; the key does not take it over.
            return;
        }

        StartKeyboardConnection(node, after: null);
    }

    /// <summary>
    /// Starts at the node's first port after the given one, wrapping after its last, that the connection session
    /// accepts as a source.
    /// </summary>
    private void StartKeyboardConnection(BlowNode node, (string? HandleId, BlowHandleType Type)? after)
    {
        var ports = PortsOf(node);
        var startAt = after is not null ? IndexOfPort(ports, after.Value.HandleId, after.Value.Type) + 1 : 0;

        for (var step = 0; step < ports.Count; step++)
        {
            var port = ports[(startAt + step) % ports.Count];
            if (!CanStartConnection(node.Id, HandleIdOf(port), port.Type))
            {
                continue;
            }

            if (_connecting)
            {
                // An earlier connection is ended, raising its end event, before a new one starts,
                // so two sessions never overlap.
                RaiseConnectionEnd(TakeConnectionEnd());
            }

            StartConnection(node.Id, HandleIdOf(port), port.Type, port.Position);

            // StartConnection may refuse a port, for example through its own checks; the loop then
            // moves on to the next port instead of giving up.
            if (!_connecting)
            {
                continue;                  // the connection did not start; try the next port
            }

            _keyboardConnecting = true;
            Announce(AriaLabels.KeyboardConnectionStarted(NameOf(node), PortLabel(node, port)!, ConnectionKeyName));
            return;
        }

        // A restart that found no other port keeps the connection already running, so
        // "unavailable" is announced only when nothing is in progress.
        if (!_keyboardConnecting)
        {
            Announce(AriaLabels.KeyboardConnectionUnavailable(NameOf(node)));
        }
    }

    /// <summary>
    /// Targets the node's port after the given one, wrapping, or the same one when stay is set. When that port
    /// rejects the connection, the first port from there that accepts it is targeted instead; when none does, the
    /// rejection is announced.
    /// </summary>
    private void TargetKeyboardConnection(BlowNode node, (string? HandleId, BlowHandleType Type)? after, bool stay = false)
    {
        if (!_keyboardConnecting)
        {
            return;
        }

        // A delete or external change while the connection is targeting may have removed its source or, for a
        // reconnection, the edge it's detaching.
        if (EndConnectionIfOrphaned())
        {
            return;
        }

        // Deletes and other external mutations between keystrokes must not strand the connection on dead ports or
        // report acceptance that releasing elsewhere would reverse.
        RefreshConnectionSession();

        // Every port but the one the connection began at; in strict mode only ports of the opposite type.
        var ports = PortsOf(node)
            .Where(p => node.Id != _connSource.NodeId || p.Type != _connSource.Type || HandleIdOf(p) != _connSource.HandleId)
            .Where(p => ConnectionMode == BlowConnectionMode.Loose || p.Type != _connSource.Type)
            .ToList();

        if (ports.Count == 0)
        {
            ClearKeyboardTarget();
            Announce(AriaLabels.ConnectionRejected(BlowConnectionRejection.NotConnectable));
            return;
        }

        var from = after is not null ? IndexOfPort(ports, after.Value.HandleId, after.Value.Type) : -1;
        // When the previous port is gone from the list, from is −1 and the search starts from the
        // first port.
        var startAt = after is not null ? Math.Max(0, from + (stay ? 0 : 1)) : 0;

        var candidate = ports[startAt % ports.Count];
        var check = HoverCheck(node.Id, HandleIdOf(candidate), candidate.Type);

        // A port stayed on is kept even when it rejects the connection.
        var onConnectedPort = stay && from >= 0;

        // Otherwise move on to the first port from there that accepts the connection.
        for (var step = 0; !onConnectedPort && step < ports.Count && !check.IsValid; step++)
        {
            var next = ports[(startAt + step) % ports.Count];
            var nextCheck = HoverCheck(node.Id, HandleIdOf(next), next.Type);
            if (nextCheck.IsValid)
            {
                candidate = next;
                check = nextCheck;
            }
        }

        var (anchorX, anchorY, _) = ResolveAnchor(node, candidate.Type, HandleIdOf(candidate), candidate.Position);
        SetKeyboardEnd(new BlowXYPosition(anchorX, anchorY));
        _connHover = (node.Id, HandleIdOf(candidate), candidate.Type);
        // The aim validity set here is what releasing the keyboard connection will trust, so it
        // must agree with the check that was announced.
        _keyboardAimValid = check.IsValid;

        NotifyConnectionChange();
        Announce(check.IsValid
            ? AriaLabels.KeyboardConnectionTarget(NameOf(node), PortLabel(node, candidate)!)
            : AriaLabels.ConnectionRejected(check.Rejection));

        StateHasChanged();
    }

    /// <summary>
    /// Cancels the connection and returns true when it can no longer stand: the source node or the edge being
    /// reconnected has been removed by a delete or an external mutation.
    /// </summary>
    private bool EndConnectionIfOrphaned()
    {
        if (!_connecting)
        {
            return false;
        }

        var sourceGone = !Index.ContainsKey(_connSource.NodeId);
        // The edge is compared by reference: an edge replaced under the same id counts as gone,
        // since the session holds the old object.
        var edgeGone = _reconnectEdge is { } reconnect
            && !ReferenceEquals(EdgeIndex.GetValueOrDefault(reconnect.Id), reconnect);

        if (!sourceGone && !edgeGone)
        {
            return false;
        }

        _connEndValid = false;
        // The rejection is set before the cancel so the end event reports a missing node instead
        // of an ordinary cancel.
        _connRejection = BlowConnectionRejection.MissingNode;
        CancelConnection();
        return true;
    }

    /// <summary>
    /// Moves the connection's source to the edge's current endpoint on the side the connection started from, when
    /// an external mutation has changed that endpoint.
    /// </summary>
    private void FollowStayingEnd(BlowEdge edge)
    {
        var endpoint = _connSource.Type == BlowHandleType.Source ? edge.Source : edge.Target;
        var handle = _connSource.Type == BlowHandleType.Source ? edge.SourceHandle : edge.TargetHandle;

        if (endpoint == _connSource.NodeId && handle == _connSource.HandleId)
        {
            return;
        }

        // An endpoint on a node that isn't in the graph leaves the pose where it was.
        if (!Index.TryGetValue(endpoint, out var node))
        {
            return;
        }

        var position = _connSource.Type == BlowHandleType.Source ? node.SourcePosition : node.TargetPosition;
        var (anchorX, anchorY, anchorPosition) = ResolveAnchor(node, _connSource.Type, handle, position);
        // The source moves to where that end now attaches, so the preview line follows it.
        _connSource = new ConnectionSource(endpoint, handle, _connSource.Type, anchorPosition, new BlowXYPosition(anchorX, anchorY));
    }

    /// <summary>
    /// The screen reader text for giving up on an in-progress keyboard connection or reconnection, or null when no
    /// keyboard connection is in progress.
    /// </summary>
    private string? KeyboardCancelledText => !_keyboardConnecting
        ? null
        : _reconnectEdge is not null
            ? AriaLabels.KeyboardReconnectionCancelled
            : AriaLabels.KeyboardConnectionCancelled;

    /// <summary>
    /// Abandons an in-progress keyboard connection and announces so. A no-op when none is in progress.
    /// </summary>
    private void AbandonKeyboardConnection()
    {
        if (KeyboardCancelledText is not { } message)
        {
            return;
        }

        RaiseConnectionEnd(TakeConnectionEnd());
        Announce(message);
        RenderOverlay();
    }

    /// <summary>
    /// Points the keyboard end at a flow position, keeping the client point the link preview reads in step with it.
    /// </summary>
    private void SetKeyboardEnd(BlowXYPosition flow)
    {
        _connEnd = flow;
        // The client point is derived from the current viewport, so a pan or zoom while targeting
        // needs it set again.
        var screen = FlowToScreenPosition(flow);
        _connEndClientX = screen.X;
        _connEndClientY = screen.Y;
    }

    /// <summary>
    /// Stops targeting any port: the end returns to the source.
    /// </summary>
    private void ClearKeyboardTarget()
    {
        _connHover = null;
        SetKeyboardEnd(_connSource.Anchor);
        _keyboardAimValid = false;
        NotifyConnectionChange();
        StateHasChanged();
    }
}
