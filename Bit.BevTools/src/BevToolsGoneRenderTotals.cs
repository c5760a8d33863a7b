/*
 * Holds one component type's render totals: instances, renders, render time, maximum render time
 * and allocated bytes, each kept once overall and once since a baseline.
 */
namespace Bit.BevTools;

/// <summary>
/// TypeName and DisplayName must be set at creation and cannot change afterwards, while every count
/// has a setter so totals can be updated in place.
/// </summary>
internal sealed record BevToolsGoneRenderTotals
{
    public required string TypeName { get; init; }
    public required string DisplayName { get; init; }
    public int Instances { get; set; }
    public int Renders { get; set; }
    public double RenderMs { get; set; }
    public double MaxRenderMs { get; set; }
    public int InstancesSinceBaseline { get; set; }
    public int RendersSinceBaseline { get; set; }
    public double RenderMsSinceBaseline { get; set; }
    public double MaxRenderMsSinceBaseline { get; set; }
    public long AllocatedBytes { get; set; }
    public long AllocatedBytesSinceBaseline { get; set; }
}
