namespace Bit.BevTools;

/// <summary>One point on the memory trend: heap size and cumulative collection counters at a moment, sampled at most once a second while capturing.</summary>
/// <param name="PauseMs">Cumulative milliseconds the managed process has spent pausing for garbage collections — the deltas between samples are the dead time behind rendering stalls and dropped inputs.</param>
public sealed record BevToolsMemorySample(DateTimeOffset At, long HeapBytes, int FullCollections, double PauseMs)
{
    /// <summary>Linear memory of the engine, where it is exposed.</summary>
    public long? LinearMemoryBytes { get; init; }
}
