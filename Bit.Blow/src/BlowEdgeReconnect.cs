namespace Bit.Blow;

/// <summary>
/// Payload for a drag-to-reconnect fired for one edge endpoint, carrying the resulting
/// <see cref="BlowConnection"/>.
/// </summary>
public readonly record struct BlowEdgeReconnect(BlowEdge Edge, BlowConnection Connection);
