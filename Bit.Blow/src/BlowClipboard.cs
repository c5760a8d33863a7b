namespace Bit.Blow;

/// <summary>
/// How a fragment is pasted: the shift, the ids already taken and whether the pasted parts are selected.
/// </summary>
public sealed class BlowPasteOptions
{
    public BlowXYPosition Offset { get; init; }
    public IEnumerable<string> ExistingIds { get; init; } = [];
    public bool Select { get; init; } = true;
}

/// <summary>
/// Copies part of a graph into a self-contained fragment and pastes a fragment back with fresh ids.
/// </summary>
public static class BlowClipboard
{
    /// <summary>
    /// Copies <paramref name="nodes"/> and the edges that join two of them. A node whose parent is not
    /// copied keeps its place on the canvas as a root node: its position becomes absolute, at
    /// <paramref name="nodeOrigin"/> (or its own origin) of its size.
    /// </summary>
    public static BlowFragment Copy(IReadOnlyList<BlowNode> nodes, IEnumerable<BlowEdge> edges, BlowXYPosition nodeOrigin)
    {
        var ids = new HashSet<string>(nodes.Select(n => n.Id), StringComparer.Ordinal);
        var copiedNodes = new List<BlowNode>(nodes.Count);
        foreach (var node in nodes)
        {
            var copy = node.Clone();
            if (copy.ParentId is not null && !ids.Contains(copy.ParentId))
            {
                var origin = node.Origin ?? nodeOrigin;
                var size = node.EffectiveSize;
                copy.ParentId = null;
                copy.ExtentParent = false;
                copy.Position = new BlowXYPosition(node.AbsolutePosition.X + origin.X * size.Width,
                    node.AbsolutePosition.Y + origin.Y * size.Height);
            }
            copiedNodes.Add(copy);
        }
        var copiedEdges = edges.Where(e => ids.Contains(e.Source) && ids.Contains(e.Target)).Select(e => e.Clone()).ToList();
        return new BlowFragment(copiedNodes, copiedEdges);
    }

    /// <summary>
    /// A copy of <paramref name="fragment"/> with ids that clash with nothing, its root nodes shifted by
    /// the offset, and every part selected as asked.
    /// </summary>
    public static BlowFragment Paste(BlowFragment fragment, BlowPasteOptions options)
    {
        var taken = new HashSet<string>(options.ExistingIds, StringComparer.Ordinal);
        var nodeIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in fragment.Nodes) nodeIds.TryAdd(node.Id, FreshId(node.Id, taken));

        var nodes = new List<BlowNode>(fragment.Nodes.Count);
        foreach (var node in fragment.Nodes)
        {
            var copy = node.Clone(nodeIds[node.Id]);
            if (copy.ParentId is { } parent && nodeIds.TryGetValue(parent, out var newParent))
            {
                // A child keeps its place in its pasted parent; only roots move.
                copy.ParentId = newParent;
            }
            else
            {
                copy.Position = new BlowXYPosition(node.Position.X + options.Offset.X, node.Position.Y + options.Offset.Y);
            }
            copy.Selected = options.Select;
            copy.Dragging = false;
            copy.Resizing = false;
            nodes.Add(copy);
        }

        var edges = new List<BlowEdge>(fragment.Edges.Count);
        foreach (var edge in fragment.Edges)
        {
            if (!nodeIds.TryGetValue(edge.Source, out var source) || !nodeIds.TryGetValue(edge.Target, out var target)) continue;
            var copy = edge.Clone(FreshId(edge.Id, taken));
            copy.Source = source;
            copy.Target = target;
            copy.Selected = options.Select;
            edges.Add(copy);
        }
        return new BlowFragment(nodes, edges);
    }

    /// <summary>"a" becomes "a-1", or "a-2" when that is taken too; the id is then taken.</summary>
    private static string FreshId(string id, HashSet<string> taken)
    {
        var n = 1;
        string candidate;
        do candidate = id + "-" + n++; while (taken.Contains(candidate));
        taken.Add(candidate);
        return candidate;
    }
}
