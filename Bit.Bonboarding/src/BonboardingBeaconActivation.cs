namespace Bit.Bonboarding;

/// <summary>
/// The instruction that opens a beacon in the browser.
/// </summary>
public sealed record BonboardingBeaconActivation
{
    /// <summary>
    /// The id of the beacon to open.
    /// </summary>
    public required string? BeaconId { get; init; }

    /// <summary>
    /// A descriptor of the element the beacon is attached to.
    /// </summary>
    public required BonboardingTargetDescriptor Target { get; init; }

    /// <summary>
    /// Where the opened beacon sits relative to <see cref="Target"/>.
    /// </summary>
    public required string Position { get; init; }

    /// <summary>
    /// Added to the beacon's horizontal offset.
    /// </summary>
    public double OffsetX { get; init; }

    /// <summary>
    /// Added to the beacon's vertical offset.
    /// </summary>
    public double OffsetY { get; init; }
}
