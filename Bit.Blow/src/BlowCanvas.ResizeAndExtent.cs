using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// The node-graph surface. Children are ordinary Razor content. Routing is pluggable
/// (<see cref="IBlowEdgeRouter"/>).
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    /// <summary>
    /// Exports the current graph as an SVG markup string (nodes via their <c>&lt;template&gt;</c>, edges via the
    /// router; no JS interop).
    /// </summary>
    public string ToSvg(BlowSvgExportOptions? options = null)
    {
        ComputeLayout(); // make sure offsets/edge anchors reflect current data

        var opts = options ?? new BlowSvgExportOptions();

        // The aria label becomes the SVG title only when the caller passed no options, so an
        // explicit options object is used as given.
        if (options is null && AriaLabel is { Length: > 0 })
        {
            opts.Title = AriaLabel;
        }

        // A caller's options object is borrowed here. NodeOrigin and Routing are overridden for
        // the export, then restored in finally, so the caller sees no lasting change even if the
        // export throws.
        var prevNodeOrigin = opts.NodeOrigin;
        var prevRouting = opts.Routing;

        opts.NodeOrigin = NodeOrigin;
        opts.Routing ??= Routing;

        try
        {
            return BlowSvgExport.ToSvg(Nodes, Edges, opts);
        }
        finally
        {
            opts.NodeOrigin = prevNodeOrigin;
            opts.Routing = prevRouting;
        }
    }

    /// <summary>
    /// Marks the node and edge indexes for rebuilding and, when <paramref name="remeasure"/> is set, all nodes for
    /// remeasurement; then re-renders.
    /// </summary>
    public void Refresh(bool remeasure)
    {
        if (remeasure)
        {
            _needsMeasure = true;
            _remeasureAll = true;
        }

        _indexDirty = true;
        _edgeIndexDirty = true;
        StateHasChanged();
    }

    /// <summary>
    /// Marks the named nodes for handle remeasurement (or all nodes when called with no ids). Call this after a
    /// node's content or a handle's <c>Position</c>/<c>Type</c> changes so node anchor offsets recompute on the
    /// next measurement pass.
    /// </summary>
    public void UpdateNodeInternals(params string[] nodeIds)
    {
        if (nodeIds is null || nodeIds.Length == 0)
        {
            Refresh(remeasure: true);
            return;
        }

        foreach (var id in nodeIds)
        {
            // Only the listed ids are queued for remeasurement; the whole graph is not remeasured.
            _remeasure.Add(id);
        }

        _needsMeasure = true;
        Refresh(remeasure: false);
    }

    /// <summary>
    /// Replaces the graph with a snapshot in one replace change (no per-item events — spec §11)
    /// and optionally restores its viewport. By default it detaches from live references (spec §11.4) — pass
    /// <c>detach: false</c> to adopt the lists as-is.
    /// </summary>
    public Task RestoreAsync(BlowSnapshot snapshot, bool restoreViewport = true, bool detach = true)
        => RestoreCoreAsync(snapshot, restoreViewport, detach, BlowChangeOrigin.Api, "restore");

    /// <summary>
    /// The shared restore path behind <see cref="RestoreAsync"/>; records one <c>Replaced</c> change for the
    /// whole snapshot under the given label.
    /// </summary>
    private async Task RestoreCoreAsync(BlowSnapshot snapshot, bool restoreViewport, bool detach, BlowChangeOrigin origin, string label)
    {
        // Copies are taken before the lists are cleared, so the Replaced change can still report
        // the old contents.
        var previousNodes = Nodes.ToList();
        var previousEdges = Edges.ToList();

        // Without detaching, the canvas adopts the snapshot's node and edge objects, and later
        // edits mutate the snapshot.
        var snap = detach ? snapshot.Detach() : snapshot;
        Nodes.Clear();
        Nodes.AddRange(snap.Nodes);
        Edges.Clear();
        Edges.AddRange(snap.Edges);

        _indexDirty = true;
        _edgeIndexDirty = true;
        _needsMeasure = true; // fresh items have no measurements yet
        // Selection and edge contexts refer to the old items, so they are dropped.
        _lastSelection.Clear();
        _edgeContexts.Clear();

        if (restoreViewport)
        {
            SetViewport(snapshot.Viewport);
        }

        Commit(
            BlowChangeKind.Replaced,
            label,
            Nodes.ToList(),
            Edges.ToList(),
            previousNodes,
            previousEdges,
            origin,
            HistoryAction.Skip);

        await NotifySelectionChangedAsync();
        await RaiseNodesChangedAsync();
        await RaiseEdgesChangedAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Router-facing helper: capture the pointer on an element reference (edge-reconnect drags capture on an
    /// <em>edge</em> element — native pointer capture is not constrained to the handle it starts on).
    /// </summary>
    public void CapturePointer(ElementReference element, long pointerId)
        => _interop.SetPointerCaptureAsync(element, pointerId);

    /// <summary>
    /// Router-facing: register a render fragment into the viewport-layer portal. Idempotent per key; only a new
    /// key triggers a re-render.
    /// </summary>
    public void RegisterViewportPortal(object key, RenderFragment fragment)
    {
        // A replaced fragment for an existing key does not trigger a re-render.
        var isNew = !_viewportPortals.ContainsKey(key);
        _viewportPortals[key] = fragment;
        if (isNew)
        {
            StateHasChanged();
        }
    }

    /// <summary>Router-facing: remove a fragment registered under <paramref name="key"/>.</summary>
    public void UnregisterViewportPortal(object key)
    {
        if (_viewportPortals.Remove(key))
        {
            StateHasChanged();
        }
    }

    // ----- handle registry (called by BlowHandle) -----

    /// <summary>Registers a <see cref="BlowHandle"/> under the given key.</summary>
    public void RegisterHandle(string key, BlowHandleRegistration registration) => _handles[key] = registration;

    /// <summary>Removes a registered handle by key (no-op if absent).</summary>
    public void UnregisterHandle(string key) => _handles.Remove(key);

    /// <summary>
    /// Removes the handle entry only if the stored registration is the same instance (guards against
    /// out-of-order Blazor render/dispose sequences leaving stale entries).
    /// </summary>
    public void UnregisterHandle(string key, BlowHandleRegistration registration)
    {
        // Removal happens only when the same registration instance is stored. A newer handle
        // registered under the key by a later render therefore survives a late dispose of the old
        // one.
        if (_handles.TryGetValue(key, out var current) && ReferenceEquals(current, registration))
        {
            _handles.Remove(key);
        }
    }

    private BlowHandleRegistration? HandleFor(string nodeId, BlowHandleType type, string? handleId) =>
        _handles.GetValueOrDefault(BlowHandleRegistration.Key(nodeId, type, handleId));

    /// <summary>
    /// Starts a node-resize gesture: marks the node <see cref="BlowNode.Resizing"/>, snapshots its geometry,
    /// captures the pointer, and fires <see cref="OnNodeResizeStart"/>.
    /// </summary>
    public void StartResize(string nodeId, BlowResizeDirection direction, double clientX, double clientY,
                            double minWidth, double minHeight, bool keepAspectRatio)
        => StartResize(nodeId, direction, clientX, clientY, new BlowResizeOptions { MinWidth = minWidth, MinHeight = minHeight, KeepAspectRatio = keepAspectRatio }, pointerId: -1);

    [Obsolete("Use StartResize(string, BlowResizeDirection, double, double, BlowResizeOptions, long).", error: false)]
    public void StartResize(string nodeId, BlowResizeDirection direction, double clientX, double clientY,
                            double minWidth, double minHeight, bool keepAspectRatio, double maxWidth, double maxHeight, long pointerId)
        => StartResize(nodeId, direction, clientX, clientY, new BlowResizeOptions { MinWidth = minWidth, MinHeight = minHeight, MaxWidth = maxWidth, MaxHeight = maxHeight, KeepAspectRatio = keepAspectRatio }, pointerId);

    /// <summary>Starts a resize gesture from <see cref="BlowNodeResizer"/>, including its callback-configured minimum and maximum bounds.</summary>
    public void StartResize(string nodeId, BlowResizeDirection direction, double clientX, double clientY,
                            BlowResizeOptions options, long pointerId)
    {
        // Ends any pending press state first, so a resize never overlaps another gesture.
        OnPointerPress(null);

        if (!Index.TryGetValue(nodeId, out var node))
        {
            return;
        }

        _resizing = true;
        // The new gesture id makes work started by an earlier gesture recognisable as stale.
        _gestureId++;
        _resizeNode = node;
        _resizeDir = direction;
        _resizeStartClientX = clientX;
        _resizeStartClientY = clientY;
        _resizeStartPos = node.Position;
        _resizeStartSize = node.EffectiveSize;
        _resizeOriginalSize = (node.Width, node.Height);
        _resizeMinW = Math.Max(1, options.MinWidth);
        _resizeMinH = Math.Max(1, options.MinHeight);
        // A missing maximum means unbounded. Max against the minimum keeps Math.Clamp valid,
        // because Clamp throws when min is greater than max.
        _resizeMaxW = Math.Max(_resizeMinW, options.MaxWidth ?? double.MaxValue);
        _resizeMaxH = Math.Max(_resizeMinH, options.MaxHeight ?? double.MaxValue);
        // The extent caps growth only on the edges being dragged. A right drag is limited by the
        // room between the start X and extent.Right, and a left drag by the room between the
        // extent's left edge and the node's fixed right edge. Each cap is floored at the minimum,
        // so Clamp bounds never invert.
        if (ResolveExtent(node) is { } gestureExtent)
        {
            var extent = gestureExtent;
            var startSize = _resizeStartSize;
            if (direction.HasFlag(BlowResizeDirection.Right))
            {
                _resizeMaxW = Math.Min(_resizeMaxW, Math.Max(_resizeMinW, extent.Right - _resizeStartPos.X));
            }

            if (direction.HasFlag(BlowResizeDirection.Left))
            {
                _resizeMaxW = Math.Min(_resizeMaxW, Math.Max(_resizeMinW, _resizeStartPos.X + startSize.Width - extent.Left));
            }

            if (direction.HasFlag(BlowResizeDirection.Bottom))
            {
                _resizeMaxH = Math.Min(_resizeMaxH, Math.Max(_resizeMinH, extent.Bottom - _resizeStartPos.Y));
            }

            if (direction.HasFlag(BlowResizeDirection.Top))
            {
                _resizeMaxH = Math.Min(_resizeMaxH, Math.Max(_resizeMinH, _resizeStartPos.Y + startSize.Height - extent.Top));
            }
        }

        _resizeKeepAspect = options.KeepAspectRatio;
        node.Resizing = true;
        CapturePane(pointerId);
        _ = SurfaceFailureAsync(OnNodeResizeStart.InvokeAsync(node));
        StateHasChanged();
    }

    /// <summary>Drag-frame math: per-direction deltas, snap, min/max clamp, aspect lock, position shift for top/left edges, extent clamp.</summary>
    private void ApplyResize(PointerEventArgs e)
    {
        var node = _resizeNode!;
        // Screen-pixel deltas are divided by zoom to get flow units. At a zoom of 2, a 40 px
        // pointer move resizes by 20.
        var dx = (e.ClientX - _resizeStartClientX) / _viewport!.Zoom;
        var dy = (e.ClientY - _resizeStartClientY) / _viewport.Zoom;

        var leftEdge = _resizeDir.HasFlag(BlowResizeDirection.Left);
        var topEdge = _resizeDir.HasFlag(BlowResizeDirection.Top);

        var newW = _resizeStartSize.Width;
        var newH = _resizeStartSize.Height;
        if (_resizeDir.HasFlag(BlowResizeDirection.Right)) newW = _resizeStartSize.Width + dx;
        if (_resizeDir.HasFlag(BlowResizeDirection.Bottom)) newH = _resizeStartSize.Height + dy;
        if (leftEdge) newW = _resizeStartSize.Width - dx;
        if (topEdge) newH = _resizeStartSize.Height - dy;

        if (SnapToGrid)
        {
            // Snapping happens before the min/max clamp, so a bound that is not a multiple of the
            // step can still produce an off-grid size.
            newW = Math.Round(newW / SnapStepX) * SnapStepX;
            newH = Math.Round(newH / SnapStepY) * SnapStepY;
        }

        newW = Math.Clamp(newW, _resizeMinW, _resizeMaxW);
        newH = Math.Clamp(newH, _resizeMinH, _resizeMaxH);

        if (_resizeKeepAspect)
        {
            // The ratio is width over height at gesture start; the Math.Max(1, …) guard keeps a
            // zero-height start size from dividing by zero. For example, a 200×100 start gives a
            // ratio of 2, so a width of 300 locks the height to 150.
            var ratio = _resizeStartSize.Width / Math.Max(1, _resizeStartSize.Height);
            // A pure left or right drag always drives from width. Corner and vertical drags pick
            // the axis that moved further from the start size, and a tie goes to width.
            var widthDriven = _resizeDir is BlowResizeDirection.Right or BlowResizeDirection.Left
                ? true
                : Math.Abs(newW - _resizeStartSize.Width) >= Math.Abs(newH - _resizeStartSize.Height);
            if (widthDriven)
            {
                newH = newW / ratio;
            }
            else
            {
                newW = newH * ratio;
            }

            // Clamp each axis first (so the ratio step stays valid), then re-lock toward the
            // *unclamped* dominant direction — never flip it, which would jitter.
            newW = Math.Clamp(newW, _resizeMinW, _resizeMaxW);
            newH = Math.Clamp(newH, _resizeMinH, _resizeMaxH);
            if (widthDriven)
            {
                newW = Math.Clamp(newH * ratio, _resizeMinW, _resizeMaxW);
            }
            else
            {
                newH = Math.Clamp(newW / ratio, _resizeMinH, _resizeMaxH);
            }
        }

        // A left/top drag keeps the opposite edge anchored: shift the node by exactly the size delta, so that at
        // the minimum size the node does not crawl by one pointer delta per frame.
        var posX = leftEdge ? _resizeStartPos.X + (_resizeStartSize.Width - newW) : _resizeStartPos.X;
        var posY = topEdge ? _resizeStartPos.Y + (_resizeStartSize.Height - newH) : _resizeStartPos.Y;

        node.Width = newW;
        node.Height = newH;
        node.Position = ClampNodePosition(node, new BlowXYPosition(posX, posY));

        _ = SurfaceFailureAsync(OnNodeResize.InvokeAsync(node));
    }

    /// <summary>Fits all nodes into view with a padding of 0.1.</summary>
    public void FitView() => FitView(0.1);

    /// <summary>Fits all nodes into view with the given padding.</summary>
    public void FitView(double padding) => FitView(new BlowFitViewOptions { Padding = padding });

    /// <summary>Fits the selected node/option set into view.</summary>
    public void FitView(BlowFitViewOptions options)
    {
        MovePaneViewport(() => ComputeFitView(options));
    }

    /// <summary>Fits all nodes into view with awaitable navigation that can be cancelled by another pane movement.</summary>
    public Task FitViewAsync(BlowFitViewOptions options)
        => MovePaneViewportAsync(() => ComputeFitView(options), options.Duration);

    /// <summary>Fits all nodes into view with an awaitable transition of the given duration.</summary>
    public Task FitViewAsync(int durationMs) => FitViewAsync(new BlowFitViewOptions { Duration = durationMs });

    private BlowViewport? ComputeFitView(BlowFitViewOptions options)
    {
        // Without a measured pane size, no fit can be computed yet.
        if (_paneRect is null)
        {
            return null;
        }

        ComputeLayout();
        var sample = options.Nodes ?? Nodes;
        // Hidden nodes are left out unless requested. An empty set returns null, which leaves the
        // viewport unchanged.
        var nodes = options.IncludeHiddenNodes ? sample.ToList() : sample.Where(IsShown).ToList();
        if (nodes.Count == 0)
        {
            return null;
        }

        // Option zooms can only narrow the canvas range, never widen it.
        var minZoom = Math.Max(MinZoom, options.MinZoom ?? MinZoom);
        var maxZoom = Math.Min(MaxZoom, options.MaxZoom ?? MaxZoom);
        return ClampViewport(BlowGraphUtils.GetViewportForBounds(
            BlowGraphUtils.GetNodesBounds(nodes),
            _paneRect.Width,
            _paneRect.Height,
            minZoom,
            maxZoom,
            options.Padding));
    }

    /// <summary>Pointer position (client coords) → flow coords through the viewport transform.</summary>
    private BlowXYPosition ScreenToFlow(PointerEventArgs e)
    {
        var x = e.ClientX - (_paneRect?.Left ?? 0);
        var y = e.ClientY - (_paneRect?.Top ?? 0);
        return _viewport!.ScreenToFlow(x, y);
    }

    // ----- grid snapping -----

    private double SnapStepX => SnapGridX <= 0 ? 1 : SnapGridX;
    /// <summary>
    /// A zero or negative grid step falls back to 1, which avoids dividing by zero in the snap.
    /// </summary>
    private double SnapStepY => SnapGridY <= 0 ? 1 : SnapGridY;

    private BlowXYPosition Snap(BlowXYPosition p) =>
        !SnapToGrid ? p : new BlowXYPosition(SnapAxis(p.X, SnapStepX), SnapAxis(p.Y, SnapStepY));

    private static double SnapAxis(double value, double step) => Math.Round(value / step) * step;

    // ----- extent -----

    /// <summary>
    /// Clamps a node position into the node's effective extent: its <c>ExtentParent</c> parent's local box, else
    /// its own <c>Extent</c>, else (for root nodes) the canvas <c>NodeExtent</c>.
    /// </summary>
    private BlowXYPosition ClampNodePosition(BlowNode node, BlowXYPosition pos)
    {
        var size = node.EffectiveSize;
        if (ResolveExtent(node) is { } extent)
        {
            return ClampToRect(extent, pos, size);
        }

        return pos;
    }

    private BlowRect? ResolveExtent(BlowNode node)
    {
        // An extent-parent box is in the parent's local coordinates, starting at 0,0, because a
        // child position is relative to its parent.
        if (node.ExtentParent && node.ParentId is not null && Index.TryGetValue(node.ParentId, out var parent))
        {
            var ps = parent.EffectiveSize;
            return new BlowRect(0, 0, ps.Width, ps.Height);
        }

        if (node.Extent is { } own)
        {
            return own;
        }

        // The canvas NodeExtent applies only to root nodes. A child without its own Extent or
        // ExtentParent is not clamped.
        if (NodeExtent is { } rootExtent && node.ParentId is null)
        {
            return rootExtent;
        }

        return null;
    }

    private static BlowXYPosition ClampToRect(BlowRect extent, BlowXYPosition pos, BlowDimensions size)
    {
        // When the node is larger than the extent, maxX falls back to extent.Left, so Math.Clamp
        // still gets min ≤ max and pins the node to the extent's top-left.
        var maxX = Math.Max(extent.Left, extent.Right - size.Width);
        var maxY = Math.Max(extent.Top, extent.Bottom - size.Height);
        return new BlowXYPosition(Math.Clamp(pos.X, extent.Left, maxX), Math.Clamp(pos.Y, extent.Top, maxY));
    }

    /// <summary>
    /// <c>ExpandParent</c>: when a child is dragged past its parent's edge, grow the parent and translate the
    /// diff to siblings (xyflow <c>expandParent</c>).
    /// </summary>
    private void ExpandParentFor(BlowNode child)
    {
        // This is skipped for extent-parent children, because they are already clamped inside the
        // parent and can never overhang it.
        if (!child.ExpandParent || child.ExtentParent || child.ParentId is not { } parentId
            || !Index.TryGetValue(parentId, out var parent))
        {
            return;
        }

        var cs = child.EffectiveSize;
        var ps = parent.EffectiveSize;
        var gapLeft = Math.Max(0, -child.Position.X);
        var gapTop = Math.Max(0, -child.Position.Y);
        var gapRight = Math.Max(0, child.Position.X + cs.Width - ps.Width);
        var gapBottom = Math.Max(0, child.Position.Y + cs.Height - ps.Height);

        if (gapLeft == 0 && gapTop == 0 && gapRight == 0 && gapBottom == 0)
        {
            return;
        }

        // Growing left or up moves the parent's origin, so every child, including the dragged one,
        // shifts by the same gap to keep its absolute position.
        if (gapLeft > 0 || gapTop > 0)
        {
            parent.Position = new BlowXYPosition(parent.Position.X - gapLeft, parent.Position.Y - gapTop);
            foreach (var sibling in Nodes)
            {
                if (sibling.ParentId == parentId)
                {
                    sibling.Position = new BlowXYPosition(sibling.Position.X + gapLeft, sibling.Position.Y + gapTop);
                }
            }

            // The drag origins are shifted too; otherwise the next drag frame would recompute
            // positions from the stale origins and snap the children back.
            for (var i = 0; i < _dragSet.Count; i++)
            {
                var entry = _dragSet[i];
                if (entry.Node.ParentId == parentId)
                {
                    _dragSet[i] = (entry.Node, new BlowXYPosition(entry.Start.X + gapLeft, entry.Start.Y + gapTop));
                }
            }
        }

        parent.Width = ps.Width + gapLeft + gapRight;
        parent.Height = ps.Height + gapTop + gapBottom;
        _needsMeasure = true; // sibling offsets moved — anchors must follow
    }

    /// <summary>Clamps the viewport into the <c>TranslateExtent</c> view box (no-op without an extent).</summary>
    private BlowViewport ClampViewport(BlowViewport vp)
    {
        if (TranslateExtent is not { } extent || _paneRect is null)
        {
            return vp;
        }

        var width = _paneRect.Width;
        var height = _paneRect.Height;
        // The pan range keeps the translate extent covering the pane. xMin puts the extent's right
        // edge at the pane's right edge, and xMax puts its left edge at the pane's left edge.
        var xMin = width - extent.Right * vp.Zoom;
        var xMax = -extent.Left * vp.Zoom;
        var yMin = height - extent.Bottom * vp.Zoom;
        var yMax = -extent.Top * vp.Zoom;

        // When the zoomed extent is smaller than the pane, the range inverts and the view is
        // centred instead.
        var x = xMin <= xMax ? Math.Clamp(vp.X, xMin, xMax) : (xMin + xMax) / 2;
        var y = yMin <= yMax ? Math.Clamp(vp.Y, yMin, yMax) : (yMin + yMax) / 2;
        return vp with { X = x, Y = y };
    }

    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reconnect radii are divided by zoom, so they stay a constant size on screen.
    /// </summary>
    private double ReconnectDotRadius => 4 / _viewport!.Zoom;

    private double ReconnectHitRadius => Math.Max(ReconnectDotRadius, ReconnectRadius / _viewport!.Zoom);

    private string AttributionPositionClass => BlowPanelPositionClass.For(AttributionPosition);

    private string ColorModeClass => ColorMode switch
    {
        BlowColorMode.Dark => "bit-blow-dark",
        BlowColorMode.System => "bit-blow-system",
        _ => string.Empty,
    };

    private string? MotionClass => ReducedMotion switch
    {
        BlowReducedMotion.Always => "bit-blow-reduce-motion",
        BlowReducedMotion.Never => "bit-blow-allow-motion",
        _ => null,
    };

    /// <summary>
    /// What a primary (button 0) gesture on empty pane does: pan while the pan key is held and button 0 pans,
    /// else a selection rectangle when the selection key is held or selection-on-drag is on, else pan.
    /// </summary>
    private enum PaneDrag
    {
        None,
        Pan,
        Select,
    }

    private PaneDrag PrimaryPaneDrag(bool selectionKeyHeld = false)
    {
        // Pan-on-drag counts only when mouse button 0 is among the pan buttons.
        var panActive = PanOnDrag && PanButtons.Contains(0);
        if (panActive && _panKeyHeld)
        {
            return PaneDrag.Pan;
        }

        if (ElementsSelectable && (selectionKeyHeld || SelectionOnDrag))
        {
            return PaneDrag.Select;
        }

        return panActive ? PaneDrag.Pan : PaneDrag.None;
    }

    private bool PaneFocusable => ElementsSelectable || NodesDraggable || NodesConnectable
        || ClipboardShortcutsEnabled || HistoryEnabled
        || (DeleteKeyEnabled && DeleteKeys.Count > 0 && (Nodes.Any(n => n.Selected) || Edges.Any(ed => ed.Selected)));

    private string InteractionClass
    {
        get
        {
            // The pane counts as pannable only while a pan button is actually configured;
            // the wheel classes apply only when the primary gesture does nothing.
            var pan = PrimaryPaneDrag();
            // When the primary gesture does nothing but another button pans, the pane still gets
            // the pan cursor class.
            var pane = (pan == PaneDrag.Pan || (pan == PaneDrag.None && PanOnDrag && PanButtons.Count > 0)) ? "bit-blow-pane-pan" : "";
            // Wheel page-scroll classes apply only when the primary drag neither pans nor selects.
            // The zoom class is added only when pinch zoom is off.
            var wheel = pan != PaneDrag.None ? "" : (ZoomOnPinch ? " bit-blow-page-scroll" : " bit-blow-page-scroll bit-blow-page-zoom");
            var draggable = NodesDraggable ? "" : " bit-blow-nodes-locked";
            return pane + wheel + draggable;
        }
    }

    private string ViewportStyle => string.Create(CultureInfo.InvariantCulture, $"transform:{_viewport!.ToTransform()};--bit-blow-zoom:{_viewport.Zoom};");

    private static BlowPosition ParsePosition(string? s) => s switch
    {
        "top" => BlowPosition.Top,
        "right" => BlowPosition.Right,
        "bottom" => BlowPosition.Bottom,
        "left" => BlowPosition.Left,
        _ => BlowPosition.Bottom,
    };

    private static BlowPosition OppositePosition(BlowPosition p) => p switch
    {
        BlowPosition.Top => BlowPosition.Bottom,
        BlowPosition.Bottom => BlowPosition.Top,
        BlowPosition.Left => BlowPosition.Right,
        _ => BlowPosition.Left,
    };

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // The disposed flag is set before the awaits, so callbacks arriving during teardown can
        // see it.
        _disposed = true;
        StopAutoPan();
        StopWheelGesture();
        StopViewportAnimation();

        await DisposeJsHandleAsync(_resizeObserver);
        _resizeObserver = null;
        await DisposeJsHandleAsync(_interactionGuards);
        _interactionGuards = null;

        _selfRef?.Dispose();
        _selfRef = null;

        if (_interop is not null)
        {
            await _interop.DisposeAsync();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>Disposes a passthrough JS handle, swallowing JS teardown failures.</summary>
    private static async ValueTask DisposeJsHandleAsync(IJSObjectReference? handle)
    {
        if (handle is null)
        {
            return;
        }

        try
        {
            // Dispose failures are swallowed whether the JS runtime is gone or the JS side throws.
            // The finally block still releases the reference.
            await handle.InvokeVoidAsync("dispose");
        }
        catch (Exception ex) when (IsInteropTeardown(ex) || ex is JSException)
        {
            // ignore
        }
        finally
        {
            try
            {
                await handle.DisposeAsync();
            }
            catch (Exception ex) when (IsInteropTeardown(ex) || ex is JSException)
            {
                // ignore
            }
        }
    }
}
