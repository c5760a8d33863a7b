namespace Bit.Blow;

/// <summary>
/// A guide line at <c>Coordinate</c> spanning from <c>Start</c> to <c>End</c>.
/// </summary>
public readonly record struct BlowAlignmentGuide(
    BlowGuideOrientation Orientation, double Coordinate, double Start, double End);
