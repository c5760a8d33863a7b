using System;

namespace Bit.Bonboarding;

/// <summary>
/// Observes records written by other tabs or by other parts of this application.
/// </summary>
public interface IBonboardingStoreEvents
{
    /// <summary>Raised after a record changes.</summary>
    event EventHandler<BonboardingStoreChangedEventArgs> Changed;
}
