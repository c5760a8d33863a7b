/*
 * Pairs a type's baseline and current render measurements with a change kind and reason; optional
 * allocated-byte totals, set by initializer, feed derived bytes-per-render figures.
 */
namespace Bit.BevTools;

public sealed record BevToolsProfileTypeChange(
    string Type,
    string DisplayName,
    BevToolsProfileChangeKind Kind,
    int BaselineInstances,
    int CurrentInstances,
    int BaselineRenders,
    int CurrentRenders,
    double BaselineRenderMs,
    double CurrentRenderMs,
    double BaselineMaxRenderMs,
    double CurrentMaxRenderMs,
    double? BaselineP95RenderMs,
    double? CurrentP95RenderMs,
    string Reason)
{
    public long? BaselineAllocatedBytes { get; init; }

    public long? CurrentAllocatedBytes { get; init; }

    /// <summary>
    /// Null when there are no baseline renders or no byte count; e.g. 4096 bytes over 8 renders
    /// gives 512.0.
    /// </summary>
    public double? BaselineBytesPerRender
        => BaselineRenders > 0 && BaselineAllocatedBytes is { } baselineBytes
            ? baselineBytes / (double)BaselineRenders
            : null;

    public double? CurrentBytesPerRender
        => CurrentRenders > 0 && CurrentAllocatedBytes is { } currentBytes
            ? currentBytes / (double)CurrentRenders
            : null;
}
