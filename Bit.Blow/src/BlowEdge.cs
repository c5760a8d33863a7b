namespace Bit.Blow;

/// <summary>
/// Data for a connection between two nodes. Identify the endpoints by the node IDs and, optionally,
/// the specific handle IDs.
/// </summary>
public class BlowEdge
{
    /// <summary>
    /// Unique identifier of the edge.
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// The ID of the source node. Required.
    /// </summary>
    public required string Source { get; set; }

    /// <summary>
    /// The ID of the target node. Required.
    /// </summary>
    public required string Target { get; set; }

    /// <summary>
    /// The handle ID attached to the source node. Optional; when omitted, the closest handle is used.
    /// </summary>
    public string? SourceHandle { get; set; }

    /// <summary>
    /// The handle ID attached to the target node. Optional; when omitted, the closest handle is used.
    /// </summary>
    public string? TargetHandle { get; set; }

    /// <summary>
    /// The path algorithm used to draw the edge.
    /// </summary>
    public BlowEdgeType Type { get; set; }

    /// <summary>
    /// Fine-tunes the edge path's appearance. Only applies if Type != <see cref="BlowEdgeType.SimpleBezier"/>.
    /// </summary>
    public BlowEdgePathOptions? PathOptions { get; set; }

    /// <summary>
    /// A label rendered near the center of the edge.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Inline CSS style applied to the text span of the label.
    /// </summary>
    public string? LabelStyle { get; set; }

    /// <summary>
    /// Whether to draw a rect behind the label for legibility.
    /// </summary>
    public bool LabelShowBg { get; set; } = true;

    /// <summary>
    /// Inline CSS style applied to the background rect of the label.
    /// </summary>
    public string? LabelBgStyle { get; set; }

    /// <summary>
    /// Horizontal padding around the label text, in pixels. Default is 4.
    /// </summary>
    public double LabelBgPaddingX { get; set; } = 4;

    /// <summary>
    /// Vertical padding around the label text, in pixels. Default is 2.
    /// </summary>
    public double LabelBgPaddingY { get; set; } = 2;

    /// <summary>
    /// Corner radius applied to the label's background rect, in pixels. Default is 3.
    /// </summary>
    public double LabelBgBorderRadius { get; set; } = 3;

    /// <summary>
    /// Makes the edge display a moving dash animation along its path.
    /// </summary>
    public bool Animated { get; set; }

    /// <summary>
    /// Whether the edge is currently selected by the user.
    /// </summary>
    public bool Selected { get; set; }

    /// <summary>
    /// Hides the edge when true.
    /// </summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// Toggles whether the edge can be selected by the user.
    /// </summary>
    public bool Selectable { get; set; } = true;

    /// <summary>
    /// Toggles whether the edge can be focused with the keyboard.
    /// </summary>
    public bool Focusable { get; set; } = true;

    /// <summary>
    /// Toggles whether the edge can be deleted by the user.
    /// </summary>
    public bool Deletable { get; set; } = true;

    /// <summary>
    /// Toggles whether the edge can be reconnected to a new source or target via drag.
    /// </summary>
    public bool Reconnectable { get; set; } = true;

    /// <summary>
    /// The width of the edge's stroke, in pixels. Default is 1.5.
    /// </summary>
    public double StrokeWidth { get; set; } = 1.5;

    /// <summary>
    /// Overrides the color the edge is drawn with. <c>null</c> (the default) keeps the theme color.
    /// </summary>
    public string? Stroke { get; set; }

    /// <summary>
    /// Renders an arrow marker at the edge's target end pointing in edge direction. Default is <c>true</c>.
    /// </summary>
    public bool MarkerEnd { get; set; } = true;

    /// <summary>
    /// Renders an arrow marker at the edge's source end, pointing back toward the source. Default is <c>false</c>.
    /// </summary>
    public bool MarkerStart { get; set; }

    /// <summary>
    /// Which marker shape is drawn at each end of the edge when <see cref="MarkerStart"/> or
    /// <see cref="MarkerEnd"/> is <c>true</c>. Default is <see cref="BlowMarkerType.ArrowClosed"/>.
    /// </summary>
    public BlowMarkerType MarkerType { get; set; } = BlowMarkerType.ArrowClosed;

    /// <summary>
    /// Overrides the marker's fill color. <c>null</c> (default) falls back to the theme color.
    /// </summary>
    public string? MarkerColor { get; set; }

    /// <summary>
    /// The marker box's width along the edge tangent. <c>null</c> (default) = <c>8</c> for
    /// <see cref="BlowMarkerType.ArrowClosed"/>, <c>7</c> for any other shape. Pass an explicit
    /// value to override.
    /// </summary>
    public double? MarkerWidth { get; set; }

    /// <summary>
    /// The marker box's height perpendicular to the edge tangent. <c>null</c> (default) = same
    /// as <see cref="MarkerWidth"/>. Pass an explicit value to override.
    /// </summary>
    public double? MarkerHeight { get; set; }

    /// <summary>
    /// Resolves this edge to a complete <see cref="BlowMarkerSpec"/>, applying the
    /// color fallback and default-size rule documented on the properties.
    /// <paramref name="defaultColor"/> is the theme fallback.
    /// </summary>
    internal BlowMarkerSpec ResolveMarker(string defaultColor)
    {
        // Closed arrows default to an 8 px box and every other marker shape to 7 px; an explicit
        // MarkerWidth always wins over both.
        var defaultSize = MarkerType == BlowMarkerType.ArrowClosed ? 8d : 7d;
        // Width is resolved before height because a missing MarkerHeight copies the resolved
        // width, not the raw property. For example, ArrowClosed with both sizes null gives 8 x 8,
        // and MarkerWidth 12 with a null height gives 12 x 12.
        var width = MarkerWidth ?? defaultSize;
        // The edge's own MarkerColor takes precedence over the theme color passed in. The result
        // can still be null when the caller passes a null defaultColor despite the non-nullable
        // signature.
        var color = MarkerColor ?? defaultColor;
        // Every resolved input goes into the spec, so two edges with the same type, color and size
        // produce equal specs. Those equal specs can then share one cached marker definition.
        return new BlowMarkerSpec(MarkerType, color, width, MarkerHeight ?? width)
        {
            FallbackColor = color is null ? Stroke : null,
        };
    }

    /// <summary>
    /// CSS class applied to the edge's wrapping <c>&lt;g&gt;</c> element.
    /// </summary>
    public string? Class { get; set; }

    /// <summary>
    /// Inline CSS style applied to the edge's wrapping <c>&lt;g&gt;</c> element.
    /// </summary>
    public string? Style { get; set; }

    /// <summary>
    /// Controls stacking order for overlapping edges.
    /// </summary>
    public int? ZIndex { get; set; }

    /// <summary>
    /// A wider, invisible copy of the path that catches pointer events (click/hover). It does
    /// not affect the visible stroke. Default is 14 px.
    /// </summary>
    public double InteractionWidth { get; set; } = 14;

    /// <summary>
    /// An arbitrary value stored with the edge. Never interpreted.
    /// </summary>
    public object? Data { get; set; }

    /// <summary>
    /// Returns a shallow copy of this edge, optionally with a new id.
    /// </summary>
    public BlowEdge Clone(string? newId = null) => new()
    {
        Id = newId ?? Id,
        Source = Source,
        Target = Target,
        SourceHandle = SourceHandle,
        TargetHandle = TargetHandle,
        Type = Type,
        PathOptions = PathOptions?.Clone(),
        Label = Label,
        LabelStyle = LabelStyle,
        LabelShowBg = LabelShowBg,
        LabelBgStyle = LabelBgStyle,
        LabelBgPaddingX = LabelBgPaddingX,
        LabelBgPaddingY = LabelBgPaddingY,
        LabelBgBorderRadius = LabelBgBorderRadius,
        Animated = Animated,
        Selected = Selected,
        Hidden = Hidden,
        Selectable = Selectable,
        Focusable = Focusable,
        Deletable = Deletable,
        Reconnectable = Reconnectable,
        StrokeWidth = StrokeWidth,
        Stroke = Stroke,
        MarkerEnd = MarkerEnd,
        MarkerStart = MarkerStart,
        MarkerType = MarkerType,
        MarkerColor = MarkerColor,
        MarkerWidth = MarkerWidth,
        MarkerHeight = MarkerHeight,
        Class = Class,
        Style = Style,
        InteractionWidth = InteractionWidth,
        ZIndex = ZIndex,
        Data = Data,
    };
}
