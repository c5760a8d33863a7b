using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Bonboarding;

/// <summary>
/// The scoped controller for the walkthroughs of one Blazor circuit.
/// </summary>
public interface IBonboardingService
{
    /// <summary>Raised when the active walkthrough session is added, removed or changed.</summary>
    event EventHandler? SessionsChanged;

    /// <summary>The walkthrough session currently showing in this circuit, if any.</summary>
    IBonboardingTourSession? Active { get; }

    /// <summary>
    /// Starts <paramref name="tour"/> once.
    /// </summary>
    Task<IBonboardingTourSession?> StartOnceAsync(BonboardingTourDefinition tour, BonboardingStartOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>Finds the session for the tour identity in this circuit.</summary>
    IBonboardingTourSession? FindSession(string tourId);
}
