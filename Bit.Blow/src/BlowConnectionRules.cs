namespace Bit.Blow;

/// <summary>
/// The outcome of checking a proposed connection: valid, or the reason it is refused.
/// </summary>
public readonly record struct BlowConnectionCheck(BlowConnectionRejection Rejection)
{
    public static readonly BlowConnectionCheck Valid = new(BlowConnectionRejection.None);

    public bool IsValid => Rejection == BlowConnectionRejection.None;
}

/// <summary>
/// The canvas settings a connection is checked against.
/// </summary>
public sealed class BlowConnectionPolicy
{
    public BlowConnectionMode Mode { get; init; }
    public bool AllowSelfConnections { get; init; }
    public bool PreventDuplicates { get; init; } = true;
    public bool PreventCycles { get; init; }
    /// <summary>Whether an output of the first data type may feed an input of the second; null compares them for equality.</summary>
    public Func<string, string, bool>? TypeCompatibility { get; init; }
    /// <summary>A last rule of the application's own.</summary>
    public Func<BlowConnection, bool>? IsValidConnection { get; init; }
    /// <summary>The port an end is attached at; null reads the node's declared ports.</summary>
    public Func<BlowNode, BlowHandleType, string?, BlowPort?>? ResolvePort { get; init; }
}

/// <summary>
/// Checks connections from one fixed end (where a drag began) against one graph.
/// </summary>
public static class BlowConnectionRules
{
    /// <summary>
    /// Starts checking connections that begin at <paramref name="fromNode"/>'s handle. While
    /// <paramref name="reconnecting"/> is moved, that edge counts as not there.
    /// </summary>
    public static BlowConnectionSession Begin(BlowGraphIndex graph, string fromNode, string? fromHandle,
        BlowHandleType fromType, BlowConnectionPolicy policy, BlowEdge? reconnecting = null)
        => new(graph, fromNode, fromHandle, fromType, policy, reconnecting);
}

/// <summary>
/// One connection gesture's checks: <see cref="Check"/> tells whether a handle can end it.
/// </summary>
public sealed class BlowConnectionSession
{
    private readonly BlowGraphIndex _graph;
    private readonly BlowConnectionPolicy _policy;
    private readonly BlowEdge? _reconnecting;

    internal BlowConnectionSession(BlowGraphIndex graph, string fromNode, string? fromHandle,
        BlowHandleType fromType, BlowConnectionPolicy policy, BlowEdge? reconnecting)
    {
        _graph = graph;
        _policy = policy;
        _reconnecting = reconnecting;
        FromNode = fromNode;
        FromHandle = fromHandle;
        FromType = fromType;
    }

    public string FromNode { get; }
    public string? FromHandle { get; }
    public BlowHandleType FromType { get; }

    /// <summary>The connection ending at the given handle, its ends ordered source to target.</summary>
    public BlowConnection Describe(string nodeId, string? handleId, BlowHandleType handleType)
        => FromType == BlowHandleType.Target
            ? new BlowConnection(nodeId, FromNode, handleId, FromHandle)
            : new BlowConnection(FromNode, nodeId, FromHandle, handleId);

    /// <summary>Whether the given handle can end the connection, and if not, why.</summary>
    public BlowConnectionCheck Check(string nodeId, string? handleId, BlowHandleType handleType)
    {
        if (_graph.GetNode(FromNode) is not { } from || _graph.GetNode(nodeId) is not { } to)
            return new(BlowConnectionRejection.MissingNode);
        if (!from.Connectable || !to.Connectable)
            return new(BlowConnectionRejection.NotConnectable);
        if (_policy.Mode == BlowConnectionMode.Strict && handleType == FromType)
            return new(BlowConnectionRejection.SameHandleType);
        // In loose mode the very handle the drag began on cannot end it.
        if (nodeId == FromNode && handleType == FromType && BlowGraphIndex.SameHandle(handleId, FromHandle))
            return new(BlowConnectionRejection.SameHandleType);
        if (nodeId == FromNode && !_policy.AllowSelfConnections)
            return new(BlowConnectionRejection.SelfConnection);

        var connection = Describe(nodeId, handleId, handleType);
        var source = _graph.GetNode(connection.Source)!;
        var target = _graph.GetNode(connection.Target)!;
        var sourceType = FromType == BlowHandleType.Target ? handleType : FromType;
        var targetType = FromType == BlowHandleType.Target ? FromType : handleType;

        if (_policy.PreventDuplicates && Others().Any(e => e.Source == connection.Source && e.Target == connection.Target
                && BlowGraphIndex.SameHandle(e.SourceHandle, connection.SourceHandle)
                && BlowGraphIndex.SameHandle(e.TargetHandle, connection.TargetHandle)))
            return new(BlowConnectionRejection.Duplicate);

        var sourcePort = Port(source, sourceType, connection.SourceHandle);
        var targetPort = Port(target, targetType, connection.TargetHandle);
        if (sourcePort?.DataType is { } sourceData && targetPort?.DataType is { } targetData
            && !(_policy.TypeCompatibility?.Invoke(sourceData, targetData) ?? string.Equals(sourceData, targetData, StringComparison.Ordinal)))
            return new(BlowConnectionRejection.IncompatibleTypes);

        if (sourcePort?.MaxConnections is { } sourceMax && Count(source.Id, sourceType, connection.SourceHandle) >= sourceMax)
            return new(BlowConnectionRejection.SourceFull);
        if (targetPort?.MaxConnections is { } targetMax && Count(target.Id, targetType, connection.TargetHandle) >= targetMax)
            return new(BlowConnectionRejection.TargetFull);

        if (_policy.PreventCycles && Reaches(connection.Target, connection.Source))
            return new(BlowConnectionRejection.Cycle);

        if (_policy.IsValidConnection is { } rule && !rule(connection))
            return new(BlowConnectionRejection.RejectedByRule);

        return BlowConnectionCheck.Valid;
    }

    private IEnumerable<BlowEdge> Others() => _graph.Edges.Where(e => !ReferenceEquals(e, _reconnecting));

    private BlowPort? Port(BlowNode node, BlowHandleType type, string? handleId)
        => _policy.ResolvePort is { } resolve ? resolve(node, type, handleId) : node.FindPort(type, handleId);

    /// <summary>The edges attached at a handle; in loose mode an edge at either end counts.</summary>
    private int Count(string nodeId, BlowHandleType type, string? handleId)
        => Others().Count(e =>
        {
            var atSource = e.Source == nodeId && BlowGraphIndex.SameHandle(e.SourceHandle, handleId);
            var atTarget = e.Target == nodeId && BlowGraphIndex.SameHandle(e.TargetHandle, handleId);
            return _policy.Mode == BlowConnectionMode.Loose ? atSource || atTarget
                : type == BlowHandleType.Source ? atSource : atTarget;
        });

    /// <summary>Whether a path of edges leads from <paramref name="start"/> to <paramref name="goal"/>.</summary>
    private bool Reaches(string start, string goal)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var stack = new Stack<string>();
        stack.Push(start);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            if (id == goal) return true;
            foreach (var edge in _graph.Outgoing(id))
            {
                if (!ReferenceEquals(edge, _reconnecting) && seen.Add(edge.Target)) stack.Push(edge.Target);
            }
        }
        return false;
    }
}
