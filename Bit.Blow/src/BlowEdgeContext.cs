namespace Bit.Blow;

/// <summary>
/// Passed to a user's custom edge template. Holds the computed geometry plus the endpoint data
/// the content needs for label/overlay logic.
/// </summary>
public sealed class BlowEdgeContext
{
    /// <summary>
    /// Backing fields are declared explicitly instead of relying on auto-properties. The public
    /// init accessors below only assign these fields.
    /// </summary>
    private readonly BlowPosition sourcePosition;

    /// <summary>
    /// The target side is stored the same way as the source side. It is set once at construction
    /// and read through TargetPosition.
    /// </summary>
    private readonly BlowPosition targetPosition;

    /// <summary>
    /// The <see cref="BlowEdge"/> this context was built for.
    /// </summary>
    public required BlowEdge Edge { get; init; }

    /// <summary>
    /// Computed path string, label position, and variant-specific tangent hints.
    /// </summary>
    public required BlowPathResult Geometry { get; init; }

    /// <summary>
    /// Identity of the resolved endpoints behind this context; custom templates should ignore it.
    /// </summary>
    internal BlowEdgeGeometryKey GeometryKey { get; set; }

    /// <summary>
    /// Canvas-space coordinate of the source handle's center.
    /// </summary>
    public BlowXYPosition Source { get; init; }

    /// <summary>
    /// Canvas-space coordinate of the target handle's center.
    /// </summary>
    public BlowXYPosition Target { get; init; }

    /// <summary>
    /// The side of the source node the edge leaves from.
    /// </summary>
    public BlowPosition SourcePosition { get => sourcePosition; init => sourcePosition = value; }

    /// <summary>
    /// The side of the target node the edge arrives at.
    /// </summary>
    public BlowPosition TargetPosition { get => targetPosition; init => targetPosition = value; }

    /// <summary>
    /// <c>url(#...)</c> reference to the cached start marker, or <c>null</c> when
    /// <see cref="BlowEdge.MarkerStart"/> is <c>false</c>.
    /// </summary>
    public string? MarkerStartUrl { get; init; }

    /// <summary>
    /// <c>url(#...)</c> reference to the cached end marker, or <c>null</c> when
    /// <see cref="BlowEdge.MarkerEnd"/> is <c>false</c>.
    /// </summary>
    public string? MarkerEndUrl { get; init; }
}
