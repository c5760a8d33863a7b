namespace Bit.Bonboarding;

/// <summary>
/// Default values used by Bonboarding. These are the values used when the corresponding options are not specified.
/// </summary>
public static class BonboardingDefaults
{
    /// <summary>
    /// Default time to wait for a step's target element before the missing-target behavior applies.
    /// </summary>
    public static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Animation duration used by Bonboarding visual transitions, such as step movement and spotlight
    /// changes.
    /// </summary>
    public static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// Default snooze duration used by snooze actions and built-in UI.
    /// </summary>
    public static readonly TimeSpan SnoozeDuration = TimeSpan.FromDays(1);
}
