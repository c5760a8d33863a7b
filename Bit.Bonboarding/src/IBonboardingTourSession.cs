using Microsoft.AspNetCore.Components;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Bonboarding;

/// <summary>
/// The session of one started walkthrough tour.
/// </summary>
public interface IBonboardingTourSession
{
    /// <summary>
    /// Used by the progress component to build element ids, so it needs to be valid inside an HTML
    /// id.
    /// </summary>
    string Id { get; }
    BonboardingTourDefinition Tour { get; }

    /// <summary>The step currently being shown.</summary>
    BonboardingStepDefinition CurrentStep { get; }

    /// <summary>Index of the current step in the tour.</summary>
    int CurrentIndex { get; }

    /// <summary>Position of the current step among the displayed steps.</summary>
    int DisplayPosition { get; }

    /// <summary>The number of displayed steps in the tour.</summary>
    int DisplayCount { get; }

    bool IsFirstStep { get; }
    bool IsLastStep { get; }

    /// <summary>Why the tour ended, once the session is no longer active.</summary>
    BonboardingTourEndReason? EndReason { get; }

    /// <summary>Raised after observable session state changes.</summary>
    event EventHandler<BonboardingTourSessionChangedEventArgs> Changed;

    Task NextAsync(CancellationToken cancellationToken = default);
    Task PreviousAsync(CancellationToken cancellationToken = default);
    Task SkipAsync(CancellationToken cancellationToken = default);
    Task DismissAsync(CancellationToken cancellationToken = default);

    /// <param name="action">The action that was invoked.</param>
    Task InvokeActionAsync(BonboardingStepAction action, CancellationToken cancellationToken = default);
}
