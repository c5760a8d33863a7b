namespace Bit.Blow;

/// <summary>
/// Inputs consumed by the edge path creator. It gives custom edge templates a stable value for
/// lazy memoization without passing the host component's model object into their public context.
/// </summary>
internal readonly record struct BlowEdgeGeometryKey(
    bool Resolved,
    bool SelfLoop,
    BlowRect LoopNode,
    double SourceX,
    double SourceY,
    BlowPosition SourcePosition,
    double TargetX,
    double TargetY,
    BlowPosition TargetPosition,
    BlowEdgeType Type,
    double? Curvature,
    double? BorderRadius,
    double? Offset,
    double? StepPosition,
    double? LoopRadius,
    bool MarkerStart,
    bool MarkerEnd,
    BlowMarkerSpec Marker,
    int RouteVersion = 0);
