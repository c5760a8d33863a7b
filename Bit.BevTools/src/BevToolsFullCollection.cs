/*
 * Immutable record of a timestamp, heap byte count, optional pause and exactness flag.
 */
namespace Bit.BevTools;

public sealed record BevToolsFullCollection(
    DateTimeOffset At,
    long HeapAfterBytes,
    double? PauseMs,
    bool Exact);
