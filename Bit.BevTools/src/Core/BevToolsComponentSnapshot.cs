namespace Bit.BevTools;

/// <summary>What a diagnostic rule sees of one component.</summary>
public sealed record BevToolsComponentSnapshot(
    long InstanceId,
    string TypeName,
    string DisplayName,
    long? ParentInstanceId,
    int RenderCount,
    double TotalRenderMs,
    double MaxRenderMs,
    IReadOnlyList<BevToolsRenderSample> Renders,
    int WastedRenders,
    bool IsDisposed);
