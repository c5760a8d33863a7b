/*
 * Holds the canvas component's private state (per-instance prefixes, viewport, caches, registries,
 * drag, pointer and routing data) and its Blazor parameters with their defaults. It also has a
 * helper that computes how far to shift a span to keep it in view, and an ordered event raiser for
 * the end of a move. Rendering goes through a chain of nested cascading values.
 * RenderContextCascade shares the component itself as IBlowContext. Each later method wraps the
 * next one with one integer counter: viewport, geometry, graph, then connection. The innermost one
 * hands off to RenderCanvasContent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Blow;

public partial class BlowCanvas
{
    /// <summary>
    /// A fresh GUID in "N" format, which is 32 hex digits with no hyphens, so every canvas instance
    /// gets a different prefix.
    /// </summary>
    private readonly string _idPrefix = Guid.NewGuid().ToString("N");
    /// <summary>
    /// A fixed text plus a per-instance GUID, so two canvases on one page never produce the same
    /// marker prefix.
    /// </summary>
    private readonly string _markerPrefix = $"bit-blow-arrow-{Guid.NewGuid():N}";
    private BlowViewport _viewport = BlowViewport.Identity;
    private bool _needsMeasure = true;

    // ---- callback registries, reconciled each OnParametersSet ---------------
    // We give every node one NodeCallbacks and hand the same instance out on every render, so
    // the child node gets identical parameters and the framework skips its whole subtree; only
    // the nodes the consumer actually replaced (a different instance or delegates) re-render.
    private readonly Dictionary<BlowNode, BlowNodeCallbacks> _nodeCallbacks =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keys are compared by reference, like the node registry. An edge type that overrides Equals
    /// still gets one entry per instance.
    /// </summary>
    private readonly Dictionary<BlowEdge, BlowEdgeCallbacks> _edgeCallbacks =
        new(ReferenceEqualityComparer.Instance);
    private BlowNodeRenderSettings _nodeSettings = new();
    private BlowEdgeRenderSettings _edgeSettings = new();
    /// <summary>Per-node attached-edge counts, rebuilt in OnParametersSet. Handles and parts query
    /// this per node every render, and scanning Edges × handles × nodes was quadratic on
    /// large graphs; this keeps it O(1) per node.</summary>
    private readonly Dictionary<string, (int Source, int Target)> _degrees =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1, which differs from any non-negative version it is compared with.
    /// </summary>
    private int _degreesVersion = -1;
    /// <summary>
    /// String keys use the default ordinal equality here.
    /// </summary>
    private readonly Dictionary<string, BlowHandleRegistration> _handles = new();
    // ---- diagnostic reporting ------------------------------------------------
    // Problems this canvas hands the consumer's OnError: empty node id, duplicate node/edge
    // ids (first one wins), deleting a node or edge that no longer exists. Queued while the
    // tree is being built or a set-based delete mutates a collection, then flushed outside
    // render. BlowError.Key dedupes across a graph that never changes.
    private readonly List<BlowError> _pendingErrors = [];
    /// <summary>
    /// Keys of errors already reported. A queued error whose key is in this set is not reported
    /// again.
    /// </summary>
    private readonly HashSet<string> _reportedErrors = [];
    /// <summary>
    /// Starts dirty so the id index is built before its first use.
    /// </summary>
    private bool _indexDirty = true;
    // Id→node map for the render data. Carries the first occurrence of a duplicate id.
    private readonly Dictionary<string, BlowNode> _index = new();
    private readonly Dictionary<string, BlowEdgeLayout.Nesting> _nesting = new();
    private readonly Dictionary<string, BlowEdgeContext> _edgeContexts = new();
    private readonly List<BlowNode> _renderNodes = [];
    private readonly List<BlowEdge> _renderEdges = [];

    // ---- edge index ----------------------------------------------------------
    private bool _edgeIndexDirty = true;
    /// <summary>
    /// Id-to-edge lookup, kept separate from the node index and marked dirty on its own.
    /// </summary>
    private readonly Dictionary<string, BlowEdge> _edgeIndex = [];
    // ---- marker registry -----------------------------------------------------
    // BlowMarkerSpec is a record — value equality means two edges with value-equal arrows share one
    // <marker> without any extra dedupe logic.
    private readonly Dictionary<string, BlowMarkerSpec> _markerDefs = [];
    /// <summary>
    /// Reverse of _markerDefs, from spec to key. Because BlowMarkerSpec is a record, a value-equal
    /// spec finds the key already assigned.
    /// </summary>
    private readonly Dictionary<BlowMarkerSpec, string> _markerKeys = [];
    // ---- selection change events ---------------------------------------------
    private readonly HashSet<string> _lastSelection = new();
    // ---- live announcements --------------------------------------------------
    private string _liveMessage = string.Empty;
    private readonly HashSet<string> _preSelected = new();
    /// <summary>
    /// Keys use the default equality of object, so keys without their own Equals match only by
    /// reference.
    /// </summary>
    private readonly Dictionary<object, RenderFragment> _viewportPortals = [];
    /// <summary>
    /// Nodes moving in the current drag, each paired with its position when the drag began.
    /// </summary>
    private readonly List<(BlowNode Node, BlowXYPosition Start)> _dragSet = [];
    /// <summary>
    /// Position and optional width and height captured per node, kept alongside the drag set.
    /// </summary>
    private readonly Dictionary<BlowNode, (BlowXYPosition Position, double? Width, double? Height)> _dragOriginals = [];
    private IReadOnlyList<BlowAlignmentGuide> _guides = [];
    /// <summary>
    /// One entry per pointer id, holding that pointer's last known coordinates.
    /// </summary>
    private readonly Dictionary<long, (double X, double Y)> _activePointers = [];

    /// <summary>
    /// Defaults to double.MaxValue on both axes, so no upper size bound applies until a finite
    /// value is set.
    /// </summary>
    private double _resizeMaxW = double.MaxValue, _resizeMaxH = double.MaxValue;

    private readonly Dictionary<string, BlowNode> _reportedTo = new(StringComparer.Ordinal);
    private readonly HashSet<string> _remeasure = new(StringComparer.Ordinal);
    /// <summary>
    /// Per id, the key the route was computed for, the obstacle rectangles used and the resulting
    /// path, which may be null.
    /// </summary>
    private readonly Dictionary<string, (RouteKey Key, List<BlowRect> Obstacles, BlowPathResult? Path)> _routes =
        new(StringComparer.Ordinal);
    private BlowFragment _clipboard = BlowFragment.Empty;
    /// <summary>
    /// An AsyncLocal value flows with the async execution context, so each logical async flow sees
    /// its own edit scope object.
    /// </summary>
    private readonly AsyncLocal<object> _editScope = new();
    private readonly HashSet<object> _openEdits = [];

    /// <summary>
    /// Marked EditorRequired, so tooling warns when a consumer omits it. Without a value it falls
    /// back to an empty list.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public List<BlowNode> Nodes { get; set; } = [];

    [Parameter]
    public List<BlowEdge> Edges { get; set; } = [];

    [Parameter]
    public bool EdgesReconnectable { get; set; } = true;

    [Parameter]
    public double ReconnectRadius { get; set; } = 10;

    /// <summary>
    /// Nullable. Shift is the default, and null is an allowed value.
    /// </summary>
    [Parameter]
    public BlowModifierKey? SelectionKey { get; set; } = BlowModifierKey.Shift;

    /// <summary>
    /// MinZoom and MaxZoom default to a range of 0.2 to 2.5.
    /// </summary>
    [Parameter]
    public double MinZoom { get; set; } = 0.2;

    [Parameter]
    public double MaxZoom { get; set; } = 2.5;

    [Parameter]
    public double ConnectionRadius { get; set; } = 20;

    [Parameter]
    public string ConnectionKey { get; set; } = "c";

    [Parameter]
    public BlowXYPosition NodeOrigin { get; set; } = new(0, 0);

    [Parameter]
    public bool SelectEdgesOnSelectionBox { get; set; } = true;

    [Parameter]
    public bool ElevateNodesOnSelect { get; set; } = true;

    [Parameter]
    public bool SelectNodesOnDrag { get; set; } = true;

    [Parameter]
    public double ConnectionDragThreshold { get; set; } = 1;

    [Parameter]
    public bool AutoPanOnNodeDrag { get; set; } = true;

    [Parameter]
    public bool AutoPanOnConnect { get; set; } = true;

    [Parameter]
    public bool AutoPanOnNodeFocus { get; set; } = true;

    [Parameter]
    public int AutoPanOnNodeFocusDuration { get; set; } = 200;

    [Parameter]
    public double AutoPanSpeed { get; set; } = 15;

    [Parameter]
    public double AutoPanMargin { get; set; } = 30;

    [Parameter]
    public BlowPanelPosition AttributionPosition { get; set; } = BlowPanelPosition.BottomRight;

    [Parameter]
    public bool PreventScrolling { get; set; } = true;

    [Parameter]
    public string AriaLabel { get; set; } = "Flow diagram";

    [Parameter]
    public BlowAriaLabels AriaLabels { get; set; } = BlowAriaLabels.Default;

    [Parameter]
    public string NoDragClass { get; set; } = "nodrag";

    [Parameter]
    public string NoPanClass { get; set; } = "nopan";

    [Parameter]
    public string NoWheelClass { get; set; } = "nowheel";

    [Parameter]
    public bool PanOnDrag { get; set; } = true;

    /// <summary>
    /// Mouse button numbers as reported by DOM pointer events. 0 is the primary button.
    /// </summary>
    [Parameter]
    public IReadOnlyList<int> PanButtons { get; set; } = [0];

    /// <summary>
    /// A single space is the DOM KeyboardEvent.key value of the space bar.
    /// </summary>
    [Parameter]
    public string PanActivationKey { get; set; } = " ";

    [Parameter]
    public bool ZoomOnScroll { get; set; } = true;

    [Parameter]
    public double PanOnScrollSpeed { get; set; } = 0.5;

    [Parameter]
    public bool ZoomOnDoubleClick { get; set; } = true;

    [Parameter]
    public bool ZoomOnPinch { get; set; } = true;

    [Parameter]
    public bool NodesDraggable { get; set; } = true;

    [Parameter]
    public bool NodesConnectable { get; set; } = true;

    [Parameter]
    public bool ElementsSelectable { get; set; } = true;

    [Parameter]
    public bool DeleteKeyEnabled { get; set; } = true;

    /// <summary>
    /// DOM key names. Either Delete or Backspace matches by default.
    /// </summary>
    [Parameter]
    public IReadOnlyList<string> DeleteKeys { get; set; } = ["Delete", "Backspace"];

    [Parameter]
    public bool PreventDuplicateEdges { get; set; } = true;

    [Parameter]
    public bool SelectAllKeyEnabled { get; set; } = true;

    /// <summary>
    /// Default history capacity of 100.
    /// </summary>
    [Parameter]
    public int HistoryCapacity { get; set; } = 100;

    /// <summary>
    /// Default paste offset of 24 units on each axis.
    /// </summary>
    [Parameter]
    public BlowXYPosition PasteOffset { get; set; } = new(24, 24);

    [Parameter]
    public double NodeDragThreshold { get; set; } = 1;

    [Parameter]
    public double NodeClickDistance { get; set; } = 3;

    [Parameter]
    public double PaneClickDistance { get; set; } = 3;

    [Parameter]
    public bool NodesFocusable { get; set; } = true;

    [Parameter]
    public bool EdgesFocusable { get; set; } = true;

    [Parameter]
    public double GuideDistance { get; set; } = 6;

    [Parameter]
    public string GuideColor { get; set; } = "#f43f5e";

    /// <summary>
    /// SnapGridX and SnapGridY both default to 15.
    /// </summary>
    [Parameter]
    public double SnapGridX { get; set; } = 15;

    [Parameter]
    public double SnapGridY { get; set; } = 15;

    /// <summary>
    /// The two callbacks run one after the other. OnMoveEnd is not invoked until
    /// OnViewportChanged's task finishes, and both receive the same _viewport value.
    /// </summary>
    private async Task RaiseMoveEndAsync()
    {
        await OnViewportChanged.InvokeAsync(_viewport);
        await OnMoveEnd.InvokeAsync(_viewport);
    }

    /// <summary>Offset that moves the span [<paramref name="near"/>, <paramref name="far"/>] inside
    /// [<paramref name="margin"/>, <paramref name="extent"/> - <paramref name="margin"/>]; a span too
    /// large to fit is aligned to the near margin.</summary>
    internal static double ComputeKeepInViewDelta(double near, double far, double extent, double margin)
    {
        // The size check comes first, so an oversized span is pinned to the near margin even if
        // its far edge is in range. With extent 500 and margin 30 the usable width is 440. A span
        // of 100..700 (600 wide) returns 30 - 100 = -70.
        if (far - near > extent - 2 * margin)
            return margin - near;
        // Example with extent 500 and margin 30: a span of 10..110 returns +20, moving its near
        // edge onto the margin.
        if (near < margin)
            return margin - near;
        // A span of 420..490 returns 470 - 490 = -20. A span of 100..200 fits and falls through to
        // 0.
        if (far > extent - margin)
            return extent - margin - far;
        return 0;
    }

    private void RenderContextCascade(RenderTreeBuilder builder)
    {
        // Sequence numbers 4 to 24 run on across the chained methods, so each frame stays fixed
        // between renders.
        builder.OpenComponent<CascadingValue<IBlowContext>>(4);
        builder.AddComponentParameter(5, "Name", "Bit.Blow.Context");
        builder.AddComponentParameter(6, "Value", (IBlowContext)this);
        // With IsFixed set, Blazor hands the value to descendants once and does not track changes.
        // This suits a reference to the component itself, which never changes.
        builder.AddComponentParameter(7, "IsFixed", true);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderViewportVersionCascade);
        builder.CloseComponent();
    }

    private void RenderViewportVersionCascade(RenderTreeBuilder builder)
    {
        // Each counter cascade is an int, and the Name is what lets descendants pick one of the
        // four. These cascades are not fixed, so a changed counter notifies only the components
        // that subscribe to that name.
        builder.OpenComponent<CascadingValue<int>>(9);
        builder.AddComponentParameter(10, "Name", "Bit.Blow.ViewportVersion");
        builder.AddComponentParameter(11, "Value", _viewportVersion);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderGeometryVersionCascade);
        builder.CloseComponent();
    }

    private void RenderGeometryVersionCascade(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<int>>(13);
        builder.AddComponentParameter(14, "Name", "Bit.Blow.GeometryVersion");
        builder.AddComponentParameter(15, "Value", _geometryVersion);
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)RenderGraphVersionCascade);
        builder.CloseComponent();
    }

    private void RenderGraphVersionCascade(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<int>>(17);
        builder.AddComponentParameter(18, "Name", "Bit.Blow.GraphVersion");
        builder.AddComponentParameter(19, "Value", _graphVersion);
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)RenderConnectionVersionCascade);
        builder.CloseComponent();
    }

    /// <summary>
    /// Last link in the chain. The actual canvas markup is rendered inside all five cascades.
    /// </summary>
    private void RenderConnectionVersionCascade(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<int>>(21);
        builder.AddComponentParameter(22, "Name", "Bit.Blow.ConnectionVersion");
        builder.AddComponentParameter(23, "Value", _connectionVersion);
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)RenderCanvasContent);
        builder.CloseComponent();
    }
}
