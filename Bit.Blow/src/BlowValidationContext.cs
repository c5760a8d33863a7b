namespace Bit.Blow;

/// <summary>
/// The graph being validated, plus the cancellation token for the run.
///
/// Nodes and edges are snapshotted, so a rule cannot see one graph in two states. <see cref="Graph"/>
/// is built once and shared by every rule.
/// </summary>
public sealed class BlowValidationContext
{
    internal BlowValidationContext(
        IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges, CancellationToken cancellationToken)
    {
        // The lists are stored as given; the validator passes in fresh copies.
        Nodes = nodes;
        Edges = edges;
        Graph = new BlowGraphIndex(nodes, edges);
        CancellationToken = cancellationToken;
    }

    /// <summary>Every node, in the order they were given.</summary>
    public IReadOnlyList<BlowNode> Nodes { get; }

    /// <summary>Every edge, in the order they were given.</summary>
    public IReadOnlyList<BlowEdge> Edges { get; }

    /// <summary>Lookups over <see cref="Nodes"/> and <see cref="Edges"/>.</summary>
    public BlowGraphIndex Graph { get; }

    /// <summary>Honour cancellation in a rule that walks the whole graph.</summary>
    public CancellationToken CancellationToken { get; }
}
