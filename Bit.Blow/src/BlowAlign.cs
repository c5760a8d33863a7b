/*
 * Aligns or evenly spaces nodes by turning each node's anchor position, origin fraction and
 * effective size into a top-left corner, moving that corner, then shifting the stored position by
 * the same amount. Both operations change positions in place and return only the nodes that moved.
 */
namespace Bit.Blow;

/// <summary>
/// Standalone helpers that align or evenly distribute movable nodes.
/// </summary>
public static partial class BlowAlign
{
    public static IReadOnlyList<BlowNode> Align(
        IEnumerable<BlowNode> nodes, BlowAlignEdge edge, BlowXYPosition nodeOrigin)
    {
        var list = Movable(nodes);
        // At least two nodes are needed to form a shared box; otherwise nothing moves.
        if (list.Count < 2)
            return Array.Empty<BlowNode>();

        var box = Bounds(list, nodeOrigin);
        var changed = new List<BlowNode>();

        foreach (var node in list)
        {
            var size = node.EffectiveSize;
            var old = node.Position;
            var tl = TopLeft(node, nodeOrigin);
            // Any edge not listed, including Bottom, takes the last arm and aligns bottoms.
            // CenterX example: box Left 0, Width 100, node width 40 gives X = 30.
            var target = edge switch
            {
                BlowAlignEdge.Left => tl with { X = box.Left },
                BlowAlignEdge.CenterX => tl with { X = box.Left + (box.Width - size.Width) / 2 },
                BlowAlignEdge.Right => tl with { X = box.Right - size.Width },
                BlowAlignEdge.Top => tl with { Y = box.Top },
                BlowAlignEdge.CenterY => tl with { Y = box.Top + (box.Height - size.Height) / 2 },
                _ => tl with { Y = box.Bottom - size.Height }
            };

            // Alignment moves the TOP-LEFT in the edge-relative formula, so the
            // stored anchor must move by the same top-left delta.
            node.Position = new BlowXYPosition(
                old.X + target.X - tl.X,
                old.Y + target.Y - tl.Y);

            if (node.Position != old)
                changed.Add(node);
        }

        return changed;
    }

    public static IReadOnlyList<BlowNode> Distribute(
        IEnumerable<BlowNode> nodes, bool horizontal, BlowXYPosition nodeOrigin, double? gap = null)
    {
        // Forwards to the private overload, which takes gap before horizontal.
        return Distribute(nodes, gap, horizontal, nodeOrigin);
    }

    private static IReadOnlyList<BlowNode> Distribute(
        IEnumerable<BlowNode> nodes, double? gap, bool horizontal, BlowXYPosition nodeOrigin)
    {
        var list = Movable(nodes);
        // A computed spacing needs three nodes to have any interior to spread; with an explicit
        // gap, two nodes are enough.
        if (list.Count < 3 && gap is null) return Array.Empty<BlowNode>();
        if (list.Count < 2) return Array.Empty<BlowNode>();

        list.Sort((a, b) => Start(a).CompareTo(Start(b)));
        var sizes = new double[list.Count];
        var total = 0d;
        var finalEnd = double.MinValue;

        for (var i = 0; i < list.Count; i++)
        {
            var size = list[i].EffectiveSize;
            sizes[i] = horizontal ? size.Width : size.Height;
            total += sizes[i];
            finalEnd = Math.Max(finalEnd, Start(list[i]) + sizes[i]);
        }

        var firstStart = Start(list[0]);
        // Example: width-10 nodes starting at 0, 15 and 50 give total 30, finalEnd 60 and spacing
        // 15, so they land at 0, 25 and 50. If the nodes overlap, the spacing clamps to 0 and they
        // pack end to end.
        var spacing = gap ??
            Math.Max(0, (finalEnd - firstStart - total) / (list.Count - 1));
        var changed = new List<BlowNode>();
        var cursor = firstStart;

        for (var i = 0; i < list.Count; i++)
        {
            var node = list[i];
            var old = node.Position;
            // The first node's delta is zero, so the earliest start stays fixed.
            var delta = cursor - Start(node);
            node.Position = horizontal
                ? old with { X = old.X + delta }
                : old with { Y = old.Y + delta };

            if (node.Position != old)
                changed.Add(node);

            cursor += sizes[i] + spacing;
        }

        return changed;

        double Start(BlowNode node) =>
            horizontal ? TopLeft(node, nodeOrigin).X : TopLeft(node, nodeOrigin).Y;
    }

    private static BlowRect Bounds(List<BlowNode> nodes, BlowXYPosition nodeOrigin)
    {
        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MinValue;
        var bottom = double.MinValue;

        foreach (var node in nodes)
        {
            var size = node.EffectiveSize;
            var tl = TopLeft(node, nodeOrigin);
            left = Math.Min(left, tl.X);
            top = Math.Min(top, tl.Y);
            right = Math.Max(right, tl.X + size.Width);
            bottom = Math.Max(bottom, tl.Y + size.Height);
        }

        // Callers pass at least two nodes, so the MaxValue and MinValue seeds are always replaced.
        return new BlowRect(left, top, right - left, bottom - top);
    }

    private static BlowXYPosition TopLeft(BlowNode node, BlowXYPosition nodeOrigin)
    {
        // A node's own Origin overrides the shared one. Example: position (200,100), origin
        // (0.5,0.5) and size 100x40 give top-left (150,80).
        var origin = node.Origin ?? nodeOrigin;
        var size = node.EffectiveSize;
        return new BlowXYPosition(
            node.Position.X - origin.X * size.Width,
            node.Position.Y - origin.Y * size.Height);
    }
}
