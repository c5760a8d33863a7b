namespace Bit.Blow;

/// <summary>
/// Lookups over one graph: nodes by id, the edges leaving each node, and the edges whose ends are
/// missing. Built once from the lists it is given.
/// </summary>
public sealed class BlowGraphIndex
{
    private readonly Dictionary<string, BlowNode> _nodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<BlowEdge>> _outgoing = new(StringComparer.Ordinal);

    public BlowGraphIndex(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges)
    {
        Nodes = nodes;
        Edges = edges;
        // The first node with an id wins, as in the canvas's own index.
        foreach (var node in nodes) _nodes.TryAdd(node.Id, node);
        var dangling = new List<BlowEdge>();
        foreach (var edge in edges)
        {
            if (!_nodes.ContainsKey(edge.Source) || !_nodes.ContainsKey(edge.Target)) dangling.Add(edge);
            if (!_outgoing.TryGetValue(edge.Source, out var list)) _outgoing[edge.Source] = list = [];
            list.Add(edge);
        }
        DanglingEdges = dangling;
    }

    public IReadOnlyList<BlowNode> Nodes { get; }

    public IReadOnlyList<BlowEdge> Edges { get; }

    /// <summary>The edges with a source or target that is not in <see cref="Nodes"/>.</summary>
    public IReadOnlyList<BlowEdge> DanglingEdges { get; }

    public BlowNode? GetNode(string id) => _nodes.GetValueOrDefault(id);

    public bool ContainsNode(string id) => _nodes.ContainsKey(id);

    /// <summary>The edges leaving the node.</summary>
    public IReadOnlyList<BlowEdge> Outgoing(string nodeId) => _outgoing.TryGetValue(nodeId, out var list) ? list : [];

    /// <summary>Whether two handle ids name the same handle: null and empty both name the unnamed one.</summary>
    public static bool SameHandle(string? a, string? b)
        => string.IsNullOrEmpty(a) ? string.IsNullOrEmpty(b) : string.Equals(a, b, StringComparison.Ordinal);
}
