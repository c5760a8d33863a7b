namespace Bit.Blow;

/// <summary>
/// The bounds a node resize keeps to.
/// </summary>
public sealed class BlowResizeOptions
{
    public double MinWidth { get; init; } = 10;
    public double MinHeight { get; init; } = 10;
    public double? MaxWidth { get; init; }
    public double? MaxHeight { get; init; }
    public bool KeepAspectRatio { get; init; }
}
