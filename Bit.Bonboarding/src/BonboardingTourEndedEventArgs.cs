/*
 * Records how a tour session closed: the reason, the last step and its index, and an optional
 * exception. All values are fixed in readonly fields by the constructor.
 */
namespace Bit.Bonboarding;

/// <summary>
/// Arguments supplied after a tour session closes.
/// </summary>
public sealed class BonboardingTourEndedEventArgs
{
    private readonly IBonboardingTourSession? _session;
    private readonly BonboardingTourEndReason _reason;
    private readonly BonboardingStepDefinition? _lastStep;
    /// <summary>
    /// Taken as given without a range check, so it can disagree with lastStep or be negative.
    /// </summary>
    private readonly int _lastIndex;
    private readonly Exception? _error;

    public BonboardingTourEndedEventArgs(
        IBonboardingTourSession? session,
        BonboardingTourEndReason reason,
        BonboardingStepDefinition? lastStep,
        int lastIndex,
        Exception? error = null)
    {
        _session = session;
        _reason = reason;
        _lastStep = lastStep;
        _lastIndex = lastIndex;
        _error = error;
    }
}
