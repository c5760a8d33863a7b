using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

public partial class BlowCanvas
{
    /// <summary>
    /// Removes the selected (and deletable) nodes and edges. Edges attached to a removed node are removed
    /// too, so the graph never holds a dangling edge.
    /// </summary>
    private async Task DeleteSelectionAsync(string label, BlowChangeOrigin origin)
    {
        // Deleting a node deletes the nodes it contains too.
        var nodesToDelete = WithDescendants([.. Nodes.Where(n => n.Selected && n.Deletable)]);
        // Edges are picked by their own selection only; the edges attached to a deleted node are
        // added further down, so the veto callback sees them too.
        var edgesToDelete = Edges.Where(ed => ed.Selected && ed.Deletable).ToList();
        if (nodesToDelete.Count == 0 && edgesToDelete.Count == 0)
        {
            return;
        }

        // Ids go into sets so each node and edge test below is a lookup rather than a scan, even
        // when many nodes are deleted.
        var removedNodes = nodesToDelete.Select(n => n.Id).ToHashSet();
        var selectedEdgeIds = edgesToDelete.Select(e => e.Id).ToHashSet();
        // This list is the full set the veto and the events see: the selected edges plus every
        // edge touching a removed node, each listed once even when it matches both ways.
        var removedEdges = Edges
            .Where(ed => selectedEdgeIds.Contains(ed.Id) || removedNodes.Contains(ed.Source) || removedNodes.Contains(ed.Target))
            .ToList();

        // A veto keeps the elements.
        if (OnBeforeDelete is not null && !OnBeforeDelete(nodesToDelete, removedEdges))
        {
            return;
        }

        // The nodes go before the edges that point at them. Both removals run before anything is
        // reported, so no handler can observe an edge whose end is already gone.
        if (removedNodes.Count > 0)
        {
            Nodes.RemoveAll(n => removedNodes.Contains(n.Id));
            Edges.RemoveAll(ed => removedNodes.Contains(ed.Source) || removedNodes.Contains(ed.Target));
        }
        // Selected edges between surviving nodes are removed here. An edge already removed with
        // its node is simply not found again.
        Edges.RemoveAll(ed => selectedEdgeIds.Contains(ed.Id));
        // Both lookups are marked stale because ids were removed from both lists. Reading Index or
        // EdgeIndex afterwards could otherwise return a deleted element.
        _indexDirty = true;
        _edgeIndexDirty = true;
        // A drag that began on a removed node would otherwise keep pointing at a node the graph no
        // longer holds.
        EndConnectionIfOrphaned();
        // The change is committed before any host callback runs, so a handler that reads the
        // history already sees the deletion.
        Commit(BlowChangeKind.Removed, label, null, null, nodesToDelete, removedEdges, origin);

        // The selection changes first because deleted elements were selected. The delete events
        // follow, and the list-changed events come last.
        await NotifySelectionChangedAsync();
        Announce(AriaLabels.Deleted(nodesToDelete.Count, removedEdges.Count));
        await RaiseDeleteEventsAsync(nodesToDelete, removedEdges);
        await RaiseNodesChangedAsync();
        await RaiseEdgesChangedAsync();
        StateHasChanged();
    }

    /// <summary>
    /// The result is the given nodes followed by every node with an ancestor among them, in the
    /// order of Nodes. When nothing is added, the same list is returned and no copy is made.
    /// </summary>
    private List<BlowNode> WithDescendants(List<BlowNode> nodes)
    {
        if (nodes.Count == 0)
        {
            return nodes;
        }

        // Each added node joins the set, so a later node whose ancestor was just added is caught
        // in the same pass. This depends on HasAncestorIn following the whole parent chain.
        var doomed = nodes.Select(n => n.Id).ToHashSet();
        List<BlowNode>? expanded = null;
        foreach (var node in Nodes)
        {
            if (doomed.Contains(node.Id) || !HasAncestorIn(node, doomed))
            {
                continue;
            }
            doomed.Add(node.Id);
            (expanded ??= [.. nodes]).Add(node);
        }
        // For example, deleting A where B's parent is A and C's parent is B gives [A, B, C].
        return expanded ?? nodes;
    }

    /// <summary>
    /// The per-kind callbacks first and the combined one last.
    /// </summary>
    private async Task RaiseDeleteEventsAsync(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges)
    {
        // A callback that has no elements of its kind is skipped, and OnDelete fires only when
        // something was actually removed.
        if (nodes.Count > 0 && OnNodesDelete.HasDelegate)
        {
            await OnNodesDelete.InvokeAsync(nodes);
        }
        if (edges.Count > 0 && OnEdgesDelete.HasDelegate)
        {
            await OnEdgesDelete.InvokeAsync(edges);
        }
        if ((nodes.Count > 0 || edges.Count > 0) && OnDelete.HasDelegate)
        {
            await OnDelete.InvokeAsync(new BlowSelectionChange(nodes, edges));
        }
    }

    /// <summary>
    /// Called by a handle when a connection drag starts on it. While dragging, all other connectable
    /// handles light up as targets.
    /// </summary>
    public void StartConnection(string nodeId, string? handleId, BlowHandleType handleType, BlowPosition position)
        => StartConnection(nodeId, handleId, handleType, position, pointerId: -1);

    /// <summary>
    /// As above, recording the pointer whose button drives the drag. The drag is finished on the
    /// pane's own pointer-up, which reports that pointer's button; a drag from a handle therefore
    /// needs the pointer it belongs to so a sibling button releasing cannot end it.
    /// </summary>
    /// <remarks>
    /// A pointer id of <c>-1</c> means the drag is not owned by one pointer — the keyboard path uses
    /// it — so the pane lets the next pointer-up end whatever is in progress instead of capturing a
    /// pointer that could never release it.
    /// </remarks>
    public void StartConnection(string nodeId, string? handleId, BlowHandleType handleType, BlowPosition position, long pointerId)
        => StartConnection(nodeId, handleId, handleType, position, pointerId, clientX: double.NaN, clientY: double.NaN);

    /// <summary>
    /// As above, carrying the client position where the drag began. Without one, the anchor's position
    /// on screen is used.
    /// </summary>
    public void StartConnection(string nodeId, string? handleId, BlowHandleType handleType, BlowPosition position, long pointerId, double clientX, double clientY)
    {
        // A keyboard connection still open is abandoned first.
        AbandonKeyboardConnection();
        // Every piece of drag state stays untouched until the start is accepted, so a refused
        // start leaves any earlier state as it was.
        if (!CanStartConnection(nodeId, handleId, handleType))
        {
            return;
        }

        var node = Index[nodeId];
        // Hover, snap, proximity and rejection left over from an earlier drag must not colour the
        // new one.
        _connHover = null;
        _connSnap = null;
        _connNear = null;
        _connRejection = BlowConnectionRejection.None;
        var (x, y, side) = ResolveAnchor(node, handleType, handleId, position);
        _connSource = new ConnectionSource(nodeId, handleId, handleType, side, new BlowXYPosition(x, y));
        _connEnd = new BlowXYPosition(x, y);
        // NaN means no client position was given. In that case the anchor's flow point is
        // converted to screen coordinates, so the starting point is always a real coordinate.
        if (double.IsNaN(clientX) || double.IsNaN(clientY))
        {
            var origin = FlowToScreenPosition(new BlowXYPosition(x, y));
            clientX = origin.X;
            clientY = origin.Y;
        }
        _connStartClientX = clientX;
        _connStartClientY = clientY;
        _connecting = true;
        // Bumping the version makes any answer still in flight for an earlier drag, such as a
        // hover probe, see a mismatch and drop itself.
        _gestureId++;
        _connectionVersion++;
        _connEndValid = false;
        _connMoved = false;
        _reconnectEdge = null;
        // The session is built only after _connSource and _reconnectEdge are set, because it reads
        // both of them.
        BeginConnectionSession();
        CapturePane(pointerId);
        // The host callback is not awaited, so the start stays synchronous for the handle that
        // calls it. Its failure is reported through SurfaceFailureAsync instead.
        _ = SurfaceFailureAsync(OnConnectStart.InvokeAsync(new BlowConnectionStartInfo(nodeId, handleId, handleType)));
        NotifyConnectionChange();
        // The first frame needs the pane's origin to convert positions.
        _ = SurfaceFailureAsync(RefreshPaneRectAsync());
        // With click-to-connect, a drag owned by a pointer asks which handle that pointer is over.
        _probeConnectionHover = ConnectOnClick && pointerId >= 0;
        // A keyboard start passes -1, so it never probes.
        StateHasChanged();
    }

    /// <summary>
    /// Asks which handle the dragging pointer is over, for a click-to-connect.
    /// </summary>
    /// <remarks>
    /// The answer arrives a round trip later. It is discarded once anything else has ended the drag or
    /// a hovered handle is already known.
    /// </remarks>
    private async Task ProbeConnectionHoverAsync()
    {
        // The version is captured before the await. If the drag ended or a new one began during
        // the round trip, the two no longer match.
        var version = _connectionVersion;
        BlowHandleHit? hit;
        try
        {
            hit = await _interop.HoveredHandleAsync(_paneRef);
        }
        catch (Exception exception) when (IsInteropTeardown(exception) || exception is Microsoft.JSInterop.JSException)
        {
            return;
        }

        // A hover already reported by a handle takes precedence over the probed one.
        if (_disposed || !_connecting || _keyboardConnecting || _connectionVersion != version || _connHover is not null)
        {
            return;
        }

        // A missing hit or an empty node id means the pointer is over no handle.
        if (hit?.NodeId is not { Length: > 0 } node)
        {
            return;
        }

        // Any type string other than "target" is read as a source handle.
        var handleType = hit.HandleType == "target" ? BlowHandleType.Target : BlowHandleType.Source;
        // An empty handle id is turned into null so it matches the default handle in the
        // comparisons that follow.
        var handleId = string.IsNullOrEmpty(hit.HandleId) ? null : hit.HandleId;
        // The handle the drag began on is not a target.
        if (IsConnectionSource(node, handleId, handleType))
        {
            return;
        }

        SetConnectionHover(node, handleId, handleType, isOver: true);
    }

    /// <summary>
    /// Grips the end of <paramref name="edge"/> at <paramref name="movingEnd"/> and begins moving it.
    /// </summary>
    private void StartReconnect(BlowEdge edge, BlowHandleType movingEnd, PointerEventArgs e)
    {
        // Only the primary button reconnects, and only where reconnection is allowed.
        if (e.Button != 0 || !EdgesReconnectable || !edge.Reconnectable)
        {
            return;
        }

        // The press is routed through the ordinary pointer-press handling before the reconnect
        // takes over the gesture.
        OnPointerPress(null);
        BeginReconnect(edge, movingEnd, ScreenToFlow(e), e.ClientX, e.ClientY, e.PointerId);
    }

    /// <summary>
    /// Begins moving <paramref name="edge"/>'s <paramref name="movingEnd"/>, holding its other end as
    /// where the connection began. Shared by the pointer and the keyboard.
    /// </summary>
    private bool BeginReconnect(BlowEdge edge, BlowHandleType movingEnd, BlowXYPosition end, double clientX, double clientY, long? pointerId = null)
    {
        _connHover = null;
        _connSnap = null;
        _connNear = null;
        _connRejection = BlowConnectionRejection.None;

        // The end that stays put becomes the source of the drag. Moving the target keeps the
        // edge's source, and moving the source keeps its target.
        var source = movingEnd == BlowHandleType.Target ? edge.Source : edge.Target;
        var fixedHandle = movingEnd == BlowHandleType.Target ? edge.SourceHandle : edge.TargetHandle;
        // An edge whose fixed node is no longer in the graph cannot be reconnected, and nothing is
        // changed in that case.
        if (!Index.TryGetValue(source, out var fixedNode))
        {
            return false;
        }

        var side = movingEnd == BlowHandleType.Target ? fixedNode.SourcePosition : fixedNode.TargetPosition;
        // The fixed end's handle type is the opposite of the end being moved.
        var type = movingEnd == BlowHandleType.Target ? BlowHandleType.Source : BlowHandleType.Target;
        var (x, y, anchorSide) = ResolveAnchor(fixedNode, type, fixedHandle, side);
        _connSource = new ConnectionSource(fixedNode.Id, fixedHandle, type, anchorSide, new BlowXYPosition(x, y));
        _connEnd = end;
        _connEndClientX = clientX;
        _connEndClientY = clientY;
        _connecting = true;
        _gestureId++;
        _connectionVersion++;
        _connEndValid = false;
        // A pointer grip counts as already moved, so releasing it without dragging still ends the
        // reconnection. The keyboard path starts as unmoved.
        _connMoved = pointerId is not null;
        _reconnectEdge = edge;
        BeginConnectionSession();
        if (pointerId is { } owner)
        {
            CapturePane(owner);
        }
        _ = SurfaceFailureAsync(OnReconnectStart.InvokeAsync(new BlowEdgeReconnectStart(edge, movingEnd)));
        _ = SurfaceFailureAsync(OnConnectStart.InvokeAsync(new BlowConnectionStartInfo(fixedNode.Id, fixedHandle, type)));
        NotifyConnectionChange();
        if (pointerId is { } grip)
        {
            MarkGestureStart(StaleGesture.Reconnect, grip);
        }
        else
        {
            _staleGestureStart = null;
        }
        // The pane rect is refreshed here only when no stale-gesture start was recorded.
        if (_staleGestureStart is null)
        {
            _ = SurfaceFailureAsync(RefreshPaneRectAsync());
        }
        StateHasChanged();
        return true;
    }

    /// <summary>
    /// The source and target points of <paramref name="edge"/>, where its handles are on the canvas.
    /// </summary>
    private (BlowXYPosition Source, BlowXYPosition Target) GetEdgeEndpoints(BlowEdge edge)
    {
        var context = GetEdgeContext(edge);
        return (context.Source, context.Target);
    }

    /// <summary>
    /// Called by a handle when the pointer releases over it while a connection is being dragged.
    /// </summary>
    public void CompleteConnection(string nodeId, string? handleId, BlowHandleType handleType)
    {
        if (!_connecting)
        {
            return;
        }
        // The drop records the drag's start end as it was held when the drag began.
        // RecheckConnection may replace it for a reconnection.
        var drop = new ConnectionDrop(_connSource.NodeId, _connSource.HandleId, _connSource.Type,
            nodeId, handleId, handleType);
        // The drop is checked again against the graph as it is now, because the graph may have
        // changed since the hover check passed.
        var connection = RecheckConnection(drop, _reconnectEdge, out var resolved);
        if (!connection.IsValid)
        {
            _connEndValid = false;
            _connRejection = connection.Rejection;
            CancelConnection();
            return;
        }

        // A description from the check is preferred, since it reflects a re-read start end.
        var described = resolved ?? DescribeConnection(nodeId, handleId, handleType);
        var existing = _reconnectEdge;
        if (OnBeforeConnect is null)
        {
            ApplyConnection(described, existing);
            _connEndValid = true;
            _reconnectRewired = existing is not null;
            CancelConnection();
            return;
        }

        // When the host must confirm, the drag state is cleared before the asynchronous
        // confirmation. A new drag can then start while the answer is pending without mixing the
        // two.
        var end = TakeConnectionEnd();
        StateHasChanged();
        _ = SurfaceFailureAsync(FinishConnectionAsync(described, drop, existing, end));
    }

    private async Task SurfaceFailureAsync(Task work)
    {
        try
        {
            await work;
        }
        catch (Exception exception) when (!_disposed)
        {
            await DispatchExceptionAsync(exception);
        }
    }

    /// <summary>
    /// Rebuilds the connection from the current graph. The other end is re-read where the drag began;
    /// the moved end is taken as it is, so a newly occupied handle is caught by the rule that decides it.
    /// </summary>
    private BlowConnectionCheck RecheckConnection(ConnectionDrop drop, BlowEdge? reconnecting, out BlowConnection? connection)
    {
        connection = null;
        if (!NodesConnectable)
        {
            return new BlowConnectionCheck(BlowConnectionRejection.NotConnectable);
        }

        if (reconnecting is not null)
        {
            // An edge removed during the drag is reported as missing, the same as a missing node.
            if (!Edges.Contains(reconnecting))
            {
                return new BlowConnectionCheck(BlowConnectionRejection.MissingNode);
            }
            if (!EdgesReconnectable || !reconnecting.Reconnectable)
            {
                return new BlowConnectionCheck(BlowConnectionRejection.NotConnectable);
            }

            // Re-read the end the drag began on from the edge as it is now.
            drop = drop.FromType == BlowHandleType.Target
                ? drop with { FromNode = reconnecting.Target, FromHandle = reconnecting.TargetHandle }
                : drop with { FromNode = reconnecting.Source, FromHandle = reconnecting.SourceHandle };
            if (!Index.ContainsKey(drop.FromNode))
            {
                return new BlowConnectionCheck(BlowConnectionRejection.MissingNode);
            }
        }

        // A fresh session is built from the current graph rather than reusing _connSession, which
        // was captured when the drag began.
        var session = BlowConnectionRules.Begin(new BlowGraphIndex(Nodes, Edges),
            drop.FromNode, drop.FromHandle, drop.FromType, ConnectionPolicy(), reconnecting);
        var check = session.Check(drop.ToNode, drop.ToHandle, drop.ToType);
        if (!check.IsValid)
        {
            return check;
        }

        var described = session.Describe(drop.ToNode, drop.ToHandle, drop.ToType);
        // The rule on the handle under the drop runs first, then the rule on the handle the drag
        // began on. Either one can reject the connection.
        var target = HandleFor(drop.ToNode, drop.ToType, drop.ToHandle)?.IsValidConnection;
        if (target is not null && !target(described))
        {
            return new BlowConnectionCheck(BlowConnectionRejection.RejectedByRule);
        }

        // The end the drag began on keeps its own rule.
        var assigned = HandleFor(drop.FromNode, drop.FromType, drop.FromHandle)?.IsValidConnection;
        if (assigned is not null && !assigned(described))
        {
            return new BlowConnectionCheck(BlowConnectionRejection.RejectedByRule);
        }

        connection = described;
        return check;
    }

    /// <summary>
    /// Adds the confirmed connection to the graph, or moves <paramref name="reconnecting"/> to it.
    /// </summary>
    private void ApplyConnection(BlowConnection connection, BlowEdge? reconnecting)
    {
        if (reconnecting is not null)
        {
            // The reconnected edge is changed in place, so its id and other properties stay the
            // same.
            var moved = reconnecting;
            moved.Source = connection.Source;
            moved.SourceHandle = connection.SourceHandle;
            moved.Target = connection.Target;
            moved.TargetHandle = connection.TargetHandle;
            // A remeasure is requested because the edge's ends have moved.
            _needsMeasure = true;
            Commit(BlowChangeKind.Reconnected, "reconnect", null, [moved], null, null, BlowChangeOrigin.User);
            Announce(AriaLabels.Reconnected(NameOf(moved.Source), NameOf(moved.Target)));
            _ = SurfaceFailureAsync(OnReconnect.InvokeAsync(new BlowEdgeReconnect(moved, connection)));
            _ = SurfaceFailureAsync(RaiseEdgesChangedAsync());
            return;
        }

        // When the base id is taken, suffixes are tried from 2 upward. For example, with "e1" and
        // "e1-2" already used, the new edge gets "e1-3".
        var baseId = BlowGraphUtils.BuildEdgeId(connection);
        var id = baseId;
        if (EdgeIndex.ContainsKey(id))
        {
            var suffix = 2;
            while (EdgeIndex.ContainsKey($"{baseId}-{suffix}"))
            {
                suffix++;
            }
            id = $"{baseId}-{suffix}";
        }

        var edge = new BlowEdge
        {
            Id = id,
            Source = connection.Source,
            Target = connection.Target,
            SourceHandle = connection.SourceHandle,
            TargetHandle = connection.TargetHandle,
            Type = DefaultEdgeType,
        };
        // Default options are applied after the required fields are set, so they can adjust the
        // edge but the ids were already fixed above.
        DefaultEdgeOptions?.ApplyTo(edge, DefaultEdgeType);
        Edges.Add(edge);
        // Only the edge index is stale here, since no node was added or removed.
        _edgeIndexDirty = true;
        Commit(BlowChangeKind.Connected, "connect", null, [edge], null, null, BlowChangeOrigin.User);
        Announce(AriaLabels.Connected(NameOf(connection.Source), NameOf(connection.Target)));
        _ = SurfaceFailureAsync(OnConnect.InvokeAsync(connection));
        _ = SurfaceFailureAsync(RaiseEdgesChangedAsync());
        NotifyHandlesConnected(connection);
    }

    /// <summary>
    /// The node's displayed name, for messages that turn a drop back into a description.
    /// </summary>
    private string NameOf(string nodeId)
        => Index.TryGetValue(nodeId, out var node) ? NameOf(node) : nodeId;

    /// <summary>
    /// Lets each node with a <see cref="BlowHandle"/> on a connection end see it attached.
    /// </summary>
    private void NotifyHandlesConnected(BlowConnection connection)
    {
        if (_handles.Count == 0)
        {
            return;
        }
        // A null end on the connection, or a handle with no callback, is skipped.
        if (connection.Source is { } sourceNode
            && HandleFor(sourceNode, BlowHandleType.Source, connection.SourceHandle) is { OnConnect.HasDelegate: true } source)
        {
            _ = SurfaceFailureAsync(source.OnConnect.InvokeAsync(connection));
        }
        if (connection.Target is { } targetNode
            && HandleFor(targetNode, BlowHandleType.Target, connection.TargetHandle) is { OnConnect.HasDelegate: true } target)
        {
            _ = SurfaceFailureAsync(target.OnConnect.InvokeAsync(connection));
        }
    }

    /// <summary>
    /// Attaches the connection's nearest in-range compatible handle.
    /// </summary>
    /// <returns><c>true</c> when a connection was made.</returns>
    private bool TryCompleteByProximity()
    {
        var (valid, listed) = ClosestHandles();
        if (valid is { } match)
        {
            CompleteConnection(match.NodeId, match.HandleId, match.Type);
            return true;
        }
        // An unusable handle nearby names why nothing connected, unless a reason is already set.
        if (_connRejection == BlowConnectionRejection.None && listed is { } near)
        {
            _connRejection = near.Reason;
        }
        return false;
    }

    /// <summary>
    /// The compatible handle nearest the connection end within the connection radius, and failing
    /// that, the nearest unusable one with the reason it cannot be used.
    /// </summary>
    private ((string NodeId, string? HandleId, BlowHandleType Type)? Valid,
        (string NodeId, string? HandleId, BlowHandleType Type, BlowConnectionRejection Reason)? Listed) ClosestHandles()
    {
        // A radius of zero or less turns off proximity connecting altogether.
        if (ConnectionRadius <= 0)
        {
            return (null, null);
        }
        // The radius is given in screen pixels and converted to flow units. For example, 20 pixels
        // at a zoom of 2 reaches 10 flow units.
        var limit = ConnectionRadius / _viewport.Zoom;
        var bestDistance = double.MaxValue;
        var reportDistance = double.MaxValue;
        (string NodeId, string? HandleId, BlowHandleType Type)? valid = null;
        (string NodeId, string? HandleId, BlowHandleType Type, BlowConnectionRejection Reason)? listed = null;

        foreach (var node in Nodes)
        {
            if (!IsShown(node) || !node.Connectable)
            {
                continue;
            }
            foreach (var (_, bounds) in node.Handles)
            {
                if (!bounds.ConnectableEnd)
                {
                    continue;
                }
                var x = node.AbsolutePosition.X + bounds.OffsetX;
                var y = node.AbsolutePosition.Y + bounds.OffsetY;
                var dx = x - _connEnd.X;
                var dy = y - _connEnd.Y;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance > limit)
                {
                    continue;
                }
                // A handle that cannot improve either result is skipped before the more costly
                // connection check runs.
                if (distance >= bestDistance && distance >= reportDistance)
                {
                    continue;
                }
                var id = string.IsNullOrEmpty(bounds.HandleId) ? (string?)null : bounds.HandleId;
                if (IsConnectionSource(node.Id, id, bounds.Type))
                {
                    continue;
                }
                var rejection = CheckConnection(node.Id, id, bounds.Type);
                if (rejection.IsValid)
                {
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        valid = (node.Id, id, bounds.Type);
                    }
                }
                else if (distance < reportDistance)
                {
                    reportDistance = distance;
                    listed = (node.Id, id, bounds.Type, rejection.Rejection);
                }
            }
        }
        // A rejection reason is reported only when no valid handle was found.
        return (valid, valid is null ? listed : null);
    }

    /// <summary>
    /// Ends the connection in progress and reports how it ended: <c>reconnectEnd</c> for a
    /// reconnection, then <c>connectEnd</c>.
    /// </summary>
    private void CancelConnection()
    {
        // The state is cleared before the handlers run, so a handler that begins a new connection
        // does not collide with this one.
        var end = TakeConnectionEnd();
        RaiseConnectionEnd(end);
        StateHasChanged();
    }

    /// <summary>
    /// Captures what is needed to report the connection that just ended, and clears the state it
    /// came from. Clearing it first is what lets anything the handlers do begin a fresh connection
    /// without the two being confused.
    /// </summary>
    private ConnectionEnd TakeConnectionEnd()
    {
        var end = new ConnectionEnd(
            new BlowConnectionStartInfo(_connSource.NodeId, _connSource.HandleId, _connSource.Type),
            _connEnd, _connEndClientX, _connEndClientY, _connEndValid, _connDropping, _reconnectEdge,
            _reconnectRewired,
            _connEndValid ? BlowConnectionRejection.None : _connRejection);

        // The version bump invalidates any hover probe that is still pending.
        _connecting = false;
        _keyboardConnecting = false;
        _keyboardAimValid = false;
        _connectionVersion++;
        _connMoved = false;
        _connDropping = false;
        _connHover = null;
        _connSnap = null;
        _connNear = null;
        _connRejection = BlowConnectionRejection.None;
        _connEndValid = false;
        _connSession = null;
        _reconnectEdge = null;
        _reconnectRewired = false;
        NotifyConnectionChange();
        return end;
    }

    /// <summary>
    /// Reports how a connection attempt ended. Runs after state cleanup and never surfaces
    /// handler failures while disposal may already have begun.
    /// </summary>
    private void RaiseConnectionEnd(ConnectionEnd end)
    {
        if (end.Rejection != BlowConnectionRejection.None)
        {
            Announce(AriaLabels.ConnectionRejected(end.Rejection));
        }

        if (end.Reconnected is { } reconnect && OnReconnectEnd.HasDelegate)
        {
            // The start recorded here is the end that stayed fixed, so the moved end is the
            // opposite type.
            var movedEnd = end.Start.HandleType == BlowHandleType.Target
                ? BlowHandleType.Source
                : BlowHandleType.Target;
            _ = SurfaceFailureAsync(OnReconnectEnd.InvokeAsync(new BlowEdgeReconnectEnd(reconnect, movedEnd, end.Rewired)));
        }

        _ = SurfaceFailureAsync(OnConnectEnd.InvokeAsync(new BlowConnectEndInfo(end.Start, end.FlowPosition, end.ClientX, end.ClientY, end.Valid)
        {
            IsDropped = end.Dropped,
            IsReconnect = end.Reconnected is not null,
            Rejection = end.Rejection,
        }));
    }

    public void SetConnectionHover(string nodeId, string handleId, BlowHandleType handleType, bool isOver)
    {
        // During a keyboard connection the pointer hover is ignored, because the keyboard sets the
        // aim itself.
        if (!_connecting || _keyboardConnecting)
        {
            return;
        }
        _connHover = isOver ? (nodeId, handleId, handleType) : null;
        NotifyConnectionChange();
    }

    /// <summary>
    /// The check a hovered handle runs, on top of the compatibility check: an end no drag or selection
    /// can use reports <see cref="BlowConnectionRejection.NotConnectable"/> rather than a duplicate or
    /// a cycle.
    /// </summary>
    private BlowConnectionCheck HoverCheck(string nodeId, string? handleId, BlowHandleType handleType)
    {
        if (Index.TryGetValue(nodeId, out var node)
            && node.Handles.TryGetValue(BlowHandleBounds.Key(handleType, handleId), out var bounds)
            && !bounds.ConnectableEnd)
        {
            return new BlowConnectionCheck(BlowConnectionRejection.NotConnectable);
        }
        return CheckConnection(nodeId, handleId, handleType);
    }

    public bool IsConnectionSource(string nodeId, string? handleId, BlowHandleType handleType)
        => _connecting && _connSource.NodeId == nodeId && _connSource.HandleId == handleId && _connSource.Type == handleType;

    public bool IsValidConnectionTarget(string nodeId, string? handleId, BlowHandleType handleType)
        => CheckConnection(nodeId, handleId, handleType).IsValid;

    /// <summary>
    /// Whether the given handle can end the connection being dragged, and if not, why.
    /// </summary>
    public BlowConnectionCheck CheckConnection(string nodeId, string? handleId, BlowHandleType handleType)
    {
        var session = _connSession;
        // With no active drag or no session, every handle reports NotConnectable.
        if (!_connecting || !NodesConnectable || session is null)
        {
            return new BlowConnectionCheck(BlowConnectionRejection.NotConnectable);
        }

        var connection = session.Check(nodeId, handleId, handleType);
        if (!connection.IsValid)
        {
            return connection;
        }

        // The candidate carries both ends: the target and its partner.
        var described = session.Describe(nodeId, handleId, handleType);

        // A caller-defined rule names neither what it rejected nor why.
        var target = HandleFor(nodeId, handleType, handleId)?.IsValidConnection;
        if (target is not null && !target(described))
        {
            return new BlowConnectionCheck(BlowConnectionRejection.RejectedByRule);
        }

        // The rule of the handle the drag began on is asked too.
        var assigned = HandleFor(_connSource.NodeId, _connSource.Type, _connSource.HandleId)?.IsValidConnection;
        if (assigned is not null && !assigned(described))
        {
            return new BlowConnectionCheck(BlowConnectionRejection.RejectedByRule);
        }

        return connection;
    }

    /// <summary>
    /// Builds a proposed connection from the current drag, endpoints ordered by direction.
    /// </summary>
    public BlowConnection DescribeConnection(string nodeId, string? handleId, BlowHandleType handleType)
        => _connSource.Type == BlowHandleType.Target
            ? new BlowConnection(nodeId, _connSource.NodeId, handleId, _connSource.HandleId)
            : new BlowConnection(_connSource.NodeId, nodeId, _connSource.HandleId, handleId);

    /// <summary>
    /// Starts the drag's connection session: the options, the graph as it is now, and the end being
    /// moved by a reconnection. Called once a drag has enough of its state to resolve the end it began on.
    /// </summary>
    private void BeginConnectionSession()
        => _connSession = BlowConnectionRules.Begin(new BlowGraphIndex(Nodes, Edges),
            _connSource.NodeId, _connSource.HandleId, _connSource.Type, ConnectionPolicy(), _reconnectEdge);

    /// <summary>
    /// Rebuilds the session from the graph as it is now.
    /// </summary>
    private void RefreshConnectionSession()
    {
        // A reconnection follows the end that stays before the session is rebuilt.
        if (_reconnectEdge is { } moving)
        {
            // The session is rebuilt only after the staying end is followed, so it does not
            // describe a stale start.
            FollowStayingEnd(moving);
        }

        BeginConnectionSession();
    }

    private BlowConnectionPolicy ConnectionPolicy() => new()
    {
        Mode = ConnectionMode,
        AllowSelfConnections = AllowSelfConnections,
        PreventDuplicates = PreventDuplicateEdges,
        PreventCycles = PreventCycles,
        // Resolved once: the session does not follow later changes.
        TypeCompatibility = ConnectionTypeCompatibility,
        IsValidConnection = IsValidConnection,
        ResolvePort = ResolvePort,
    };
}
