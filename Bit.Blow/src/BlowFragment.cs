namespace Bit.Blow;

/// <summary>
/// A fragment of graph: nodes and edges. The copy/paste payload and the save/load model.
/// </summary>
public sealed record BlowFragment(IReadOnlyList<BlowNode> Nodes, IReadOnlyList<BlowEdge> Edges)
{
    /// <summary>
    /// Shared instance backed by empty arrays, so callers can use it without allocating a new empty
    /// fragment.
    /// </summary>
    public static readonly BlowFragment Empty = new(Array.Empty<BlowNode>(), Array.Empty<BlowEdge>());

    public bool IsEmpty => Nodes.Count == 0 && Edges.Count == 0;
}
