namespace Bit.Blow;

/// <summary>
/// The graph and viewport at one moment: what undo/redo and restore put back.
/// </summary>
public sealed class BlowSnapshot(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges, BlowViewport viewport)
{
    public IReadOnlyList<BlowNode> Nodes { get; } = nodes;
    public IReadOnlyList<BlowEdge> Edges { get; } = edges;
    public BlowViewport Viewport { get; } = viewport;

    /// <summary>A deep copy sharing no node or edge with this one.</summary>
    public BlowSnapshot Detach()
        => new(Nodes.Select(n => n.Clone()).ToList(), Edges.Select(e => e.Clone()).ToList(), Viewport);
}
