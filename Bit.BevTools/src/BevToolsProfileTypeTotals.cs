/*
 * Holds aggregated render counts and timings for one type, plus optional allocated bytes.
 */
namespace Bit.BevTools;

internal sealed record BevToolsProfileTypeTotals(
    string Type,
    string DisplayName,
    int Instances,
    int Renders,
    double RenderMs,
    double MaxRenderMs,
    double? P95RenderMs,
    int RetainedSamples)
{
    public long? AllocatedBytes { get; init; }
}
