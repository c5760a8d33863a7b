using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// Render preparation, edge geometry and routing, the floating connection line, and the pane press
/// and node drag gestures of the canvas. The other sides of the canvas are in their own
/// partial-class files.
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    private void PrepareRender()
    {
        // Without a layout change the previous node and edge lists stay valid, unless culling is
        // on, because then a moved viewport can change what is visible.
        var layoutChanged = AdvanceRenderVersions();
        UpdateRenderSettings();
        if (!layoutChanged && !OnlyRenderVisibleElements) return;

        _layerVersion++;
        ComputeLayout();
        _handleCounts = null;
        _renderNodes.Clear();
        _renderEdges.Clear();

        // Until the pane rect is known there is nothing to cull against, so every element is kept.
        var viewRect = !OnlyRenderVisibleElements || _paneRect is null ? (BlowRect?)null : VisibleFlowRect();

        foreach (var node in Nodes)
        {
            // The index keeps only the first node for each id, so a later node with a duplicate id
            // fails the reference check and is never drawn.
            if (_nesting[node.Id].Hidden || !ReferenceEquals(_index.GetValueOrDefault(node.Id), node)) continue;
            // An unmeasured node has no trustworthy bounds: keep it in the pass so it gets measured
            // and becomes visible where it really is, rather than being culled by the fallback size.
            if (viewRect is { } view && !node.Measured.IsEmpty && !RectsIntersect(node.GetRect(), view)) continue;
            _renderNodes.Add(node);
        }
        // The depth sort runs only when some node has a parent. Without nesting every depth is
        // zero and the order would not change.
        if (ZIndexMode == BlowZIndexMode.Auto && _renderNodes.Exists(n => n.ParentId != null))
            StableSortByKey(_renderNodes, Depth);

        var edgeIndex = EdgeIndex;
        foreach (var edge in Edges)
        {
            if (edge.Hidden || !ReferenceEquals(edgeIndex.GetValueOrDefault(edge.Id), edge)) continue;
            if (!IsEdgeVisible(edge)) continue;
            if (viewRect is { } view && !EdgeIntersects(edge, view)) continue;
            _renderEdges.Add(edge);
        }
        // Only an explicit z-index or selection elevation can make EdgeZIndex non-zero. When no
        // edge has either, the sort is skipped.
        if (_renderEdges.Exists(e => e.ZIndex != null || (ElevateEdgesOnSelect && e.Selected)))
            StableSortByKey(_renderEdges, EdgeZIndex);

        // This runs after the edge list is final, so only markers of edges drawn this frame are
        // defined.
        CollectMarkerDefs();
        EvictStaleEdgeContexts();
        EvictStaleCallbacks();
    }

    /// <summary>Drops cached geometry for edges that are no longer in the edge list.</summary>
    private void EvictStaleEdgeContexts()
    {
        // The scan runs only when the cache holds more entries than there are edges.
        if (_edgeContexts.Count <= Edges.Count) return;

        var edgeIndex = EdgeIndex;
        // The keys are copied first, because removing entries while enumerating the dictionary
        // would throw.
        foreach (var id in _edgeContexts.Keys.ToArray())
            if (!edgeIndex.ContainsKey(id)) _edgeContexts.Remove(id);
    }

    /// <summary>The marker definitions the edges rendered this frame need, one per marker key.</summary>
    private void CollectMarkerDefs()
    {
        _markerDefs.Clear();
        foreach (var edge in _renderEdges)
            if (edge.MarkerStart || edge.MarkerEnd)
            {
                var spec = edge.ResolveMarker(DefaultMarkerColor);
                _markerDefs.TryAdd(MarkerKey(spec), spec);
            }
    }

    // Array.Sort is not stable, so ties could swap places and repaint elements whose own z-index did
    // not change. Sorting a (key, position, item) tuple makes the position part of every comparison,
    // so ties keep their original order.
    private static void StableSortByKey<T>(List<T> items, Func<T, int> key)
    {
        if (items.Count < 2) return;
        // For example, keys [1, 0, 1] become (1,0), (0,1), (1,2), which sort to the middle item
        // first, then the first, then the third.
        var keyed = new (int Key, int Position, T Item)[items.Count];
        for (var i = 0; i < items.Count; i++) keyed[i] = (key(items[i]), i, items[i]);
        Array.Sort(keyed, (a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : a.Position.CompareTo(b.Position));
        for (var i = 0; i < keyed.Length; i++) items[i] = keyed[i].Item;
    }

    private BlowRect VisibleFlowRect()
    {
        var topLeft = _viewport.ScreenToFlow(0, 0);
        // For an 800x600 pane at zoom 2, the visible flow area is 400x300.
        var width = _paneRect.Width / _viewport.Zoom;
        var height = _paneRect.Height / _viewport.Zoom;
        // Keep rendered anything a wheel zoom could reveal before the next render, so zooming out
        // never flashes a blank edge.
        var marginX = width * MaxWheelZoomStep;
        var marginY = height * MaxWheelZoomStep;
        return new BlowRect(topLeft.X - marginX, topLeft.Y - marginY, width + 2 * marginX, height + 2 * marginY);
    }

    /// <summary>
    /// Whether an edge can be on screen, from both endpoint anchors plus a margin derived from the
    /// curve shape. A false hide is a defect, so the margin errs on the generous side.
    /// </summary>
    private bool EdgeIntersects(BlowEdge edge, BlowRect view)
    {
        var index = _index;
        // An edge with a missing endpoint is never kept when culling.
        if (!index.TryGetValue(edge.Source, out var source) || !index.TryGetValue(edge.Target, out var target))
            return false;

        var (sx, sy, _) = ResolveAnchor(source, BlowHandleType.Source, edge.SourceHandle, source.SourcePosition);
        var (tx, ty, _) = ResolveAnchor(target, BlowHandleType.Target, edge.TargetHandle, target.TargetPosition);

        var minX = Math.Min(sx, tx);
        var minY = Math.Min(sy, ty);
        var slack = EdgeCullingSlack(edge, sx, sy, tx, ty, ReferenceEquals(source, target) ? source.EffectiveSize : null);

        // The +1 keeps a perfectly horizontal or vertical edge from having a zero-size box that
        // would never intersect.
        return RectsIntersect(new BlowRect(minX - slack, minY - slack,
            Math.Abs(tx - sx) + 1 + 2 * slack, Math.Abs(ty - sy) + 1 + 2 * slack), view);
    }

    /// <summary>How far a curve's visible geometry may extend past its two anchors. Bezier curves can
    /// swing out by half their distance or a curvature-scaled bulge on each axis, step curves by their
    /// offset, and a self-loop by its radius around the node.</summary>
    private static double EdgeCullingSlack(BlowEdge edge, double sx, double sy, double tx, double ty,
        BlowDimensions? loopNode)
    {
        static double BezierReach(double distance, double curvature)
            => Math.Max(0.5 * distance, curvature * CoarseStep * Math.Sqrt(distance));

        var options = edge.PathOptions;
        if (loopNode is { } size)
        {
            // The radius is at least 1, even when a zero or negative loop radius is configured.
            var radius = Math.Max(1, options?.LoopRadius ?? 60);
            // For a 100x50 node with radius 60: (100 + 60) / 0.75 + 60 is about 273.
            return (Math.Max(size.Width, size.Height) + radius) / 0.75 + radius;
        }

        return edge.Type switch
        {
            BlowEdgeType.Straight => 0,
            BlowEdgeType.SmoothStep or BlowEdgeType.Step => options?.Offset ?? 20,
            _ => BezierReach(Math.Abs(tx - sx), options?.Curvature ?? 0.25)
                + BezierReach(Math.Abs(ty - sy), options?.Curvature ?? 0.25),
        };
    }
    private void RebuildIndex()
    {
        _index.Clear();
        foreach (var node in Nodes)
            if (!_index.TryAdd(node.Id, node))
                ReportError("duplicate-node-id", node.Id,
                    $"More than one node uses the id '{node.Id}'.");

        _indexDirty = false;
        // The spatial grid was built from the old nodes, so it is dropped and rebuilt on next use.
        _nodeGrid = null;
    }

    /// <summary>
    /// The node index, rebuilt when it is marked dirty or no longer matches the node count.
    /// </summary>
    private Dictionary<string, BlowNode> Index
    {
        get
        {
            // A count mismatch catches nodes added or removed without the dirty flag. Replacing a
            // node while the count stays the same still needs the flag.
            if (_indexDirty || _index.Count != Nodes.Count) RebuildIndex();
            return _index;
        }
    }

    private void ComputeLayout()
    {
        // Nesting reads the index, so the index must be rebuilt first.
        RebuildIndex();
        _nesting.Clear();
        BlowEdgeLayout.Nest(Nodes, _index, _nesting, (node, cycle) => ReportError(
            cycle ? "parent-cycle" : "missing-parent-node", node.Id,
            cycle
                ? $"Node '{node.Id}' is its own ancestor: following its parents leads back to it. " +
                  "It is laid out as a root node instead."
                : $"Node '{node.Id}' names parent '{node.ParentId}', which is not in the node list; " +
                  "it is laid out as a root node instead."));

        foreach (var node in Nodes)
        {
            var flowPosition = _nesting[node.Id].Position;
            var anchor = node.Origin ?? NodeOrigin;
            // With a zero origin the nested position is already the top-left corner, so the size
            // is not needed.
            if (anchor.X == 0 && anchor.Y == 0)
            {
                node.AbsolutePosition = flowPosition;
                continue;
            }
            var size = node.EffectiveSize;
            // With origin (0.5, 0.5), a 100x40 node placed at (200, 100) gets its top-left corner
            // at (150, 80).
            node.AbsolutePosition = new BlowXYPosition(flowPosition.X - anchor.X * size.Width,
                flowPosition.Y - anchor.Y * size.Height);
        }
    }

    private int Depth(BlowNode n) => _nesting.TryGetValue(n.Id, out var p) ? p.Depth : 0;

    /// <summary>An explicit z-index always wins; selection elevation only applies when no explicit
    /// value exists; manual mode otherwise keeps everything at zero for the caller to order.</summary>
    private int EdgeZIndex(BlowEdge e) => e.ZIndex is { } z ? z :
        ZIndexMode == BlowZIndexMode.Manual ? 0 :
        ElevateEdgesOnSelect && e.Selected ? 1 : 0;

    private bool HasAncestorIn(BlowNode node, HashSet<string> ids)
    {
        var index = Index;
        var current = node;
        // The hop cap bounds the walk when parents form a cycle. The walk starts at the node's
        // parent, so the node's own id is never tested.
        for (var hops = 0; hops++ < MaxParentDepth && current.ParentId is { } pid && index.TryGetValue(pid, out var parent); current = parent)
            if (ids.Contains(pid)) return true;
        return false;
    }

    internal BlowEdgeContext GetEdgeContext(BlowEdge edge)
    {
        var key = EdgeGeometryKey(edge);
        _edgeContexts.TryGetValue(edge.Id, out var cached);
        // An entry left by a different edge object with the same id is not reused.
        if (cached is not null && !ReferenceEquals(cached.Edge, edge)) cached = null;
        if (cached is not null && cached.GeometryKey == key) return cached;

        var context = BuildEdgeContext(edge, key, cached);
        _edgeContexts[edge.Id] = context;
        return context;
    }

    private BlowEdgeGeometryKey EdgeGeometryKey(BlowEdge edge)
    {
        // Reading Index rebuilds a stale index, because DisplayedEndpoint reads _index directly.
        _ = Index;
        var source = DisplayedEndpoint(edge.Source, out var sourceMoved);
        var target = DisplayedEndpoint(edge.Target, out var targetMoved);
        var (sx, sy, sPos) = source is null ? (0, 0, BlowPosition.Bottom)
            : EndpointAnchor(source, sourceMoved, BlowHandleType.Source, edge.SourceHandle);
        var (tx, ty, tPos) = target is null ? (0, 0, BlowPosition.Top)
            : EndpointAnchor(target, targetMoved, BlowHandleType.Target, edge.TargetHandle);

        var options = edge.PathOptions;
        var isLoop = IsSelfLoop(edge, source, target);
        // A loop's shape depends on its node's bounds, so the rect is part of the key only for
        // loops.
        return new BlowEdgeGeometryKey(source is not null && target is not null, isLoop, isLoop ? source!.GetRect() : default,
            sx, sy, sPos, tx, ty, tPos, edge.Type,
            options?.Curvature, options?.BorderRadius, options?.Offset, options?.StepPosition, options?.LoopRadius,
            edge.MarkerStart, edge.MarkerEnd, edge.ResolveMarker(DefaultMarkerColor),
            edge.Type == BlowEdgeType.Routed && !isLoop ? _geometryVersion : 0);
    }

    private BlowEdgeContext BuildEdgeContext(BlowEdge edge, BlowEdgeGeometryKey key, BlowEdgeContext? previous)
    {
        var index = Index;
        if (!index.TryGetValue(edge.Source, out var source) || !index.TryGetValue(edge.Target, out var target))
        {
            // When both endpoints are missing, only the source id is reported.
            var missing = index.ContainsKey(edge.Source) ? edge.Target : edge.Source;
            ReportError("missing-edge-endpoint", edge.Id,
                $"Edge '{edge.Id}' references node '{missing}', which is not in the node list.");
            return new BlowEdgeContext { Edge = edge, Geometry = new BlowPathResult(string.Empty, 0, 0),
                GeometryKey = key, MarkerStartUrl = MarkerUrl(edge, edge.MarkerStart), MarkerEndUrl = MarkerUrl(edge, edge.MarkerEnd) };
        }

        // The displayed endpoint can differ from the indexed node when that node is not shown. The
        // flag then tells EndpointAnchor to drop the named handle.
        source = DisplayedEndpoint(edge.Source, out var sourceMoved)!;
        target = DisplayedEndpoint(edge.Target, out var targetMoved)!;
        var (sx, sy, sPos) = EndpointAnchor(source, sourceMoved, BlowHandleType.Source, edge.SourceHandle);
        var (tx, ty, tPos) = EndpointAnchor(target, targetMoved, BlowHandleType.Target, edge.TargetHandle);

        var geometry = IsSelfLoop(edge, source, target)
            ? BlowEdgePath.Loop(sx, sy, sPos, tx, ty, tPos,
                edge.PathOptions?.LoopRadius ?? 60, source.GetRect())
              // A null route falls back to the plain path.
            : (edge.Type == BlowEdgeType.Routed ? RouteAround(edge, source, target, sx, sy, sPos, tx, ty, tPos)
                ?? BlowEdgePath.Compute(edge.Type, sx, sy, sPos, tx, ty, tPos, edge.PathOptions)
                : BlowEdgePath.Compute(edge.Type, sx, sy, sPos, tx, ty, tPos, edge.PathOptions));

        // An equal path whose key differs at most in the route version keeps the previous context.
        if (previous is not null && previous.Geometry == geometry)
        {
            var carried = previous.GeometryKey;
            carried = carried with { RouteVersion = key.RouteVersion };
            if (carried == key)
            {
                previous.GeometryKey = key;
                return previous;
            }
        }

        return new BlowEdgeContext
        {
            Edge = edge,
            Geometry = geometry,
            GeometryKey = key,
            Source = new BlowXYPosition(sx, sy),
            Target = new BlowXYPosition(tx, ty),
            SourcePosition = sPos,
            TargetPosition = tPos,
            MarkerStartUrl = MarkerUrl(edge, edge.MarkerStart),
            MarkerEndUrl = MarkerUrl(edge, edge.MarkerEnd)
        };
    }

    /// <summary>Routes the edge through the configured router, or returns null when no route fits.
    /// The result is cached per edge and reused while the anchors, the router settings and the
    /// obstacles stay the same.</summary>
    private BlowPathResult? RouteAround(BlowEdge edge, BlowNode source, BlowNode target,
        double sx, double sy, BlowPosition sPos, double tx, double ty, BlowPosition tPos)
    {
        var index = Index;
        // Only nodes in the area around both endpoints can be obstacles, so the scan stays within it.
        var area = BlowEdgeLayout.ObstacleArea(source.GetRect(), target.GetRect());
        var obstacles = BlowEdgeLayout.Obstacles(ShownNodesNear(area), area, source, target, index);
        var router = Routing ?? BlowRoutingOptions.Default;
        var options = router is BlowRoutingOptions r ? (r.Margin, r.StubLength, r.BendPenalty, r.BorderRadius, r.MaxObstacles) : default;
        var key = new RouteKey(new BlowXYPosition(sx, sy), sPos, new BlowXYPosition(tx, ty), tPos, router, options);
        // Obstacles are compared in order, so the same set in a different order counts as a change
        // and forces a new route.
        if (_routes.TryGetValue(edge.Id, out var cached) && cached.Key == key && cached.Obstacles.SequenceEqual(obstacles))
            return cached.Path;

        var result = router.Route(new BlowRouteRequest(edge, key.Source, sPos, key.Target, tPos, obstacles));
        // A result without a path counts as no route and is cached that way too.
        if (result is { Path: null }) result = null;

        // Entries of removed edges are not evicted one by one, so the table is cleared once it
        // outgrows a small multiple of the edge count; the next render recomputes what it needs.
        if (_routes.Count > 2 * Edges.Count + 64) _routes.Clear();
        _routes[edge.Id] = (key, obstacles, result);
        return result;
    }

    /// <summary>Shown nodes near the given area, with their rectangles. The spatial grid is built on
    /// first use and dropped whenever the node index is rebuilt.</summary>
    private IEnumerable<(string Id, BlowRect Rect)> ShownNodesNear(BlowRect area)
    {
        if (_nodeGrid is null)
        {
            _nodeGrid = new BlowSpatialGrid<BlowNode>();
            foreach (var node in Nodes) _nodeGrid.Add(node, node.GetRect());
        }
        foreach (var node in _nodeGrid.Near(area))
            if (IsShown(node)) yield return (node.Id, node.GetRect());
    }

    private static bool IsSelfLoop(BlowEdge edge, BlowNode? source, BlowNode? target)
        => source is not null && ReferenceEquals(source, target);

    private bool IsEdgeVisible(BlowEdge edge)
    {
        var source = DisplayedEndpoint(edge.Source, out var sourceMoved);
        var target = DisplayedEndpoint(edge.Target, out var targetMoved);
        if (source is not null && !IsShown(source) || target is not null && !IsShown(target)) return false;
        // When an endpoint is moved and both ends land on the same displayed node, the edge is
        // hidden instead of drawn as a loop.
        return !(sourceMoved || targetMoved) || source is null || !ReferenceEquals(source, target);
    }

    private BlowNode? DisplayedEndpoint(string nodeId, out bool moved)
        => BlowEdgeLayout.DisplayedEnd(_index, nodeId, IsShown, out moved);

    private bool IsShown(BlowNode node) => !(_nesting.TryGetValue(node.Id, out var p) ? p.Hidden : node.Hidden);

    private (double X, double Y, BlowPosition Position) EndpointAnchor(BlowNode node, bool moved, BlowHandleType type, string? handleId)
    {
        // A moved endpoint ignores the edge's named handle and anchors on the node's default one.
        var handle = moved ? null : handleId;
        return ResolveAnchor(node, type, handle, type == BlowHandleType.Source ? node.SourcePosition : node.TargetPosition);
    }

    private string? MarkerUrl(BlowEdge edge, bool show)
    {
        if (!show) return null;
        var spec = edge.ResolveMarker(DefaultMarkerColor);
        // Register the definition too, so the url never points at a missing marker.
        _markerDefs.TryAdd(MarkerKey(spec), spec);
        return $"url(#{_markerPrefix}-{MarkerKey(spec)})";
    }

    private (double X, double Y, BlowPosition Position) ResolveAnchor(BlowNode node, BlowHandleType type, string? handleId, BlowPosition fallback)
    {
        // A measured handle matching both the type and the id takes precedence.
        if (node.Handles.TryGetValue(BlowHandleBounds.Key(type, handleId), out var exact))
            return (node.AbsolutePosition.X + exact.OffsetX, node.AbsolutePosition.Y + exact.OffsetY, exact.Position);

        // In loose mode a measured handle of the opposite type with the same id serves as well.
        if (ConnectionMode == BlowConnectionMode.Loose)
        {
            var opposite = type == BlowHandleType.Source ? BlowHandleType.Target : BlowHandleType.Source;
            if (node.Handles.TryGetValue(BlowHandleBounds.Key(opposite, handleId), out exact))
                return (node.AbsolutePosition.X + exact.OffsetX, node.AbsolutePosition.Y + exact.OffsetY, exact.Position);
        }

        var size = node.EffectiveSize;
        var origin = node.AbsolutePosition;
        return fallback switch
        {
            BlowPosition.Top => (origin.X + size.Width / 2, origin.Y, fallback),
            BlowPosition.Bottom => (origin.X + size.Width / 2, origin.Y + size.Height, fallback),
            BlowPosition.Left => (origin.X, origin.Y + size.Height / 2, fallback),
            BlowPosition.Right => (origin.X + size.Width, origin.Y + size.Height / 2, fallback),
            _ => (origin.X + size.Width, origin.Y + size.Height / 2, fallback),
        };
    }

    private bool ShowConnectionLine => _connecting && (_connMoved || ConnectOnClick || _keyboardConnecting);

    /// <summary>The d for the floating connection line.</summary>
    private string ConnectionLinePath()
    {
        var src = _connSource;
        var oppositePos = OppositePosition(src.Position); // a floating endpoint sits on the opposite side
        var result = BlowEdgePath.Compute(ConnectionLineType, src.Anchor.X, src.Anchor.Y,
            src.Position, _connEnd.X, _connEnd.Y, oppositePos);
        return result.Path;
    }

    /// <summary>The floating connection line's record, for OnConnectionChange.</summary>
    private BlowConnectionLineContext BuildConnectionLineContext()
    {
        var src = _connSource;
        // The line counts as valid when it has snapped to a handle, or when the hovered handle
        // passes the check.
        var isValid = _connSnap is not null
                      || (_connHover is { } h && HoverCheck(h.NodeId, h.HandleId, h.Type).IsValid);
        return new BlowConnectionLineContext
        {
            FromNode = src.NodeId,
            FromHandle = src.HandleId,
            FromHandleType = src.Type,
            FromPosition = src.Position,
            From = src.Anchor,
            To = _connEnd,
            ToPosition = OppositePosition(src.Position),
            IsValid = isValid,
            Rejection = isValid ? BlowConnectionRejection.None : HoverRejection()
        };
    }

    /// <summary>Why a floating connection line currently cannot end: from the hovered handle, else
    /// from the nearest handle recorded near the pointer.</summary>
    private BlowConnectionRejection HoverRejection()
    {
        if (_connHover is { } h) return HoverCheck(h.NodeId, h.HandleId, h.Type).Rejection;
        return _connNear?.Rejection ?? BlowConnectionRejection.None;
    }

    private void NotifyConnectionChange()
    {
        if (OnConnectionChange.HasDelegate)
            SurfaceFailureAsync(OnConnectionChange.InvokeAsync(_connecting ? BuildConnectionLineContext() : null));
    }

    private bool IsMultiSelect(MouseEventArgs e) => IsModifierHeld(MultiSelectionKey, e);

    private static bool IsModifierHeld(BlowModifierKey key, MouseEventArgs e) => key switch
    {
        BlowModifierKey.Control => e.CtrlKey,
        BlowModifierKey.Alt => e.AltKey,
        BlowModifierKey.Meta => e.MetaKey,
        _ => e.ShiftKey
    };

    private async Task OnPanePointerDown(PointerEventArgs e)
    {
        // Per-press state is reset first, so nothing from an earlier gesture leaks into this one.
        _suppressNextClick = false;
        _clearSelectionOnClick = false;
        _pressedNode = null;
        _clickedNode = null;
        TrackPointer(e);

        // A second active pointer turns the gesture into a pinch and nothing else runs.
        if (TryStartPinch(e.PointerId)) return;

        if (e.Button != 0)
        {
            // Other buttons can only pan; they never start a selection rectangle.
            if (PanOnDrag && PanButtons.Contains((int)e.Button)) await StartPanAsync(e);
            else _activePointers.Remove(e.PointerId); // an uninvolved press must not count as a pointer
            return;
        }

        // A pane press while a connection is in progress ends that connection and does nothing
        // else.
        if (_connecting)
        {
            var text = KeyboardCancelledText;
            RaiseConnectionEnd(TakeConnectionEnd());
            if (text is not null) Announce(text);
            RenderOverlay();
            return;
        }

        var additive = IsMultiSelect(e);
        var select = SelectionKey is { } key ? IsModifierHeld(key, e) : false;
        var drag = PrimaryPaneDrag(select);
        if (drag == PaneDrag.Pan && _panKeyHeld) // an already-held pan key pans too
        {
            await StartPanAsync(e);
            return;
        }
        if (drag == PaneDrag.Select)
        {
            _selAdditive = additive;
            _preSelected.Clear();
            // The selection from before the gesture is recorded so an additive rectangle can
            // combine with it.
            foreach (var node in Nodes) if (node.Selected) _preSelected.Add(NodeKey(node.Id));
            foreach (var edge in Edges) if (edge.Selected) _preSelected.Add(EdgeKey(edge.Id));

            _selecting = true;
            _gestureId++;
            _selStart = ScreenToFlow(e);
            _selEnd = _selStart;
            CapturePane(e.PointerId);
            // A non-additive rectangle starts from an empty selection and reports the change right
            // away.
            if (!_selAdditive) { ClearSelection(); await NotifySelectionChangedAsync(); }

            // The start point was taken against the cached pane rect; when refreshing it changes the
            // rect, the start point (and an end point that has not moved yet) is taken again.
            var rectBefore = _paneRect;
            var startBefore = _selStart;
            await RefreshPaneRectAsync();
            // The gesture may have ended during the await, so the points are taken again only
            // while it is still running.
            if (_selecting && rectBefore != _paneRect)
            {
                var flow = ScreenToFlow(e);
                if (_selEnd == startBefore) _selEnd = flow;
                _selStart = flow;
            }
            await OnSelectionStart.InvokeAsync(e);
            StateHasChanged();
            return;
        }

        // A plain click on the empty pane clears the selection later, but only when elements can
        // be selected.
        _clearSelectionOnClick = ElementsSelectable;
        if (drag == PaneDrag.Pan) await StartPanAsync(e);
    }

    private async Task StartPanAsync(PointerEventArgs e)
    {
        // A running viewport animation is stopped so it does not fight the pan.
        StopViewportAnimation();
        _panning = true; _gestureId++; _panStartX = e.ClientX; _panStartY = e.ClientY;
        // Pan offsets are measured from this starting viewport, not applied step by step.
        _panStartViewport = _viewport;
        CapturePane(e.PointerId);
        await OnMoveStart.InvokeAsync(_viewport);
        await RefreshPaneRectAsync();
    }

    private void ApplyNodeDrag(double clientX, double clientY)
    {
        var totalDistX = clientX - _dragStartClientX; var totalDistY = clientY - _dragStartClientY;
        var distance = Math.Sqrt(totalDistX * totalDistX + totalDistY * totalDistY);
        // Moving past the click distance suppresses the click even before the drag arms.
        if (distance > NodeClickDistance) _suppressNextClick = true;

        // The drag arms once the pointer is the threshold away from the press; from then on the
        // whole motion since the press applies.
        if (!_dragArmed)
        {
            if (distance < NodeDragThreshold) return;
            _dragArmed = true;
        }

        var flowPointer = ScreenToFlowPosition(clientX, clientY);
        // The offset is measured from the press and not accumulated per move, so snapping never
        // builds up error.
        var dx = flowPointer.X - _dragStartFlow.X; var dy = flowPointer.Y - _dragStartFlow.Y;
        var (skipX, skipY) = ResolveGuides(ref dx, ref dy);
        for (int i = 0; i < _dragSet.Count; i++)
        {
            (var n, var start) = _dragSet[i];
            var proposed = new BlowXYPosition(start.X + dx, start.Y + dy);
            if (SnapToGrid) proposed = new BlowXYPosition(
                skipX ? proposed.X : SnapAxis(proposed.X, SnapStepX),
                skipY ? proposed.Y : SnapAxis(proposed.Y, SnapStepY));
            // Clamping runs after snapping, so the final position always respects the limits.
            n.Position = ClampNodePosition(n, proposed);
            ExpandParentFor(n);
        }
        if (_dragPrimary != null) SurfaceFailureAsync(OnNodeDrag.InvokeAsync(_dragPrimary));
        if (IsSelectionDrag && OnSelectionDrag.HasDelegate)
            SurfaceFailureAsync(OnSelectionDrag.InvokeAsync(new BlowSelectionMouseEvent(DraggedNodes(),
                new MouseEventArgs { ClientX = clientX, ClientY = clientY })));
    }

    /// <summary>
    /// Snaps the drag offset to alignment guides of the stationary nodes; an axis that snapped to a
    /// guide skips grid snapping.
    /// </summary>
    private (bool SkipX, bool SkipY) ResolveGuides(ref double dx, ref double dy)
    {
        if (!SnapToGuides || _dragPrimary is null)
        {
            _guides = Array.Empty<BlowAlignmentGuide>();
            return (false, false);
        }

        var rect = new BlowRect(_dragPrimaryStartRect.X + dx, _dragPrimaryStartRect.Y + dy, _dragPrimaryStartRect.Width, _dragPrimaryStartRect.Height);
        // The guide distance is in screen pixels; for example, 8 px at zoom 2 is 4 flow units.
        var result = BlowAlignment.Snap(rect, StationaryRects(), GuideDistance / _viewport.Zoom);
        _guides = result.Guides;
        dx += result.OffsetX;
        dy += result.OffsetY;
        // An axis that moved to a guide reports true, and ApplyNodeDrag then leaves it off the
        // grid.
        return (result.OffsetX != 0, result.OffsetY != 0);
    }

    /// <summary>Rectangles of the shown nodes that do not move with the drag.</summary>
    private IEnumerable<BlowRect> StationaryRects()
    {
        // Nodes moving with the drag are excluded so the dragged node never aligns to itself or
        // its children.
        var moving = DragSubtree();
        foreach (var node in Nodes)
            if (IsShown(node) && !moving.Contains(node.Id)) yield return node.GetRect();
    }
}
