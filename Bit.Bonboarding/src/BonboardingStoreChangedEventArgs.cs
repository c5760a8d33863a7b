namespace Bit.Bonboarding;

/// <summary>
/// Names the record that changed; a null <see cref="TourId"/> means every record may have changed.
/// </summary>
public sealed class BonboardingStoreChangedEventArgs(string? tourId) : EventArgs
{
    public string? TourId { get; } = tourId;
}
