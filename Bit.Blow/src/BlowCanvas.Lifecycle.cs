using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// The canvas's lifecycle: parameters, the browser module, measuring nodes and handles, the
/// initial fit, the pane's rect and size, and the helpers the gesture code shares.
/// </summary>
public partial class BlowCanvas
{
    bool _initialized;
    bool _initRaised;
    int _callbackShape = -1;

    /// <summary>Whether a connection is being dragged, clicked or keyed.</summary>
    public bool IsConnecting => _connecting;

    /// <summary>The most serious validation issue at a handle, or null when it has none.</summary>
    public BlowValidationSeverity? ValidationSeverityAt(string nodeId, BlowHandleType handleType, string? handleId)
    {
        BlowValidationSeverity? worst = null;
        if (Validation is null) return null;
        foreach (var issue in Validation.ForNode(nodeId))
        {
            if (issue.PortType == handleType && BlowGraphIndex.SameHandle(issue.PortId, handleId)
                && (worst is null || issue.Severity > worst))
                worst = issue.Severity;
        }
        return worst;
    }

    /// <summary>Whether view moves jump rather than animate: always, never, or as the system asks.</summary>
    private bool ReducesMotion => ReducedMotion == BlowReducedMotion.Always
        || (ReducedMotion == BlowReducedMotion.System && _systemReducesMotion);

    protected override void OnParametersSet()
    {
        if (!_initialized)
        {
            _initialized = true;
            if (DefaultViewport is { } initial) _viewport = ResolveViewport(initial);
            _initialFitPending = FitViewOnInit;
        }
        // A controlled viewport is applied whenever the parent hands a new one.
        if (Viewport is { } controlled && controlled != _lastControlledViewport)
        {
            _lastControlledViewport = controlled;
            _viewport = ResolveViewport(controlled);
        }
        // The parent may have changed the lists in place, so the indexes and sizes are read anew.
        _indexDirty = true;
        _edgeIndexDirty = true;
        _needsMeasure = true;
        _pendingScope |= RenderScope.Full;
        SyncHistory();

        // The cached callbacks only carry the delegates the parameters asked for; a change of
        // which handlers are bound rebuilds them.
        var shape = (OnNodeDoubleClick.HasDelegate ? 1 : 0) | (OnNodeContextMenu.HasDelegate ? 2 : 0)
            | (OnSelectionContextMenu.HasDelegate ? 4 : 0) | (OnNodeMouseEnter.HasDelegate ? 8 : 0)
            | (OnNodeMouseMove.HasDelegate ? 16 : 0) | (OnNodeMouseLeave.HasDelegate ? 32 : 0)
            | (OnEdgeDoubleClick.HasDelegate ? 64 : 0) | (OnEdgeContextMenu.HasDelegate ? 128 : 0)
            | (OnEdgeMouseEnter.HasDelegate ? 256 : 0) | (OnEdgeMouseMove.HasDelegate ? 512 : 0)
            | (OnEdgeMouseLeave.HasDelegate ? 1024 : 0) | (AutoPanOnNodeFocus ? 2048 : 0) | (KeyboardConnections ? 4096 : 0);
        if (shape != _callbackShape)
        {
            _callbackShape = shape;
            _nodeCallbacks.Clear();
            _edgeCallbacks.Clear();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed) return;
        try
        {
            if (firstRender)
            {
                _interop = new BlowInterop(JS!);
                _selfRef = DotNetObjectReference.Create(this);
                await RefreshPaneRectAsync();
                _resizeObserver = await _interop.ObserveResizeAsync(_paneRef, _viewportRef, _selfRef);
                _systemReducesMotion = await _interop.PrefersReducedMotionAsync();
            }
            await InstallGuardsAsync();
            if (_needsMeasure) await MeasureNodesAsync();
            if (_keepFocusInPane)
            {
                _keepFocusInPane = false;
                await _interop!.KeepFocusAsync(_paneRef);
            }
            if (_initialFitPending && _paneRect is { Width: > 0, Height: > 0 } && Nodes.All(n => !n.Measured.IsEmpty || n.Hidden))
            {
                _initialFitPending = false;
                FitView(FitViewOptions ?? new BlowFitViewOptions());
            }
            if (!_initRaised && !_initialFitPending)
            {
                _initRaised = true;
                await OnInit.InvokeAsync(this);
            }
        }
        catch (Exception e) when (IsInteropTeardown(e) || _disposed)
        {
            return;
        }
        await FlushErrorsAsync();
    }

    /// <summary>
    /// Reads the rendered size of the nodes and the offsets of their handles, and redraws when they moved.
    /// </summary>
    private async Task MeasureNodesAsync()
    {
        var all = _remeasureAll || !_nodesInitialized;
        _needsMeasure = false;
        _remeasureAll = false;
        // Nodes with no size yet are always read, since the browser only reports what changed on its side.
        var unmeasured = Nodes.Where(n => n.Measured.IsEmpty).Select(n => n.Id).ToList();
        var measured = await _interop!.MeasureNodesAsync(new BlowElementReferenceLike(_viewportRef), _viewport.Zoom, changedOnly: !all, unmeasured);
        var changed = false;
        var index = Index;
        foreach (var m in measured)
        {
            if (!index.TryGetValue(m.Id, out var node)) continue;
            var size = new BlowDimensions(m.Width, m.Height);
            var handles = new Dictionary<string, BlowHandleBounds>(StringComparer.Ordinal);
            foreach (var h in m.Handles)
            {
                var type = h.Type == "target" ? BlowHandleType.Target : BlowHandleType.Source;
                var id = string.IsNullOrEmpty(h.HandleId) ? null : h.HandleId;
                handles[BlowHandleBounds.Key(type, id)] = new BlowHandleBounds(id ?? string.Empty, type, ParsePosition(h.Position), h.OffsetX, h.OffsetY, h.ConnectableEnd ?? true);
            }
            if (node.Measured == size && SameHandles(node.Handles, handles)) continue;
            node.Measured = size;
            node.Handles = handles;
            changed = true;
        }
        if (!_nodesInitialized && Nodes.Count > 0 && Nodes.All(n => !n.Measured.IsEmpty || n.Hidden))
        {
            _nodesInitialized = true;
            await OnNodesInitialized.InvokeAsync();
        }
        if (changed)
        {
            _nodeGrid = null;
            RenderGeometry();
        }
    }

    private static bool SameHandles(Dictionary<string, BlowHandleBounds> a, Dictionary<string, BlowHandleBounds> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var other) && other == p.Value);

    /// <summary>Installs the browser's input guards, again whenever the policy they enforce changed.</summary>
    private async Task InstallGuardsAsync()
    {
        var policy = new BlowInputPolicy(PreventScrolling, PanOnScroll, ZoomOnScroll, ZoomActivationKey?.ToString(),
            PanActivationKey, !DisableKeyboardA11y, SelectAllKeyEnabled, ClipboardShortcutsEnabled, HistoryEnabled,
            DeleteKeyEnabled ? string.Join("\u001F", DeleteKeys) : string.Empty);
        var installed = (NoDragClass, NoPanClass + "\u001F" + NoWheelClass, ReducedMotion.ToString(), policy);
        if (_installedGuards == installed) return;
        _installedGuards = installed;
        await DisposeJsHandleAsync(_interactionGuards);
        _interactionGuards = await _interop!.InstallInteractionGuardsAsync(_paneRef, NoDragClass, NoPanClass, NoWheelClass, policy);
    }

    /// <summary>The browser reports the pane's new rect after a resize or a scroll of the page.</summary>
    [JSInvokable]
    public async Task OnPaneResized(BlowDomRect rect)
    {
        var previous = _paneRect;
        _paneRect = rect;
        _paneRectStale = false;
        if (previous is not null && previous.Width == rect.Width && previous.Height == rect.Height) return;
        if (_initialFitPending) StateHasChanged();
        else RenderOverlay();
        await OnPaneResize.InvokeAsync(new BlowDimensions(rect.Width, rect.Height));
    }

    /// <summary>Reads the pane's rect from the browser.</summary>
    private async Task RefreshPaneRectAsync()
    {
        if (_interop is null || _disposed) return;
        var seq = ++_paneReadSeq;
        try
        {
            var rect = await _interop.GetRectAsync(new BlowElementReferenceLike(_paneRef));
            // A later read that finished first wins.
            if (seq != _paneReadSeq) return;
            _paneRect = rect;
            _paneRectStale = false;
            _staleGestureStart = null;
        }
        catch (Exception e) when (IsInteropTeardown(e))
        {
        }
    }

    /// <summary>Reads the pane's rect only when it is unknown or may have moved since it was read.</summary>
    private Task RefreshStalePaneRectAsync(bool rubberBand = false)
        => _paneRect is null || _paneRectStale || _staleGestureStart is not null ? RefreshPaneRectAsync() : Task.CompletedTask;

    /// <summary>Reads the pane's rect before a conversion that needs it, once no read is already under way.</summary>
    private Task ReadPaneForCheckAsync() => _paneCheck is { IsCompleted: false } pending ? pending : _paneCheck = RefreshPaneRectAsync();

    /// <summary>
    /// Notes the start of a pointer gesture. A pane rect that may be out of date is recorded, so the
    /// next move re-reads it before the gesture is drawn.
    /// </summary>
    private void MarkGestureStart(StaleGesture kind, long pointerId)
    {
        _staleGestureStart = _paneRect is null || _paneRectStale
            ? (kind, _paneRect, pointerId, Environment.TickCount64)
            : null;
    }

    /// <summary>Moves the view to a pose computed from the pane's size, once that size is known.</summary>
    private void MovePaneViewport(Func<BlowViewport?> compute)
    {
        if (_paneRect is not null && !_paneRectStale)
        {
            Apply();
            return;
        }
        _ = SurfaceFailureAsync(ReadThenApplyAsync());

        async Task ReadThenApplyAsync()
        {
            await RefreshPaneRectAsync();
            Apply();
        }

        void Apply()
        {
            if (compute() is not { } target) return;
            StopViewportAnimation();
            ApplyViewport(target);
        }
    }

    /// <summary>Animates the view to a pose computed from the pane's size over <paramref name="durationMs"/>.</summary>
    private async Task MovePaneViewportAsync(Func<BlowViewport?> compute, int durationMs)
    {
        if (_paneRect is null || _paneRectStale) await RefreshPaneRectAsync();
        if (compute() is not { } target) return;
        await AnimateViewportAsync(target, durationMs);
    }

    /// <summary>Whether an interop failure only means the browser side is gone or going.</summary>
    private static bool IsInteropTeardown(Exception e)
        => e is JSDisconnectedException or ObjectDisposedException or OperationCanceledException
            || e is InvalidOperationException { Message: var m } && m.Contains("JavaScript interop calls cannot be issued", StringComparison.Ordinal);

    /// <summary>Whether the node shows now: neither it nor an ancestor is hidden or collapsed away.</summary>
    private bool IsShownNow(BlowNode node)
    {
        if (node.Hidden) return false;
        var index = Index;
        var current = node;
        for (var hops = 0; hops++ < MaxParentDepth && current.ParentId is { } pid && index.TryGetValue(pid, out var parent); current = parent)
        {
            if (parent.Hidden || parent.Collapsed) return false;
        }
        return true;
    }

    private static string MarkerKey(BlowMarkerSpec spec) => spec.Key;

    /// <summary>Queues a problem for OnError; one fault keeps its key and is reported once.</summary>
    private void ReportError(string code, string id, string message)
    {
        if (_reportedErrors.Add(code + "\u001F" + id)) _pendingErrors.Add(new BlowError(code, message));
    }

    private async Task FlushErrorsAsync()
    {
        if (_pendingErrors.Count == 0) return;
        var errors = _pendingErrors.ToArray();
        _pendingErrors.Clear();
        foreach (var error in errors) await OnError.InvokeAsync(error);
    }

    /// <summary>
    /// Moves the render versions on from what changed since the last render; true when the layout
    /// (nodes, edges, geometry) has to be computed again.
    /// </summary>
    private bool AdvanceRenderVersions()
    {
        var scope = _pendingScope;
        _pendingScope = RenderScope.None;
        if (_viewport != _renderedViewport || _paneRect != _renderedPane)
        {
            _renderedViewport = _viewport;
            _renderedPane = _paneRect;
            _viewportVersion++;
        }
        var layout = _layerVersion == 0 || (scope & (RenderScope.Full | RenderScope.Geometry)) != 0;
        if (layout) _geometryVersion++;
        if ((scope & RenderScope.Full) != 0) _graphVersion++;
        return layout;
    }

    /// <summary>The callbacks of a rendered node, built once per node instance.</summary>
    private BlowNodeCallbacks CallbacksFor(BlowNode node)
    {
        if (_nodeCallbacks.TryGetValue(node, out var callbacks)) return callbacks;
        return _nodeCallbacks[node] = new BlowNodeCallbacks
        {
            DragStart = EventCallback.Factory.Create<PointerEventArgs>(this, e => StartNodeDrag(node, e)),
            Activate = EventCallback.Factory.Create<bool>(this, additive => ActivateNode(node, additive)),
            Connect = EventCallback.Factory.Create(this, () => OnNodeConnectKey(node)),
            Focus = NodeFocusHandler(node),
            Click = EventCallback.Factory.Create<MouseEventArgs>(this, _ => OnNodeClickHandler(node)),
            DoubleClick = NodeMouse(OnNodeDoubleClick, node),
            ContextMenu = NodeContextMenu(node),
            MouseEnter = NodeMouse(OnNodeMouseEnter, node),
            MouseMove = NodeMouse(OnNodeMouseMove, node),
            MouseLeave = NodeMouse(OnNodeMouseLeave, node),
        };
    }

    /// <summary>The callbacks of a rendered edge, built once per edge instance.</summary>
    private BlowEdgeCallbacks CallbacksFor(BlowEdge edge)
    {
        if (_edgeCallbacks.TryGetValue(edge, out var callbacks)) return callbacks;
        return _edgeCallbacks[edge] = new BlowEdgeCallbacks
        {
            Activate = EventCallback.Factory.Create<bool>(this, additive => ActivateEdge(edge, additive)),
            Select = EventCallback.Factory.Create<PointerEventArgs>(this, e => SelectEdge(edge, e)),
            Connect = EventCallback.Factory.Create(this, () => OnEdgeConnectKey(edge)),
            Click = EventCallback.Factory.Create<MouseEventArgs>(this, _ => OnEdgeClickHandler(edge)),
            DoubleClick = EdgeMouse(OnEdgeDoubleClick, edge),
            ContextMenu = EdgeMouse(OnEdgeContextMenu, edge),
            MouseEnter = EdgeMouse(OnEdgeMouseEnter, edge),
            MouseMove = EdgeMouse(OnEdgeMouseMove, edge),
            MouseLeave = EdgeMouse(OnEdgeMouseLeave, edge),
        };
    }

    /// <summary>Drops the callbacks of nodes and edges that are no longer in the lists.</summary>
    private void EvictStaleCallbacks()
    {
        if (_nodeCallbacks.Count > Nodes.Count)
        {
            var live = new HashSet<BlowNode>(Nodes, ReferenceEqualityComparer.Instance);
            foreach (var node in _nodeCallbacks.Keys.Where(n => !live.Contains(n)).ToList()) _nodeCallbacks.Remove(node);
        }
        if (_edgeCallbacks.Count > Edges.Count)
        {
            var live = new HashSet<BlowEdge>(Edges, ReferenceEqualityComparer.Instance);
            foreach (var edge in _edgeCallbacks.Keys.Where(e => !live.Contains(e)).ToList()) _edgeCallbacks.Remove(edge);
        }
    }
}
