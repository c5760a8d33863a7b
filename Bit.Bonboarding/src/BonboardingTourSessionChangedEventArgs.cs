namespace Bit.Bonboarding;

/// <summary>
/// Arguments supplied when the session changes.
/// </summary>
public sealed class BonboardingTourSessionChangedEventArgs : EventArgs
{
    /// <summary>
    /// The change is fixed here and cannot be altered afterwards.
    /// </summary>
    public BonboardingTourSessionChangedEventArgs(BonboardingTourSessionChange change)
    {
        Change = change;
    }

    public BonboardingTourSessionChange Change { get; }
}
