using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// Payload for an edge click: the edge plus the mouse event.
/// </summary>
public readonly record struct BlowEdgeMouseEvent(BlowEdge Edge, MouseEventArgs Event);
