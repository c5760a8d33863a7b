namespace Bit.BevTools;

/// <summary>Managed-process memory at one moment plus how collections shaped it — heap, cumulative full collections and pause time, the last full collection's index, heap and pause, and linear memory where the engine exposes it (<c>null</c> otherwise).</summary>
internal readonly record struct BevToolsMemoryReading(
    long HeapBytes,
    int FullCollections,
    double PauseMs,
    long LastFullIndex,
    long LastFullHeapBytes,
    double? LastFullPauseMs,
    long? LinearMemoryBytes);
