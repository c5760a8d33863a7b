using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Blow;

/// <summary>
/// The built-in node. Without ports, its handles are derived from the Type: an "input" node
/// gets only a source, an "output" node gets only a target, and a group has none. With ports,
/// each port gets a handle. A port's Position puts it on a specific side; without one, targets
/// go to the node's target side, sources to its source side, and several ports on one side are
/// spread evenly along it.
/// </summary>
public class BlowDefaultNode : ComponentBase
{
    [Parameter, EditorRequired]
    public BlowNode Node { get; set; } = default!;

    /// <summary>
    /// The side a port sits on: its Position, or by its type - a target on the node's target side,
    /// a source on its source side.
    /// </summary>
    private BlowPosition SideOf(BlowPort port) => port.Position ?? (port.Type != BlowHandleType.Source ? Node.TargetPosition : Node.SourcePosition);

    /// <summary>
    /// Pairs each port with an inline offset style; a side with a single port gets no style, so the
    /// handle keeps its default placement.
    /// </summary>
    private IEnumerable<(BlowPort, string?)> PortLayout(List<BlowPort> ports)
    {
        // GroupBy keeps first-appearance order, so ports on one side are laid out in list order
        // and side groups follow the order they first occur.
        foreach (IGrouping<BlowPosition, BlowPort> group in ports.GroupBy(SideOf))
        {
            List<BlowPort> side = [.. group];
            // Handles on the top or bottom edge spread horizontally, those on the left or right
            // spread vertically.
            string direction = group.Key is BlowPosition.Top or BlowPosition.Bottom ? "left" : "top";
            for (int i = 0; i < side.Count; i++)
            {
                // Offsets split the side into Count + 1 equal gaps, so three ports sit at 25%, 50%
                // and 75%; two ports give 33.33% and 66.67%. Invariant formatting keeps a dot
                // decimal separator in the CSS value.
                string? style = side.Count > 1
                    ? FormattableString.Invariant($"{direction}:{(i + 1) * 100.0 / (side.Count + 1):0.##}%")
                    : null;

                yield return (side[i], style);
            }
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and differ across branches so the diffing can
    /// match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Node.Ports is { Count: > 0 } ports)
        {
            foreach ((BlowPort port, string? style) in PortLayout(ports))
            {
                __builder.OpenComponent<BlowHandle>(0);
                __builder.AddComponentParameter(1, "Type", port.Type);
                // Position is resolved again here because a port without its own Position takes
                // the node's side.
                __builder.AddComponentParameter(2, "Position", SideOf(port));
                __builder.AddComponentParameter(3, "Id", port.Id);
                __builder.AddComponentParameter(4, "Style", style);
                __builder.CloseComponent();
            }

            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "bit-blow-node-label");
            // With ports, a group without a label shows nothing instead of falling back to its Id.
            __builder.AddContent(7, Node.Label ?? (Node.Type == "group" ? null : Node.Id));
            __builder.CloseElement();

            return;
        }

        if (Node.Type == "group")
        {
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "bit-blow-node-label");
            __builder.AddContent(10, Node.Label);
            __builder.CloseElement();

            return;
        }

        // Any type other than "input", including an unknown or null one, gets a target handle.
        if (Node.Type != "input")
        {
            __builder.OpenComponent<BlowHandle>(11);
            __builder.AddComponentParameter(12, "Type", BlowHandleType.Target);
            __builder.AddComponentParameter(13, "Position", Node.TargetPosition);
            __builder.CloseComponent();
        }

        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "bit-blow-node-label");
        __builder.AddContent(16, Node.Label ?? Node.Id);
        __builder.CloseElement();

        if (Node.Type != "output")
        {
            __builder.OpenComponent<BlowHandle>(17);
            __builder.AddComponentParameter(18, "Type", BlowHandleType.Source);
            __builder.AddComponentParameter(19, "Position", Node.SourcePosition);
            __builder.CloseComponent();
        }
    }
}
