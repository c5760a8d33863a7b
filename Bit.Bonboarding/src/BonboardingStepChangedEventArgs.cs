/*
 * Carries the data for a step change: the session, the new step, its index, the previous step and
 * the reason.
 */
namespace Bit.Bonboarding;


public sealed class BonboardingStepChangedEventArgs
{
    private readonly IBonboardingTourSession session;
    private readonly BonboardingStepDefinition step;
    private readonly int index;
    private readonly BonboardingStepDefinition? previousStep;
    private readonly BonboardingStepChangeReason reason;


    /// <summary>
    /// Each argument is stored as given in a read-only field, without null checks, so the event's
    /// data cannot change after construction.
    /// </summary>
    public BonboardingStepChangedEventArgs(IBonboardingTourSession session, BonboardingStepDefinition step, int index, BonboardingStepDefinition previousStep, BonboardingStepChangeReason reason)
    {
        this.session = session;
        this.step = step;
        this.index = index;
        this.previousStep = previousStep;
        this.reason = reason;
    }
}
