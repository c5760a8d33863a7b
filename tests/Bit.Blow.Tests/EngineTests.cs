/*
 * Unit tests for the parts of Bit.Blow that run without a canvas: connection rules, JSON
 * serialization, undo history, SVG export, structure validation, edge routing and paths, and the
 * clipboard. Each test builds small node and edge lists with the Node and Edge helpers, calls one
 * engine type directly and checks the returned value. Some tests then change those same lists and
 * call again to reach another case.
 */
using System.Text.Json;
using Bit.Blow;

namespace Bit.Blow.Tests;

public class EngineTests
{
    /// <summary>
    /// Every node is 100 by 40. Ports are added only when a data type or limit is given, and then
    /// as one source and one target port sharing both values. With neither, Ports stays null.
    /// </summary>
    private static BlowNode Node(string id, double x = 0, double y = 0, string? dataType = null, int? max = null) => new()
    {
        Id = id,
        Position = new BlowXYPosition(x, y),
        Width = 100,
        Height = 40,
        Ports = dataType is null && max is null ? null :
        [
            new BlowPort { Type = BlowHandleType.Source, DataType = dataType, MaxConnections = max },
            new BlowPort { Type = BlowHandleType.Target, DataType = dataType, MaxConnections = max },
        ],
    };

    private static BlowEdge Edge(string id, string source, string target) => new() { Id = id, Source = source, Target = target };

    /// <summary>
    /// Begins a drag from the source handle of from under the given policy, or a default one when
    /// null. It then checks a drop on to, using handle type Target unless told otherwise, with null
    /// handle ids on both ends.
    /// </summary>
    private static BlowConnectionCheck Check(List<BlowNode> nodes, List<BlowEdge> edges, string from, string to,
        BlowConnectionPolicy? policy = null, BlowHandleType toType = BlowHandleType.Target)
        => BlowConnectionRules.Begin(new BlowGraphIndex(nodes, edges), from, null, BlowHandleType.Source, policy ?? new BlowConnectionPolicy())
            .Check(to, null, toType);

    [Fact]
    public void Connection_rules_refuse_invalid_connections_and_accept_a_valid_one()
    {
        // Nodes a and b have no ports. c carries number, and d carries text and allows at most one
        // connection per port.
        var nodes = new List<BlowNode> { Node("a"), Node("b"), Node("c", dataType: "number"), Node("d", dataType: "text", max: 1) };
        var edges = new List<BlowEdge> { Edge("ab", "a", "b") };

        // b to c is valid because b has no ports to constrain it and no b-c edge exists yet.
        Assert.True(Check(nodes, edges, "b", "c").IsValid);
        // a to b already exists as edge ab.
        Assert.Equal(BlowConnectionRejection.Duplicate, Check(nodes, edges, "a", "b").Rejection);
        Assert.Equal(BlowConnectionRejection.SelfConnection, Check(nodes, edges, "a", "a").Rejection);
        // Starting from a source handle and dropping on another Source handle is refused.
        Assert.Equal(BlowConnectionRejection.SameHandleType, Check(nodes, edges, "a", "c", toType: BlowHandleType.Source).Rejection);
        Assert.Equal(BlowConnectionRejection.MissingNode, Check(nodes, edges, "a", "zz").Rejection);
        // c carries number and d carries text, so the data types clash.
        Assert.Equal(BlowConnectionRejection.IncompatibleTypes, Check(nodes, edges, "c", "d").Rejection);
        // With edge a to b already present, b to a would close a loop, and it is refused only
        // because PreventCycles is on.
        Assert.Equal(BlowConnectionRejection.Cycle, Check(nodes, edges, "b", "a", new BlowConnectionPolicy { PreventCycles = true }).Rejection);
        // The custom rule refuses any target c, so the otherwise valid b to c fails.
        Assert.Equal(BlowConnectionRejection.RejectedByRule,
            Check(nodes, edges, "b", "c", new BlowConnectionPolicy { IsValidConnection = c => c.Target != "c" }).Rejection);

        // Edge xd uses up the single connection d's target allows.
        edges.Add(Edge("xd", "a", "d"));
        // Clearing the data type removes the type clash, so only the full target is left to refuse
        // b to d.
        nodes[3].Ports![1].DataType = null;
        Assert.Equal(BlowConnectionRejection.TargetFull, Check(nodes, edges, "b", "d").Rejection);
        // Even though edge ab exists, a node marked not connectable is reported as NotConnectable
        // rather than Duplicate.
        nodes[1].Connectable = false;
        Assert.Equal(BlowConnectionRejection.NotConnectable, Check(nodes, edges, "a", "b").Rejection);
    }

    [Fact]
    public void Serializer_round_trips_a_document_and_keeps_the_marker_type()
    {
        var document = new BlowDocument
        {
            Viewport = new BlowViewport(10, 20, 1.5),
            Nodes = [Node("a", 5, 6), Node("b", 200, 6)],
            Edges = [Edge("ab", "a", "b"), new BlowEdge { Id = "ba", Source = "b", Target = "a", MarkerType = BlowMarkerType.Arrow, Type = BlowEdgeType.Step }],
        };
        document.Nodes[0].Label = "Start";

        var json = BlowSerializer.Serialize(document);
        var ba = JsonDocument.Parse(json).RootElement.GetProperty("edges")[1];
        // A non-default marker is written as a lowercase string.
        Assert.Equal("arrow", ba.GetProperty("markerType").GetString());
        // Edge ab keeps the default marker, which is left out of the JSON. On reading, the missing
        // markerType comes back as ArrowClosed.
        Assert.False(JsonDocument.Parse(json).RootElement.GetProperty("edges")[0].TryGetProperty("markerType", out _));

        var result = BlowSerializer.Deserialize(json);
        Assert.DoesNotContain(result.Issues, i => i.Severity == BlowValidationSeverity.Error);
        var read = result.Document!;
        Assert.Equal(document.Viewport, read.Viewport);
        Assert.Equal(["a", "b"], read.Nodes.Select(n => n.Id));
        Assert.Equal("Start", read.Nodes[0].Label);
        Assert.Equal(new BlowXYPosition(200, 6), read.Nodes[1].Position);
        Assert.Equal(BlowMarkerType.ArrowClosed, read.Edges[0].MarkerType);
        Assert.Equal(BlowMarkerType.Arrow, read.Edges[1].MarkerType);
        Assert.Equal(BlowEdgeType.Step, read.Edges[1].Type);

        // A document with format bit-blow but schema version 9 yields no document, only an
        // unsupported-schema issue.
        var refused = BlowSerializer.Deserialize("{\"format\":\"bit-blow\",\"schemaVersion\":9}");
        Assert.Null(refused.Document);
        Assert.Contains(refused.Issues, i => i.Code == "unsupported-schema");
    }

    [Fact]
    public void History_undoes_and_redoes_captured_states()
    {
        var history = new BlowHistory();
        var nodes = new List<BlowNode> { Node("a") };
        // Each Capture stores a labelled snapshot, and two captures give one step to undo.
        history.Capture(nodes, [], BlowViewport.Identity, "start");
        nodes.Add(Node("b", 50));
        history.Capture(nodes, [], BlowViewport.Identity, "add");

        Assert.True(history.CanUndo);
        // Undo returns the earlier snapshot, which holds node a only.
        var undone = history.Undo()!;
        Assert.Equal(["a"], undone.Nodes.Select(n => n.Id));
        Assert.True(history.CanRedo);
        var redone = history.Redo()!;
        Assert.Equal(["a", "b"], redone.Nodes.Select(n => n.Id));
        // Redoing the only undone step leaves nothing further to redo.
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void History_rebase_keeps_the_earlier_move_of_the_node_it_relabels()
    {
        var history = new BlowHistory();
        var nodes = new List<BlowNode> { Node("a") };
        history.Capture(nodes, [], BlowViewport.Identity, "start");
        nodes[0].Position = new BlowXYPosition(50, 0);
        history.Capture(nodes, [], BlowViewport.Identity, "move");
        // This label change is made without a capture.
        nodes[0].Label = "A";

        // Rebase folds the uncaptured label change into the stored states and returns true, and
        // the move can still be undone.
        Assert.True(history.Rebase(nodes, [], BlowViewport.Identity));
        Assert.True(history.CanUndo);
        var undone = history.Undo()!;
        // Undoing the move returns a to the origin, but it already carries the new label.
        Assert.Equal((BlowXYPosition.Zero, "A"), (undone.Nodes[0].Position, undone.Nodes[0].Label));
    }

    [Fact]
    public void Svg_export_draws_nodes_edges_and_markers()
    {
        var svg = BlowSvgExport.ToSvg([Node("a", 0, 0), Node("b", 300, 0)], [Edge("ab", "a", "b")]);
        Assert.StartsWith("<svg", svg.TrimStart());
        // Splitting on "<rect" gives one more piece than there are occurrences, so this requires
        // at least two rectangles.
        Assert.True(svg.Split("<rect").Length - 1 >= 2);
        Assert.Contains("<path", svg);
        // The edge's marker appears as a marker definition referenced through marker-end.
        Assert.Contains("marker-end", svg);
        Assert.Contains("<marker", svg);
    }

    [Fact]
    public void Structure_rules_report_dangling_edges_and_parent_cycles()
    {
        var nodes = new List<BlowNode> { Node("a"), Node("b"), Node("c") };
        // b and c are each other's parent, which forms a parent cycle.
        nodes[1].ParentId = "c";
        nodes[2].ParentId = "b";
        // Edge ax points at a node x that does not exist.
        var result = new BlowGraphValidator(BlowValidationRules.Structure()).Validate(nodes, [Edge("ax", "a", "x"), Edge("ab", "a", "b")]);
        Assert.Contains(result.Issues, i => i.EdgeId == "ax" && i.Severity == BlowValidationSeverity.Error);
        Assert.Contains(result.Issues, i => i.Code == "parent-cycle");
        // The valid edge ab gets no issues of its own.
        Assert.Empty(result.ForEdge("ab"));
    }

    [Fact]
    public void Routing_goes_around_an_obstacle_and_paths_follow_their_type()
    {
        // The obstacle spans x 100 to 200 and y -50 to 50, right across the straight line from
        // (0,0) to (300,0).
        var obstacle = new BlowRect(100, -50, 100, 100);
        var points = BlowEdgeRouting.Orthogonal(new BlowXYPosition(0, 0), BlowPosition.Right, new BlowXYPosition(300, 0), BlowPosition.Left, [obstacle])!;
        Assert.Equal(new BlowXYPosition(0, 0), points[0]);
        Assert.Equal(new BlowXYPosition(300, 0), points[^1]);
        // Each segment must be horizontal or vertical and must not overlap the obstacle's
        // interior. Running along its border passes, because the comparisons are strict.
        for (var i = 1; i < points.Count; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            Assert.True(a.X == b.X || a.Y == b.Y);
            var crosses = Math.Min(a.X, b.X) < obstacle.Right && Math.Max(a.X, b.X) > obstacle.Left
                && Math.Min(a.Y, b.Y) < obstacle.Bottom && Math.Max(a.Y, b.Y) > obstacle.Top;
            Assert.False(crosses);
        }

        // The default routing options turn the same request into an SVG path that starts at the
        // source point.
        var routed = BlowRoutingOptions.Default.Route(new BlowRouteRequest(Edge("e", "a", "b"), points[0], BlowPosition.Right, points[^1], BlowPosition.Left, [obstacle]));
        Assert.StartsWith("M0,0", routed!.Value.Path);

        var straight = BlowEdgePath.Compute(BlowEdgeType.Straight, 0, 0, BlowPosition.Right, 100, 50, BlowPosition.Left);
        Assert.Equal("M0,0 L100,50", straight.Path);
        // The straight path's label sits at the midpoint: (0+100)/2 = 50 and (0+50)/2 = 25.
        Assert.Equal((50d, 25d), (straight.LabelX, straight.LabelY));
        var step = BlowEdgePath.Compute(BlowEdgeType.Step, 0, 0, BlowPosition.Right, 100, 50, BlowPosition.Left);
        // A step path leaving Right and entering Left turns at the horizontal midpoint, x = 50.
        Assert.Equal("M0,0 L50,0 L50,50 L100,50", step.Path);
        // A bezier path contains a cubic C segment.
        Assert.Contains(" C", BlowEdgePath.Compute(BlowEdgeType.Bezier, 0, 0, BlowPosition.Bottom, 100, 50, BlowPosition.Top).Path);
    }

    [Fact]
    public void Clipboard_copies_the_inner_edges_and_pastes_with_fresh_ids()
    {
        var nodes = new List<BlowNode> { Node("a", 10, 10), Node("b", 200, 10) };
        // Only edges with both ends among the copied nodes are kept, so bx is dropped because x
        // was not copied.
        var copied = BlowClipboard.Copy(nodes, [Edge("ab", "a", "b"), Edge("bx", "b", "x")], BlowXYPosition.Zero);
        Assert.Equal(["ab"], copied.Edges.Select(e => e.Id));

        // Pasted ids skip existing ones: a and a-1 are taken, so a becomes a-2, and b is taken, so
        // b becomes b-1.
        var pasted = BlowClipboard.Paste(copied, new BlowPasteOptions { Offset = new(24, 24), ExistingIds = ["a", "b", "ab", "a-1"] });
        Assert.Equal(["a-2", "b-1"], pasted.Nodes.Select(n => n.Id));
        // Each position shifts by the offset, so 10 + 24 = 34.
        Assert.Equal(new BlowXYPosition(34, 34), pasted.Nodes[0].Position);
        Assert.All(pasted.Nodes, n => Assert.True(n.Selected));
        var edge = Assert.Single(pasted.Edges);
        Assert.Equal(("a-2", "b-1"), (edge.Source, edge.Target));
        // The pasted edge gets a new id rather than reusing ab.
        Assert.NotEqual("ab", edge.Id);
        // Copying and pasting leave the source node's position untouched.
        Assert.Equal(new BlowXYPosition(10, 10), nodes[0].Position);
    }
}
