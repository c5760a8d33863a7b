namespace Bit.Blow;

/// <summary>
/// Pure helpers for deriving edge ids and answering "what is attached to this node, and where" -
/// the questions a renderer asks for every handle while it lays a graph out.
/// </summary>
public static class BlowGraphUtils
{
    /// <summary>The id a renderer gives the connection if the caller did not.</summary>
    public static string BuildEdgeId(BlowConnection connection)
    {
        // Null ends become empty text, so the id can always be built.
        var source = connection.Source ?? string.Empty;
        var target = connection.Target ?? string.Empty;
        // The dot goes in only when a handle is present, so a handle-less end contributes just its
        // node id.
        var sourceHandle = string.IsNullOrEmpty(connection.SourceHandle) ? string.Empty : "." + connection.SourceHandle;
        var targetHandle = string.IsNullOrEmpty(connection.TargetHandle) ? string.Empty : "." + connection.TargetHandle;

        // For example, source "a" with handle "out" and target "b" with no handle gives
        // "bit-blow-a.out--b".
        return $"bit-blow-{source}{sourceHandle}--{target}{targetHandle}";
    }

    /// <summary>
    /// The connections attached to <paramref name="nodeId"/>.
    ///
    /// Each edge is reported once. An edge that both leaves and enters this node is not reported
    /// twice.
    /// </summary>
    public static List<BlowConnection> GetNodeConnections(
        string nodeId, IEnumerable<BlowEdge> edges, BlowHandleType? type = null, string? handleId = null)
    {
        var connections = new List<BlowConnection>();

        foreach (var edge in edges)
        {
            // With no handleId, every edge leaving the node matches; with one, only edges whose
            // SourceHandle equals it. A null type allows both ends.
            var leaves = edge.Source == nodeId
                && type != BlowHandleType.Target
                && handleId is null
                    ? true
                    : edge.Source == nodeId
                    && type != BlowHandleType.Target
                    && edge.SourceHandle == handleId;

            var enters = edge.Target == nodeId
                && type != BlowHandleType.Source
                && handleId is null
                    ? true
                    : edge.Target == nodeId
                    && type != BlowHandleType.Source
                    && edge.TargetHandle == handleId;

            // A self-loop sets both flags but is still added only once.
            if (leaves || enters)
            {
                connections.Add(new BlowConnection(edge.Source, edge.Target, edge.SourceHandle, edge.TargetHandle));
            }
        }

        return connections;
    }

    /// <inheritdoc cref="GetNodeConnections(string, IEnumerable{BlowEdge}, BlowHandleType?, string?)" />
    public static List<BlowConnection> GetHandleConnections(
        string nodeId, BlowHandleType type, string? handleId, IEnumerable<BlowEdge> edges)
        => GetNodeConnections(nodeId, edges, type, handleId);

    /// <summary>The smallest rectangle covering every node in <paramref name="nodes"/>.</summary>
    public static BlowRect GetNodesBounds(IEnumerable<BlowNode> nodes)
    {
        // The extremes start inverted so the first node overwrites all four of them.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var any = false;

        foreach (var node in nodes)
        {
            any = true;
            var rect = node.GetRect();
            minX = Math.Min(minX, rect.X);
            minY = Math.Min(minY, rect.Y);
            maxX = Math.Max(maxX, rect.Right);
            maxY = Math.Max(maxY, rect.Bottom);
        }

        // No nodes gives an empty rect at the origin rather than one spanning from MaxValue to
        // MinValue.
        return any ? new BlowRect(minX, minY, maxX - minX, maxY - minY) : new BlowRect(0, 0, 0, 0);
    }

    /// <summary>
    /// The viewport that fits <paramref name="bounds"/> inside a <paramref name="paneWidth"/> x
    /// <paramref name="paneHeight"/> pane, centred, with <paramref name="padding"/> (a fraction of
    /// the pane) kept clear around it. Bounds smaller than 1x1 are treated as 1x1.
    /// </summary>
    public static BlowViewport GetViewportForBounds(
        BlowRect bounds, double paneWidth, double paneHeight, double minZoom, double maxZoom, double padding = 0.1)
    {
        // A floor of 1 keeps a zero-size bound, such as a single point, from dividing by zero.
        var width = Math.Max(1, bounds.Width);
        var height = Math.Max(1, bounds.Height);

        // Math.Clamp throws when min is greater than max, so the range is collapsed onto maxZoom
        // first.
        if (minZoom > maxZoom)
        {
            minZoom = maxZoom;
        }

        // For a 200x100 bound in an 800x600 pane with padding 0.1, zoom is min(4, 6) * 0.9 = 3.6.
        var zoom = Math.Clamp(Math.Min(paneWidth / width, paneHeight / height) * (1 - padding), minZoom, maxZoom);
        // This offset places the centre of the bounds at the centre of the pane.
        var x = paneWidth / 2 - (bounds.X + width / 2) * zoom;
        var y = paneHeight / 2 - (bounds.Y + height / 2) * zoom;

        return new BlowViewport(x, y, zoom);
    }
}
