/*
 * Renders four corner grips inside a node template and hands a pointer press on any of them to the
 * canvas, which runs the resize itself. The node comes from the cascaded node context and the
 * canvas from the cascaded "Bit.Blow.Context" value. The grips are drawn when IsVisible says so,
 * or, when it is null, while the node is selected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// Corner grips that resize the node they are placed in; put it in a node template. The gesture
/// itself is run by the canvas (<see cref="BlowCanvas.StartResize(string, BlowResizeDirection, double, double, BlowResizeOptions, long)"/>).
/// </summary>
public class BlowNodeResizer : ComponentBase
{
    /// <summary>
    /// The direction of each corner and the CSS suffix of its grip; the suffix also keys the grip's
    /// element.
    /// </summary>
    private static readonly (BlowResizeDirection Direction, string Class)[] Corners =
    [
        (BlowResizeDirection.TopLeft, "top-left"),
        (BlowResizeDirection.TopRight, "top-right"),
        (BlowResizeDirection.BottomLeft, "bottom-left"),
        (BlowResizeDirection.BottomRight, "bottom-right"),
    ];

    [CascadingParameter]
    private BlowNodeContext? NodeContext { get; set; }

    [CascadingParameter(Name = "Bit.Blow.Context")]
    private IBlowContext? Flow { get; set; }

    [Parameter] public double MinWidth { get; set; } = 10;
    [Parameter] public double MinHeight { get; set; } = 10;
    [Parameter] public double? MaxWidth { get; set; }
    [Parameter] public double? MaxHeight { get; set; }
    [Parameter] public bool KeepAspectRatio { get; set; }

    /// <summary>Shows the grips; by default only while the node is selected.</summary>
    [Parameter] public bool? IsVisible { get; set; }

    private void Start(BlowResizeDirection direction, PointerEventArgs e)
    {
        // Does nothing when the cascaded context is not a BlowCanvas or no node is in context.
        if (Flow is not BlowCanvas canvas || NodeContext?.Node is not { } node) return;
        // The bounds are copied into a new options object on each press, so a parameter change
        // takes effect from the next gesture.
        canvas.StartResize(node.Id, direction, e.ClientX, e.ClientY, new BlowResizeOptions
        {
            MinWidth = MinWidth,
            MinHeight = MinHeight,
            MaxWidth = MaxWidth,
            MaxHeight = MaxHeight,
            KeepAspectRatio = KeepAspectRatio,
        }, e.PointerId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (NodeContext?.Node is not { } node || !(IsVisible ?? node.Selected)) return;
        foreach (var (direction, css) in Corners)
        {
            __builder.OpenElement(0, "div");
            // Keying by the corner suffix keeps each grip matched to the same element across
            // renders.
            __builder.SetKey(css);
            __builder.AddAttribute(1, "class", "bit-blow-resize-handle bit-blow-resize-" + css);
            __builder.AddAttribute(2, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, e => Start(direction, e)));
            // Stops the press from bubbling to the node's own elements and their pointer handlers.
            __builder.AddEventStopPropagationAttribute(3, "onpointerdown", true);
            __builder.CloseElement();
        }
    }
}
