namespace Bit.Blow;

/// <summary>
/// Payload fired when an edge-endpoint reconnect drag has just started.
/// </summary>
public readonly record struct BlowEdgeReconnectStart(BlowEdge Edge, BlowHandleType MovingEnd);
