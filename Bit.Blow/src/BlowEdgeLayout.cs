namespace Bit.Blow;

/// <summary>
/// Pure geometry for edge routing, so the nesting chain, the break at a cycle and the visibility
/// test are unit-testable without a DOM.
/// </summary>
internal static class BlowEdgeLayout
{
    /// <summary>
    /// A node's absolute position is its own plus all its ancestors', and a child is hidden when
    /// its own Hidden flag or any ancestor's is set. Resolves root-first, so input order never
    /// matters. A cycle is cut at the second time around instead of looping forever; a parent that
    /// is not in the diagram is malformed too, and the caller learns of both through
    /// <paramref name="broken"/> (true for a cycle, false for a missing parent).
    /// </summary>
    public static void Nest(
        IEnumerable<BlowNode> nodes,
        IReadOnlyDictionary<string, BlowNode> index,
        Dictionary<string, Nesting> resolved,
        Action<BlowNode, bool>? broken = null)
    {
        // Reused across nodes and cleared each time to avoid reallocating per node.
        var chain = new List<BlowNode>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var node in nodes)
        {
            chain.Clear();
            seen.Clear();

            Nesting? inherited = null;
            BlowNode current = node;
            while (true)
            {
                // An already resolved node ends the walk, so each chain is climbed only up to the
                // first known ancestor.
                if (resolved.TryGetValue(current.Id, out var known))
                {
                    inherited = known;
                    break;
                }

                chain.Add(current);
                seen.Add(current.Id);

                var parentId = current.ParentId;
                if (parentId is null)
                {
                    break;
                }

                // A missing parent makes the node a root of its own chain: its position is left
                // unshifted and depth starts at zero.
                if (!index.TryGetValue(parentId, out var parent))
                {
                    broken?.Invoke(current, false);
                    break;
                }

                // A repeated id means the walk came round again; the node where it was detected is
                // treated as a root.
                if (seen.Contains(parent.Id))
                {
                    broken?.Invoke(current, true);
                    break;
                }

                current = parent;
            }

            // Applied root-first so each node adds its own offset to its parent's resolved one; a
            // parent at (100, 50) and a child at (10, 20) give the child (110, 70) and depth one
            // more than the parent.
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                var item = chain[i];
                inherited = inherited is { } nesting
                    ? new Nesting(
                        new BlowXYPosition(nesting.Position.X + item.Position.X, nesting.Position.Y + item.Position.Y),
                        nesting.Depth + 1,
                        nesting.Hidden || item.Hidden)
                    : new Nesting(item.Position, 0, item.Hidden);
                // Every node on the chain is stored, so later nodes sharing these ancestors stop
                // at them.
                resolved[item.Id] = inherited.Value;
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="node"/> is displayed: neither its own Hidden flag nor any
    /// ancestor's is set. A parent that <paramref name="lookup"/> cannot find ends the walk,
    /// and so does a cycle.
    /// </summary>
    public static bool IsShown(BlowNode node, Func<string, BlowNode?> lookup)
    {
        // Created only when there is a parent, so a root needs no allocation.
        HashSet<string>? seen = null;
        BlowNode current = node;

        while (true)
        {
            if (current.Hidden)
            {
                return false;
            }

            var parentId = current.ParentId;
            if (parentId is null || lookup(parentId) is not { } parent)
            {
                return true;
            }

            // Seeded with the starting node so a cycle returning to it is caught as well.
            seen ??= new HashSet<string>(StringComparer.Ordinal) { node.Id };
            if (!seen.Add(parent.Id))
            {
                return true; // a cycle; let the layout break it instead of loop here
            }

            current = parent;
        }
    }

    /// <summary>
    /// The node that actually draws the connection: the node itself when it is shown, otherwise
    /// its nearest collapsed ancestor that is shown, since a collapsed node's contents are hidden.
    /// When there is no such ancestor the node itself is returned; a node missing from the
    /// diagram gives null.
    /// </summary>
    public static BlowNode? DisplayedEnd(
        IReadOnlyDictionary<string, BlowNode> index,
        string nodeId,
        Func<BlowNode, bool> shown,
        out bool moved)
    {
        moved = false;
        if (!index.TryGetValue(nodeId, out var node))
        {
            return null;
        }

        if (shown(node))
        {
            return node;
        }

        // Guards against cycles; a repeated parent ends the search.
        var seen = new HashSet<string>(StringComparer.Ordinal) { node.Id };
        BlowNode current = node;

        while (true)
        {
            var parentId = current.ParentId;
            if (parentId is null
                || !index.TryGetValue(parentId, out var parent)
                || !seen.Add(parentId))
            {
                break;
            }

            // Only a collapsed ancestor that is itself shown can stand in; a hidden but expanded
            // ancestor is passed over and the climb goes on.
            if (parent.Collapsed && shown(parent))
            {
                moved = true;
                return parent;
            }

            current = parent;
        }

        return node;
    }

    /// <summary>
    /// Slack allowed around a connection's straight-line box before a node counts as "in the way".
    /// </summary>
    private const double ObstacleMargin = 150;

    /// <summary>
    /// The connection's straight-line box, padded by <see cref="ObstacleMargin"/> on every side.
    /// </summary>
    public static BlowRect ObstacleArea(BlowRect source, BlowRect target)
    {
        // For a source at left 0 and a target at right 400, the area spans -150 to 550.
        var left = Math.Min(source.Left, target.Left) - ObstacleMargin;
        var top = Math.Min(source.Top, target.Top) - ObstacleMargin;
        var right = Math.Max(source.Right, target.Right) + ObstacleMargin;
        var bottom = Math.Max(source.Bottom, target.Bottom) + ObstacleMargin;
        return new BlowRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// The rectangles of candidate nodes that overlap <paramref name="area"/>, excluding the
    /// ancestors of the connection's two endpoints — those always contain their endpoint's
    /// anchor, and routing around them would leave the path turned around inside that node.
    /// </summary>
    public static List<BlowRect> Obstacles(
        IEnumerable<(string Id, BlowRect Rect)> candidates,
        BlowRect area,
        BlowNode source,
        BlowNode target,
        IReadOnlyDictionary<string, BlowNode> index)
    {
        var endpoint = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in new[] { source, target })
        {
            BlowNode ancestor = node;
            // The set stops the climb on a cycle, and also where the second endpoint reaches an
            // ancestor already added for the first.
            while (ancestor.ParentId is { } parentId
                && index.TryGetValue(parentId, out var parent)
                && endpoint.Add(parentId))
            {
                ancestor = parent;
            }
        }

        var obstacles = new List<BlowRect>();
        foreach (var (id, rect) in candidates)
        {
            // An endpoint's own rectangle is not excluded, only its ancestors'.
            if (endpoint.Contains(id))
            {
                continue;
            }

            // Strict comparisons, so a rectangle that merely touches the area's border is not an
            // obstacle.
            if (rect.Left < area.Right && rect.Right > area.Left && rect.Top < area.Bottom && rect.Bottom > area.Top)
            {
                obstacles.Add(rect);
            }
        }

        return obstacles;
    }

    /// <param name="Position">The node's absolute position: its own plus all its ancestors'.</param>
    /// <param name="Depth">
    /// Parent edges followed from the node to its root. Painted in ascending order: the ancestor
    /// precedes its descendants, so nested nodes sit on top.
    /// </param>
    /// <param name="Hidden">Whether the node's own Hidden flag or any ancestor's is set.</param>
    public readonly record struct Nesting(BlowXYPosition Position, int Depth, bool Hidden);
}
