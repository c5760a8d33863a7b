namespace Bit.Blow;

/// <summary>
/// What just changed — the payload of <c>OnGraphChange</c>, and the input to a layout
/// (which re-layouts just what changed). <see cref = "Origin"/> exists so recursion can be
/// broken: an app's response to branch-level changes (auto-<c>FitView</c>, auto-re-layout)
/// filters on <c>Origin == User</c> — re-layout is never user intent.
/// </summary>
public sealed record BlowGraphChange(BlowChangeKind Kind, BlowChangeOrigin Origin)
{
    /// <summary>Nodes added or moved/changed (for targeted re-layout and re-render).</summary>
    public required IReadOnlyList<BlowNode> Nodes { get; init; } = Array.Empty<BlowNode>();

    /// <summary>Edges added or changed.</summary>
    public required IReadOnlyList<BlowEdge> Edges { get; init; } = Array.Empty<BlowEdge>();

    /// <summary>Nodes removed (with their edges, when that cascaded).</summary>
    public required IReadOnlyList<BlowNode> RemovedNodes { get; init; } = Array.Empty<BlowNode>();

    /// <summary>Edges removed.</summary>
    public required IReadOnlyList<BlowEdge> RemovedEdges { get; init; } = Array.Empty<BlowEdge>();

    /// <summary>
    /// Human-readable description of the change.
    /// </summary>
    public required string Label { get; init; }
}
