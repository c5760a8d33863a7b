/*
 * Names the kinds of walkthrough events: tour lifecycle changes, step shown, left or skipped,
 * target availability, invoked actions, blocked advances and queuing.
 */
namespace Bit.Bonboarding
{
    public enum BonboardingEventKind
    {
        TourStarted,
        TourResumed,
        StepShown,
        StepLeft,
        StepSkipped,
        TargetMissing,
        TargetResolved,
        ActionInvoked,

        TourPaused,
        TourCompleted,
        TourSkipped,
        TourDismissed,
        TourCancelled,
        TourFailed,
        AdvanceBlocked,
        TourSnoozed,
        TourQueued,
    }
}
