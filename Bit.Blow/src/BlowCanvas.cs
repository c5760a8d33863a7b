/*
 * Partial Blazor component that holds the canvas's gesture state, its parameters and its render
 * bookkeeping. Fields are grouped by interaction (pan, marquee selection, node drag, wheel,
 * auto-pan, pinch, connection, resize), and each group is read and written by the matching
 * handlers. Render requests are split into scopes: StateHasChanged, RenderOverlay and
 * RenderGeometry each OR a flag into _pendingScope before asking Blazor to render. Before
 * rendering, UpdateRenderSettings builds node and edge render settings. Their state delegates
 * compute per-node degree counts, which are cached until _graphVersion changes, and sort
 * validation issues by severity.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// The Blow canvas.
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    ElementReference _paneRef;
    ElementReference _viewportRef;

    /// <summary>
    /// _paneRect is the last pane rectangle read from the DOM; _paneRectStale marks it as needing a
    /// fresh read, and _paneReadSeq counts those reads.
    /// </summary>
    BlowDomRect _paneRect;
    bool _paneRectStale;
    long _paneReadSeq;
    (StaleGesture Kind, BlowDomRect Rect, long Seq, double Start)? _staleGestureStart;
    long _gestureId;

    BlowInterop? _interop;

    DotNetObjectReference<BlowCanvas>? _selfRef;

    IJSObjectReference? _resizeObserver;

    IJSObjectReference? _interactionGuards;

    (string EscapeKey, string ViewKey, string ReducedMotion, BlowInputPolicy Policy)? _installedGuards;

    /// <summary>
    /// The values are distinct bits, so several requests made between two renders combine with |
    /// into one value instead of replacing each other.
    /// </summary>
    [Flags]
    enum RenderScope { None = 0, Full = 1, Overlay = 2, Geometry = 4 }

    /// <summary>
    /// Holds every scope requested since it was last consumed. Because requests are OR-ed in, a
    /// Full request followed by an Overlay request still leaves the Full bit set.
    /// </summary>
    RenderScope _pendingScope;

    /// <summary>
    /// Version counters bumped when the matching part of the canvas changes. _graphVersion doubles
    /// as the RenderEpoch in both settings objects and as the key that invalidates the degree cache
    /// in NodeStateOf.
    /// </summary>
    int _viewportVersion, _geometryVersion, _graphVersion, _connectionVersion;
    BlowViewport _renderedViewport;
    BlowDomRect _renderedPane;
    // Cached so the render settings keep the same delegates from one render to the next.
    Func<BlowNode, BlowNodeState>? _nodeStateOf;
    Func<BlowEdge, BlowEdgeState>? _edgeStateOf;
    Func<string, string>? _nodeNameOf;
    int _layerVersion;
    bool _nodesInitialized;
    const int MaxParentDepth = 50;
    BlowViewport? _lastControlledViewport;

    bool _panning;
    bool _panKeyHeld;
    double _panStartX;
    double _panStartY;
    BlowViewport _panStartViewport;
    bool _suppressNextClick;
    bool _clearSelectionOnClick;

    bool _selecting;
    BlowXYPosition _selStart;
    BlowXYPosition _selEnd;
    bool _selAdditive;

    bool _draggingNodes;
    bool _dragArmed;
    BlowNode? _dragPrimary;
    double _dragStartClientX;
    double _dragStartClientY;
    BlowXYPosition _dragStartFlow;
    BlowRect _dragPrimaryStartRect;

    CancellationTokenSource? _wheelIdleCts;
    bool _wheelActive;
    const int WheelIdleDelayMs = 160;
    ViewportTransition? _viewportTransition;

    CancellationTokenSource? _autoPanCts;
    (double X, double Y)? _autoPanVector;
    (double X, double Y)? _autoPanPointer;
    bool _autoPanned;
    long? _capturedPointerId;
    const long NoPointer = -1L;

    bool _pinching;
    double _pinchStartDistance;
    BlowViewport _pinchStartViewport;
    BlowXYPosition _pinchAnchor;

    bool _connecting;
    bool _connMoved;
    double _connStartClientX;
    double _connStartClientY;
    ConnectionSource? _connSource;
    BlowXYPosition _connEnd;
    double _connEndClientX;
    double _connEndClientY;
    bool _connEndValid;
    (string NodeId, string HandleId, BlowHandleType Type)? _connHover;
    (string NodeId, string HandleId, BlowHandleType Type)? _connSnap;
    (string NodeId, string HandleId, BlowHandleType Type, BlowConnectionRejection Rejection)? _connNear;
    BlowConnectionRejection _connRejection;
    bool _connDropping;
    BlowEdge? _reconnectEdge;
    bool _reconnectRewired;

    bool _resizing;
    BlowNode? _resizeNode;
    BlowResizeDirection _resizeDir;
    double _resizeStartClientX;
    double _resizeStartClientY;
    BlowXYPosition _resizeStartPos;
    BlowDimensions _resizeStartSize;
    (double? Width, double? Height) _resizeOriginalSize;
    double _resizeMinW;
    double _resizeMinH;
    bool _resizeKeepAspect;

    bool _initialFitPending;
    bool _disposed;
    bool _systemReducesMotion;
    BlowDomRect _reportedPaneRect;
    bool _paneSizeJustRead;
    Task? _paneCheck;
    bool _remeasureAll;
    BlowSpatialGrid<BlowNode>? _nodeGrid;
    HashSet<string>? _dragSubtree;
    const double MaxWheelZoomStep = 0.2;

    string? _keyHandled;
    bool _keepFocusInPane;

    BlowNode? _pressedNode;
    BlowNode? _clickedNode;

    bool _deselected;

    /// <summary>
    /// A zero-width space, which takes no visible room when rendered.
    /// </summary>
    const char RepeatMarker = '\u200B';

    BlowHistory? _history;
    bool _restoring;

    bool _probeConnectionHover;

    const int MaxConfirmations = 3;
    BlowConnectionSession? _connSession;
    BlowHandleCounts _handleCounts;

    bool _keyboardConnecting;
    bool _keyboardAimValid;

    const double FineStep = 5d;
    const double CoarseStep = 25d;

    /// <summary>
    /// Filled by Blazor's dependency injection; declared nullable, so code using it must cope with
    /// null.
    /// </summary>
    [Inject]
    IJSRuntime? JS { get; set; }

    [Parameter] public RenderFragment<BlowNode>? NodeTemplate { get; set; }
    [Parameter] public RenderFragment<BlowEdgeContext>? EdgeTemplate { get; set; }
    [Parameter] public RenderFragment<BlowEdgeContext>? EdgeLabelTemplate { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public EventCallback<BlowConnection> OnConnect { get; set; }
    [Parameter] public EventCallback<BlowConnectionStartInfo> OnConnectStart { get; set; }
    [Parameter] public EventCallback<BlowConnectEndInfo> OnConnectEnd { get; set; }
    [Parameter] public EventCallback<BlowConnectionLineContext> OnConnectionChange { get; set; }
    [Parameter] public RenderFragment<BlowConnectionLineContext>? ConnectionLineTemplate { get; set; }
    [Parameter] public EventCallback<BlowEdgeReconnect> OnReconnect { get; set; }
    [Parameter] public EventCallback<BlowEdgeReconnectStart> OnReconnectStart { get; set; }
    [Parameter] public EventCallback<BlowEdgeReconnectEnd> OnReconnectEnd { get; set; }
    [Parameter] public Func<BlowConnection, bool>? IsValidConnection { get; set; }

    [Parameter] public EventCallback<BlowGraphChange> OnGraphChanged { get; set; }
    [Parameter] public EventCallback<List<BlowNode>> NodesChanged { get; set; }
    [Parameter] public EventCallback<List<BlowEdge>> EdgesChanged { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<BlowNode>> OnNodesDelete { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<BlowEdge>> OnEdgesDelete { get; set; }
    [Parameter] public EventCallback<BlowSelectionChange> OnDelete { get; set; }
    [Parameter] public EventCallback<BlowNode> OnNodeClick { get; set; }
    [Parameter] public EventCallback<BlowEdge> OnEdgeClick { get; set; }
    [Parameter] public EventCallback<BlowViewport> OnViewportChanged { get; set; }
    [Parameter] public EventCallback<BlowDimensions> OnPaneResize { get; set; }
    [Parameter] public BlowViewport? Viewport { get; set; }

    [Parameter] public EventCallback<BlowNodeMouseEvent> OnNodeDoubleClick { get; set; }
    [Parameter] public EventCallback<BlowNodeMouseEvent> OnNodeContextMenu { get; set; }
    [Parameter] public EventCallback<BlowNodeMouseEvent> OnNodeMouseEnter { get; set; }
    [Parameter] public EventCallback<BlowNodeMouseEvent> OnNodeMouseMove { get; set; }
    [Parameter] public EventCallback<BlowNodeMouseEvent> OnNodeMouseLeave { get; set; }
    [Parameter] public EventCallback<BlowNode> OnNodeDragStart { get; set; }
    [Parameter] public EventCallback<BlowNode> OnNodeDrag { get; set; }
    [Parameter] public EventCallback<BlowNode> OnNodeDragStop { get; set; }

    [Parameter] public EventCallback<BlowEdgeMouseEvent> OnEdgeDoubleClick { get; set; }
    [Parameter] public EventCallback<BlowEdgeMouseEvent> OnEdgeContextMenu { get; set; }
    [Parameter] public EventCallback<BlowEdgeMouseEvent> OnEdgeMouseEnter { get; set; }
    [Parameter] public EventCallback<BlowEdgeMouseEvent> OnEdgeMouseMove { get; set; }
    [Parameter] public EventCallback<BlowEdgeMouseEvent> OnEdgeMouseLeave { get; set; }

    [Parameter] public EventCallback<MouseEventArgs> OnPaneClick { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnPaneContextMenu { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnPaneMouseMove { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnPaneMouseEnter { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnPaneMouseLeave { get; set; }
    [Parameter] public EventCallback<WheelEventArgs> OnPaneScroll { get; set; }

    [Parameter] public EventCallback<BlowNode> OnNodeResizeStart { get; set; }
    [Parameter] public EventCallback<BlowNode> OnNodeResize { get; set; }
    [Parameter] public EventCallback<BlowNode> OnNodeResizeEnd { get; set; }

    [Parameter] public EventCallback<BlowViewport> OnMoveStart { get; set; }
    [Parameter] public EventCallback<BlowViewport> OnMove { get; set; }
    [Parameter] public EventCallback<BlowViewport> OnMoveEnd { get; set; }

    [Parameter] public EventCallback<PointerEventArgs> OnSelectionStart { get; set; }
    [Parameter] public EventCallback<PointerEventArgs> OnSelectionEnd { get; set; }
    [Parameter] public EventCallback<BlowSelectionChange> OnSelectionChange { get; set; }
    [Parameter] public EventCallback<BlowSelectionMouseEvent> OnSelectionDragStart { get; set; }
    [Parameter] public EventCallback<BlowSelectionMouseEvent> OnSelectionDrag { get; set; }
    [Parameter] public EventCallback<BlowSelectionMouseEvent> OnSelectionDragStop { get; set; }
    [Parameter] public EventCallback<BlowSelectionMouseEvent> OnSelectionContextMenu { get; set; }
    [Parameter] public bool SelectionOnDrag { get; set; }
    [Parameter] public bool ConnectOnClick { get; set; }

    [Parameter] public BlowValidationResult? Validation { get; set; }
    [Parameter] public IReadOnlyDictionary<string, BlowRunState>? RunStates { get; set; }
    [Parameter] public IBlowEdgeRouter? Routing { get; set; }

    [Parameter] public BlowModifierKey MultiSelectionKey { get; set; }
    [Parameter] public BlowEdgeType DefaultEdgeType { get; set; }
    [Parameter] public BlowDefaultEdgeOptions DefaultEdgeOptions { get; set; }
    [Parameter] public BlowConnectionMode ConnectionMode { get; set; }
    [Parameter] public BlowEdgeType ConnectionLineType { get; set; }
    [Parameter] public string? ConnectionLineStyle { get; set; }
    [Parameter] public string? ConnectionLineClass { get; set; }
    [Parameter] public string? DefaultMarkerColor { get; set; }
    [Parameter] public BlowColorMode ColorMode { get; set; }
    [Parameter] public BlowReducedMotion ReducedMotion { get; set; }
    [Parameter] public BlowSelectionMode SelectionMode { get; set; }
    [Parameter] public bool ElevateEdgesOnSelect { get; set; }
    [Parameter] public BlowZIndexMode ZIndexMode { get; set; }
    [Parameter] public BlowPanOnScrollMode PanOnScrollMode { get; set; }
    [Parameter] public bool HideAttribution { get; set; }
    [Parameter] public EventCallback<BlowError> OnError { get; set; }
    [Parameter] public EventCallback OnNodesInitialized { get; set; }
    [Parameter] public BlowViewport? DefaultViewport { get; set; }
    [Parameter] public EventCallback<BlowCanvas> OnInit { get; set; }
    [Parameter] public Func<IReadOnlyList<BlowNode>, IReadOnlyList<BlowEdge>, bool>? OnBeforeDelete { get; set; }
    [Parameter] public bool FitViewOnInit { get; set; }
    [Parameter] public BlowFitViewOptions FitViewOptions { get; set; }
    [Parameter] public bool OnlyRenderVisibleElements { get; set; }
    [Parameter] public bool PanOnScroll { get; set; }
    [Parameter] public BlowModifierKey? ZoomActivationKey { get; set; }
    [Parameter] public bool AllowSelfConnections { get; set; }
    [Parameter] public bool PreventCycles { get; set; }
    [Parameter] public Func<string, string, bool>? ConnectionTypeCompatibility { get; set; }
    [Parameter] public Func<BlowConnection, Task<bool>>? OnBeforeConnect { get; set; }
    [Parameter] public bool ClipboardShortcutsEnabled { get; set; }
    [Parameter] public bool HistoryEnabled { get; set; }
    [Parameter] public EventCallback<BlowHistoryState> OnHistoryChanged { get; set; }
    [Parameter] public EventCallback<BlowFragment> OnPaste { get; set; }
    [Parameter] public bool DisableKeyboardA11y { get; set; }
    [Parameter] public bool SnapToGrid { get; set; }
    [Parameter] public bool SnapToGuides { get; set; }
    [Parameter] public BlowRect? TranslateExtent { get; set; }
    [Parameter] public BlowRect? NodeExtent { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Collects every attribute the caller sets that matches no declared parameter. PaneDescribedBy
    /// reads a caller-supplied aria-describedby from here so it can merge it with the canvas's own
    /// description id.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Set when an ancestor cascades a value under this name; IsNested is derived from it being
    /// non-null.
    /// </summary>
    [CascadingParameter(Name = "Bit.Blow.Context")]
    IBlowContext? EnclosingFlow { get; set; }

    bool IsNested => EnclosingFlow is not null;

    /// <summary>
    /// Builds element ids for help text, for example kind "node" gives "bit-blow-node-help-"
    /// followed by _idPrefix.
    /// </summary>
    string DescriptionId(string kind) => "bit-blow-" + kind + "-help-" + _idPrefix;

    /// <summary>
    /// The pane's own id is dropped in two cases: when the instructions are still the library
    /// default and keyboard use is disabled or nothing is focusable, or when the instructions are
    /// empty. A caller's aria-describedby comes first, then the own id, joined by a space. For
    /// example, caller "notes" with own id kept gives "notes bit-blow-pane-help-" plus the prefix.
    /// A whitespace-only caller value is ignored.
    /// </summary>
    string? PaneDescribedBy
    {
        get
        {
            var instructions = AriaLabels.PaneInstructions;
            var own = (instructions == BlowAriaLabels.Default.PaneInstructions
                       && (DisableKeyboardA11y || !NodesFocusable && !EdgesFocusable))
                      || string.IsNullOrEmpty(instructions)
                ? null
                : DescriptionId("pane");
            var consumer = AdditionalAttributes?.GetValueOrDefault("aria-describedby")?.ToString();
            if (!string.IsNullOrWhiteSpace(consumer))
                return own is not null ? consumer + " " + own : consumer;
            return own;
        }
    }

    /// <summary>
    /// Yields an id only when nodes can take keyboard focus and there are node instructions to
    /// point at; otherwise null, so no dangling reference is rendered.
    /// </summary>
    string? NodeDescriptionId
        => !DisableKeyboardA11y && NodesFocusable && !string.IsNullOrEmpty(AriaLabels.NodeInstructions)
            ? DescriptionId("node")
            : null;

    /// <summary>
    /// Same rule as NodeDescriptionId, applied to edges and EdgeInstructions.
    /// </summary>
    string? EdgeDescriptionId
        => !DisableKeyboardA11y && EdgesFocusable && !string.IsNullOrEmpty(AriaLabels.EdgeInstructions)
            ? DescriptionId("edge")
            : null;

    /// <summary>
    /// Declared with new, so it hides the base method only where this class calls it directly;
    /// calls through a ComponentBase reference reach the base version. It always records a Full
    /// scope, even when InEdit suppresses the render, so the next render that does happen still
    /// sees the full request.
    /// </summary>
    new void StateHasChanged()
    {
        _pendingScope |= RenderScope.Full;
        if (InEdit) return;
        base.StateHasChanged();
    }

    /// <summary>
    /// Calls the base method directly, so unlike the full path it renders even while InEdit is
    /// true.
    /// </summary>
    void RenderOverlay()
    {
        _pendingScope |= RenderScope.Overlay;
        base.StateHasChanged();
    }

    /// <summary>
    /// Like RenderOverlay, it bypasses the InEdit check and requests a render with only the
    /// Geometry bit added.
    /// </summary>
    void RenderGeometry()
    {
        _pendingScope |= RenderScope.Geometry;
        base.StateHasChanged();
    }

    /// <summary>
    /// Each settings object is replaced only when SameAs reports that some input differs; otherwise
    /// the existing instance is kept as is. The state and name delegates are created once through
    /// ??= and carried into every replacement, so a rebuilt settings object still holds the same
    /// delegate instances.
    /// </summary>
    void UpdateRenderSettings()
    {
        var nodesFocusable = !DisableKeyboardA11y && NodesFocusable;
        // In Manual z-index mode nodes are elevated neither on select nor while dragging; in any
        // other mode dragging always elevates, while selection elevates only when
        // ElevateNodesOnSelect is set.
        var elevate = ZIndexMode != BlowZIndexMode.Manual && ElevateNodesOnSelect;
        var elevateWhileDragging = ZIndexMode != BlowZIndexMode.Manual;
        // Nodes get a connection key only when KeyboardConnections is on; a null key is passed
        // otherwise.
        var nodeConnectionKey = KeyboardConnections ? ConnectionKey : null;
        if (!_nodeSettings.SameAs(NodeTemplate, _graphVersion, nodesFocusable, NodeDescriptionId, elevate, elevateWhileDragging, AriaLabels, nodeConnectionKey))
        {
            _nodeSettings = new BlowNodeRenderSettings
            {
                Template = NodeTemplate,
                RenderEpoch = _graphVersion,
                Focusable = nodesFocusable,
                DescribedBy = NodeDescriptionId,
                Elevate = elevate,
                ElevateWhileDragging = elevateWhileDragging,
                AriaLabels = AriaLabels,
                ConnectionKey = nodeConnectionKey,
                State = _nodeStateOf ??= NodeStateOf,
            };
        }

        var edgesFocusable = !DisableKeyboardA11y && EdgesFocusable;
        // SuppressLabel is true whenever the caller supplies an EdgeLabelTemplate.
        var suppressLabel = EdgeLabelTemplate is not null;
        // Edges get the shared ConnectionKey only when KeyboardReconnections is on.
        var edgeConnectionKey = KeyboardReconnections ? ConnectionKey : null;
        if (!_edgeSettings.SameAs(EdgeTemplate, suppressLabel, _graphVersion, edgesFocusable, EdgeDescriptionId, AriaLabels, edgeConnectionKey))
        {
            _edgeSettings = new BlowEdgeRenderSettings
            {
                Template = EdgeTemplate,
                SuppressLabel = suppressLabel,
                RenderEpoch = _graphVersion,
                Focusable = edgesFocusable,
                DescribedBy = EdgeDescriptionId,
                AriaLabels = AriaLabels,
                ConnectionKey = edgeConnectionKey,
                State = _edgeStateOf ??= EdgeStateOf,
                NodeName = _nodeNameOf ??= NameOf,
            };
        }
    }

    /// <summary>
    /// Degree counts for every node are rebuilt in one pass over all edges the first time any node
    /// is asked about after _graphVersion changes. Later calls within the same version only look up
    /// the dictionary.
    /// </summary>
    BlowNodeState NodeStateOf(BlowNode node)
    {
        if (_degreesVersion != _graphVersion)
        {
            _degrees.Clear();
            // The value of Index is discarded; reading it runs its getter before DisplayedEndpoint
            // is used in the loop.
            _ = Index;
            foreach (var edge in Edges)
            {
                // Hidden or non-visible edges are not counted, and neither are edges for which
                // either endpoint has no displayed node. Counts go to the displayed endpoint's id,
                // which may differ from edge.Source or edge.Target.
                if (edge.Hidden || !IsEdgeVisible(edge)) continue;
                if (DisplayedEndpoint(edge.Source, out _) is not { } source) continue;
                if (DisplayedEndpoint(edge.Target, out _) is not { } target) continue;
                // Each counted edge adds one outgoing to its source and one incoming to its
                // target. For example, A→B gives A (0 in, 1 out) and B (1 in, 0 out), and a
                // self-loop A→A gives A (1, 1).
                var (sourceIn, sourceOut) = _degrees.GetValueOrDefault(source.Id);
                _degrees[source.Id] = (sourceIn, sourceOut + 1);
                var (targetIn, targetOut) = _degrees.GetValueOrDefault(target.Id);
                _degrees[target.Id] = (targetIn + 1, targetOut);
            }
            _degreesVersion = _graphVersion;
        }

        // A node with no counted edges is missing from the map, so GetValueOrDefault yields (0,
        // 0).
        var (incoming, outgoing) = _degrees.GetValueOrDefault(node.Id);
        var issues = MostSeriousFirst(Validation?.ForNode(node.Id));
        // Both a null RunStates and a node id absent from it yield the default run state.
        BlowRunState runState = RunStates is null ? default : RunStates.GetValueOrDefault(node.Id);
        return new BlowNodeState(node, incoming, outgoing, issues, runState);
    }

    BlowEdgeState EdgeStateOf(BlowEdge edge)
        => new BlowEdgeState(edge, MostSeriousFirst(Validation?.ForEdge(edge.Id)));

    /// <summary>
    /// Null or empty input returns the shared empty array, and a single issue is returned as given.
    /// Two or more issues are copied into a new list ordered by descending Severity;
    /// OrderByDescending is stable, so issues of equal severity keep their original order.
    /// </summary>
    static IReadOnlyList<BlowValidationIssue> MostSeriousFirst(IReadOnlyList<BlowValidationIssue>? issues)
    {
        if (issues is null || issues.Count == 0) return Array.Empty<BlowValidationIssue>();
        if (issues.Count == 1) return issues;
        return issues.OrderByDescending(i => i.Severity).ToList();
    }
}
