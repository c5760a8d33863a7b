using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// Payload for a node mouse event: the node plus the mouse event.
/// </summary>
public readonly record struct BlowNodeMouseEvent(BlowNode Node, MouseEventArgs Event);

/// <summary>
/// Payload for a mouse event on the selection: the nodes plus the mouse event.
/// </summary>
public readonly record struct BlowSelectionMouseEvent(IReadOnlyList<BlowNode> Nodes, MouseEventArgs Event);

/// <summary>
/// The selected nodes and edges after a selection change.
/// </summary>
public readonly record struct BlowSelectionChange(IReadOnlyList<BlowNode> Nodes, IReadOnlyList<BlowEdge> Edges);
