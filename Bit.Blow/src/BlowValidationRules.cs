namespace Bit.Blow;

/// <summary>
/// The graph rules every application needs: nothing dangles, ids are unique, handles exist, and the
/// hierarchy is a tree.
/// </summary>
public static class BlowValidationRules
{
    /// <summary>The structural faults that make a graph meaningless, whatever it depicts.</summary>
    public static IBlowValidationRule Structure(BlowConnectionMode mode = BlowConnectionMode.Strict)
        => new BlowDelegateRule(context => StructureIssues(context, mode));

    /// <summary>
    /// The port an edge end is drawn at. Under <see cref="BlowConnectionMode.Loose"/> a port of the
    /// other kind is consulted too.
    /// </summary>
    internal static BlowPort? PortAt(BlowNode node, BlowHandleType end, string? handleId, BlowConnectionMode mode)
    {
        // A null handleId is passed through as it is; how it resolves is up to FindPort.
        var port = node.FindPort(end, handleId);

        if (port is null && mode == BlowConnectionMode.Loose)
        {
            port = node.FindPort(end == BlowHandleType.Source ? BlowHandleType.Target : BlowHandleType.Source, handleId);
        }

        return port;
    }

    private static IEnumerable<BlowValidationIssue> StructureIssues(BlowValidationContext context, BlowConnectionMode mode)
    {
        var graph = context.Graph;

        // Every node id must be unique.
        var nodeIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in context.Nodes)
        {
            // Each repeat after the first produces an issue, so a node id used three times reports
            // twice.
            if (!nodeIds.Add(node.Id))
            {
                yield return new BlowValidationIssue("duplicate-node-id", BlowValidationSeverity.Error,
                    $"More than one node uses the id '{node.Id}'.")
                {
                    NodeId = node.Id
                };
            }
        }

        var edgeIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edge in context.Edges)
        {
            if (!edgeIds.Add(edge.Id))
            {
                yield return new BlowValidationIssue("duplicate-edge-id", BlowValidationSeverity.Error,
                    $"More than one edge uses the id '{edge.Id}'.")
                {
                    EdgeId = edge.Id
                };
            }
        }

        // An edge whose end is not in the graph cannot be drawn.
        foreach (var edge in graph.DanglingEdges)
        {
            // When both ends are missing, only the source is named.
            var missing = graph.ContainsNode(edge.Source) ? edge.Target : edge.Source;

            yield return new BlowValidationIssue("missing-edge-endpoint", BlowValidationSeverity.Error,
                $"Edge '{edge.Id}' references node '{missing}', which is not in the graph.")
            {
                EdgeId = edge.Id
            };
        }

        // A parent id must resolve to a node in the graph.
        foreach (var node in graph.Nodes)
        {
            if (node.ParentId is { } parentId && !graph.ContainsNode(parentId))
            {
                yield return new BlowValidationIssue("missing-parent-node", BlowValidationSeverity.Error,
                    $"Node '{node.Id}' names parent '{parentId}', which is not in the graph.")
                {
                    NodeId = node.Id
                };
            }
        }

        // The parent relation must not loop back on itself.
        foreach (var node in ParentCycleMembers(graph))
        {
            // This loop can walk every node, so it checks for cancellation on each yield.
            context.CancellationToken.ThrowIfCancellationRequested();

            yield return new BlowValidationIssue("parent-cycle", BlowValidationSeverity.Error,
                $"Node '{node.Id}' is its own ancestor: following its parents leads back to it.")
            {
                NodeId = node.Id
            };
        }

        // An edge must name a handle its node declares.
        foreach (var edge in graph.Edges)
        {
            // A node that declares no ports accepts any handle, so only nodes with ports are
            // checked.
            if (graph.GetNode(edge.Source) is { } source
                && source.Ports is { Count: > 0 }
                && PortAt(source, BlowHandleType.Source, edge.SourceHandle, mode) is null)
            {
                yield return new BlowValidationIssue("unknown-port", BlowValidationSeverity.Error,
                    $"Edge '{edge.Id}' leaves node '{edge.Source}' from output '{edge.SourceHandle ?? "(unnamed)"}', which the node does not declare.")
                {
                    EdgeId = edge.Id,
                    NodeId = edge.Source,
                    PortId = edge.SourceHandle,
                    PortType = BlowHandleType.Source
                };
            }

            if (graph.GetNode(edge.Target) is { } target
                && target.Ports is { Count: > 0 }
                && PortAt(target, BlowHandleType.Target, edge.TargetHandle, mode) is null)
            {
                yield return new BlowValidationIssue("unknown-port", BlowValidationSeverity.Error,
                    $"Edge '{edge.Id}' enters node '{edge.Target}' at input '{edge.TargetHandle ?? "(unnamed)"}', which the node does not declare.")
                {
                    EdgeId = edge.Id,
                    NodeId = edge.Target,
                    PortId = edge.TargetHandle,
                    PortType = BlowHandleType.Target
                };
            }
        }
    }

    /// <summary>The nodes that are their own ancestor, walking each <see cref="BlowNode.ParentId"/> chain.</summary>
    internal static List<BlowNode> ParentCycleMembers(BlowGraphIndex graph)
    {
        var onCycle = new HashSet<string>(StringComparer.Ordinal);
        // A missing entry reads as 0, meaning not yet visited.
        var state = new Dictionary<string, int>(StringComparer.Ordinal); // 1 = on the path, 2 = settled
        var path = new List<BlowNode>();

        foreach (var start in graph.Nodes)
        {
            // A node already settled by an earlier walk is never walked again, so the whole search
            // is linear in the number of nodes.
            if (state.GetValueOrDefault(start.Id) != 0)
            {
                continue;
            }

            path.Clear();
            var current = start;

            while (true)
            {
                state[current.Id] = 1;
                path.Add(current);

                if (current.ParentId is not { } parentId || graph.GetNode(parentId) is not { } parent)
                {
                    // No parent, or a dangling one: not a cycle.
                    break;
                }

                var parentState = state.GetValueOrDefault(parent.Id);

                // Reaching a node that is still on the current path closes a loop; a node settled
                // by an earlier walk cannot.
                if (parentState == 1)
                {
                    // Back onto the path: everything from the parent to here is a cycle.
                    for (var at = path.FindIndex(n => ReferenceEquals(n, parent)); at < path.Count; at++)
                    {
                        onCycle.Add(path[at].Id);
                    }
                    break;
                }

                // An earlier walk has already settled this ancestor, so this path ends here
                // without finding a cycle.
                if (parentState == 2)
                {
                    break;
                }

                current = parent;
            }

            // The path is settled even when it ended on a cycle, so later walks stop when they
            // reach it.
            foreach (var node in path)
            {
                state[node.Id] = 2;
            }
        }

        // Results follow node order, not cycle order.
        return graph.Nodes.Where(n => onCycle.Contains(n.Id)).ToList();
    }
}
