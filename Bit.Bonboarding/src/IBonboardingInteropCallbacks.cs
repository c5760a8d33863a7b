namespace Bit.Bonboarding;

/// <summary>
/// What the browser reports back to a session about its current step.
/// </summary>
internal interface IBonboardingInteropCallbacks
{
    /// <summary>The target was found, moved or resized, or the popover was resized.</summary>
    ValueTask OnGeometryChangedAsync(BonboardingStepGeometry geometry);

    /// <summary>The target of the shown step went away.</summary>
    ValueTask OnTargetLostAsync(BonboardingTargetIssue issue);

    ValueTask OnKeyAsync(string key, bool shift);

    /// <summary>The step's advance trigger fired.</summary>
    ValueTask OnAdvanceTriggeredAsync();

    /// <summary>The wait for the target ran past its timeout.</summary>
    ValueTask OnWaitTimedOutAsync(BonboardingTargetIssue issue);
}
