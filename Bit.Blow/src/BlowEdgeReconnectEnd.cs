namespace Bit.Blow;

/// <summary>
/// Payload fired once an edge-endpoint reconnect drag ends, whether it re-wired the endpoint
/// (<see cref="Rewired"/> <c>true</c>) or not.
/// </summary>
public readonly record struct BlowEdgeReconnectEnd(BlowEdge Edge, BlowHandleType MovingEnd, bool Rewired);
