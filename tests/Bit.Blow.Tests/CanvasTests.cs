/*
 * Tests render BlowCanvas with bUnit and check its markup, its calls into the bit-blow.js module
 * and its public API. Most tests render through Render, which puts JS interop in loose mode so
 * unconfigured module calls return defaults instead of failing. Two tests set up specific module
 * calls instead. Pointer and keyboard events are raised on the pane (.bit-blow) and on handles
 * found by their data-id and data-handle-type attributes. The tests then inspect the Nodes and
 * Edges lists for the changes the canvas made.
 */
using Bit.Blow;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow.Tests;

public class CanvasTests
{
    /// <summary>
    /// The caller owns the returned context and must dispose it. History is off unless asked for,
    /// so the undo and redo test passes true.
    /// </summary>
    private static (BunitContext Context, IRenderedComponent<BlowCanvas> Canvas) Render(List<BlowNode> nodes, List<BlowEdge> edges, bool history = false)
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var canvas = context.Render<BlowCanvas>(p => p
            .Add(c => c.Nodes, nodes)
            .Add(c => c.Edges, edges)
            .Add(c => c.HistoryEnabled, history));
        return (context, canvas);
    }

    [Fact]
    public void Canvas_renders_nodes_with_attached_handles_and_edges_and_loads_its_module()
    {
        var nodes = new List<BlowNode> { new() { Id = "a", Label = "A" }, new() { Id = "b", Label = "B", Position = new(0, 100) } };
        var (context, canvas) = Render(nodes, [new BlowEdge { Id = "ab", Source = "a", Target = "b" }]);
        // Disposing the context at the end of the test also tears down the rendered canvas.
        using var _ = context;

        Assert.Equal(2, canvas.FindAll(".bit-blow-node").Count);
        // A handle only carries its node id once it has the canvas from the cascade.
        Assert.NotEmpty(canvas.FindAll(".bit-blow-handle[data-id='a']"));
        Assert.Single(canvas.FindAll(".bit-blow-edge"));
        Assert.Contains(context.JSInterop.Invocations, i => i.Identifier == "import" && (string)i.Arguments[0]! == "./_content/Bit.Blow/bit-blow.js");
        Assert.Contains(context.JSInterop.Invocations, i => i.Identifier == "measureNodes");
    }

    [Fact]
    public async Task Canvas_copies_pastes_undoes_saves_and_exports_through_its_api()
    {
        // Only a is selected, so Copy takes node a alone.
        var nodes = new List<BlowNode> { new() { Id = "a", Selected = true }, new() { Id = "b", Position = new(0, 100) } };
        var (context, canvas) = Render(nodes, [], history: true);
        using var _ = context;
        var flow = canvas.Instance;

        await canvas.InvokeAsync(() => flow.Copy());
        await canvas.InvokeAsync(() => flow.PasteAsync());
        // This assertion reads the caller's own list, which shows that the paste appended "a-1" to
        // the very list passed as Nodes.
        Assert.Equal(["a", "b", "a-1"], nodes.Select(n => n.Id));

        await canvas.InvokeAsync(() => flow.UndoAsync());
        // After undo, flow.Nodes holds the state from before the paste, and redo brings the pasted
        // node back.
        Assert.Equal(["a", "b"], flow.Nodes.Select(n => n.Id));
        await canvas.InvokeAsync(() => flow.RedoAsync());
        Assert.Equal(["a", "b", "a-1"], flow.Nodes.Select(n => n.Id));

        var json = flow.ToJson();
        // The JSON read back through BlowSerializer still contains all three nodes, including the
        // pasted one.
        Assert.Equal(3, BlowSerializer.Deserialize(json).Document!.Nodes.Count);
        Assert.Contains("<svg", flow.ToSvg());
    }

    [Fact]
    public void Canvas_connects_a_drag_from_a_source_handle_to_a_target_handle_through_the_pane()
    {
        var edges = new List<BlowEdge>();
        var nodes = new List<BlowNode> { new() { Id = "a" }, new() { Id = "b", Position = new(0, 100) } };
        var (context, canvas) = Render(nodes, edges);
        using var _ = context;

        // Buttons = 1 marks the primary button as held, and PointerId 1 ties the down, move and up
        // events into one gesture.
        canvas.Find(".bit-blow-handle[data-id='a'][data-handle-type='source']").PointerDown(new PointerEventArgs { PointerId = 1, Buttons = 1 });
        // The pane's own move handler carries the line; it exists only if the pane's events are bound.
        canvas.Find(".bit-blow").PointerMove(new PointerEventArgs { PointerId = 1, Buttons = 1, PointerType = "mouse", ClientX = 40, ClientY = 90 });
        Assert.NotEmpty(canvas.FindAll(".bit-blow-connectionline"));
        // Releasing over b's target handle completes the gesture as a new edge from a to b.
        canvas.Find(".bit-blow-handle[data-id='b'][data-handle-type='target']").PointerUp(new PointerEventArgs { PointerId = 1 });

        Assert.Contains(canvas.Instance.Edges, e => e.Source == "a" && e.Target == "b");
    }

    [Fact]
    public async Task Canvas_pans_towards_the_left_edge_a_connection_is_dragged_to()
    {
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // getRect returns a 400 by 300 rectangle at the origin for any arguments, which gives the
        // pane a size to measure the pointer against.
        context.JSInterop.SetupModule("./_content/Bit.Blow/bit-blow.js").Setup<BlowDomRect>("getRect", _ => true).SetResult(new BlowDomRect(0, 0, 400, 300));
        var canvas = context.Render<BlowCanvas>(p => p.Add(c => c.Nodes, [new BlowNode { Id = "a" }]));

        canvas.Find(".bit-blow-handle[data-id='a'][data-handle-type='source']").PointerDown(new PointerEventArgs { PointerId = 1, Buttons = 1 });
        // ClientX 5 lies 5 pixels inside the left edge of that 400-wide rectangle.
        canvas.Find(".bit-blow").PointerMove(new PointerEventArgs { PointerId = 1, Buttons = 1, PointerType = "mouse", ClientX = 5, ClientY = 150 });
        // Panning goes on over time while the drag is held, so the test waits before reading the
        // viewport.
        await Task.Delay(200);

        // Content left of the view comes into sight only as the offset grows.
        Assert.True(canvas.Instance.GetViewport().X > 0);
    }

    [Fact]
    public void Canvas_clears_the_drawn_selection_on_a_click_on_the_empty_pane()
    {
        var (context, canvas) = Render([new() { Id = "a", Selected = true }], []);
        using var _ = context;
        Assert.Single(canvas.FindAll(".bit-blow-node.selected"));

        // A press and release on the pane with no movement in between, followed by the click,
        // counts as a plain click on the empty pane.
        canvas.Find(".bit-blow").PointerDown(new PointerEventArgs { PointerId = 1 });
        canvas.Find(".bit-blow").PointerUp(new PointerEventArgs { PointerId = 1 });
        canvas.Find(".bit-blow").Click();

        Assert.Empty(canvas.FindAll(".bit-blow-node.selected"));
    }

    [Fact]
    public void Canvas_keeps_the_focus_in_the_pane_after_delete_removes_the_focused_node()
    {
        var nodes = new List<BlowNode> { new() { Id = "a", Selected = true }, new() { Id = "b", Position = new(0, 100) } };
        var (context, canvas) = Render(nodes, []);
        using var _ = context;

        // Node a is selected, so Delete removes it and leaves b.
        canvas.Find(".bit-blow").KeyDown(new KeyboardEventArgs { Key = "Delete" });

        Assert.Equal(["b"], canvas.Instance.Nodes.Select(n => n.Id));
        // Exactly one keepFocus call is made after the removal.
        Assert.Single(context.JSInterop.Invocations, i => i.Identifier == "keepFocus");
    }

    [Fact]
    public async Task Canvas_removed_while_it_starts_up_ends_its_start_quietly()
    {
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // This call is left without a result, so the start-up's prefersReducedMotion call stays
        // pending until the test answers it.
        var motion = context.JSInterop.SetupModule("./_content/Bit.Blow/bit-blow.js").Setup<bool>("prefersReducedMotion");
        context.Render<BlowCanvas>(p => p.Add(c => c.Nodes, [new BlowNode { Id = "a" }]));

        // The pane is gone by the time the browser answers the start-up's next call on it.
        await context.DisposeComponentsAsync();
        // Failing the pending call after disposal mimics the browser no longer finding the pane.
        motion.SetException(new JSException("Cannot read properties of null"));

        // An empty dispatch lets the continuation of the failed call run before the check.
        await context.Renderer.Dispatcher.InvokeAsync(() => { });
        // A completed UnhandledException task would mean the failure reached the renderer.
        Assert.False(context.Renderer.UnhandledException.IsCompleted);
    }
}
