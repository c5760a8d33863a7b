using Microsoft.AspNetCore.Components.Web;

namespace Bit.Bonboarding;

/// <summary>
/// Event object delivered to lifecycle handlers registered through
/// <see cref="IBonboardingEvents"/> or <c>&lt;Events&gt;</c>.
/// </summary>
/// <remarks>
/// Common members, <c>Kind</c>, <c>Session</c>, <c>Step</c>, and <c>StepIndex</c>, are always
/// present. Kind-specific members are populated as described below:
/// <list type="bullet">
/// <item><description><b>WillStart</b>: common members only.</description></item>
/// <item><description><b>Shown</b>: <c>IsPreview</c> indicates whether the step is only being previewed.</description></item>
/// <item><description><b>WillAdvance</b>: <c>Action</c> is <c>Next</c> or <c>Previous</c>.</description></item>
/// <item><description><b>Advanced</b>: <c>Duration</c> is the completed step duration and <c>ChangeReason</c> explains the navigation.</description></item>
/// <item><description><b>WillEnd</b>: <c>Reason</c> is required.</description></item>
/// <item><description><b>Ended</b>: <c>Reason</c> identifies the closure reason.</description></item>
/// <item><description><b>Error</b>: <c>Error</c> contains the Bonboarding exception.</description></item>
/// <item><description><b>TargetUnavailable</b>: <c>TargetIssue</c> describes the affected selector and failure reason.</description></item>
/// </list>
/// </remarks>
public sealed class BonboardingEvent
{
    /// <summary>Identifies the lifecycle transition represented by this event.</summary>
    public required BonboardingEventKind Kind { get; init; }

    /// <summary>Session whose tour, step, and progress are described by this event.</summary>
    public required IBonboardingTourSession Session { get; init; }

    /// <summary>Definition of <see cref="StepIndex"/>, or null for tour-level events.</summary>
    public BonboardingStepDefinition? Step { get; init; }

    /// <summary>Zero-based index of <see cref="Step"/>, or -1 for events that are not step-specific.</summary>
    public int StepIndex { get; init; } = -1;

    /// <summary>Presentation time of the completed step or Preview interval; populated on step advancement and ended events.</summary>
    public TimeSpan? Duration { get; init; }

    /// <summary>Navigation, target, or replacement reason; populated on advancement events.</summary>
    public BonboardingStepChangeReason? ChangeReason { get; init; }

    /// <summary>Target identity and failure diagnostics; populated only for TargetUnavailable.</summary>
    public BonboardingTargetIssue? TargetIssue { get; init; }

    /// <summary>Indicates whether a <c>Shown</c> transition is Preview rather than a real tour step.</summary>
    public bool IsPreview { get; init; }

    /// <summary>Requested navigation direction; populated for WillAdvance only.</summary>
    public BonboardingStepAction Action { get; init; }

    /// <summary>Closure reason; required for WillEnd and populated for Ended.</summary>
    public BonboardingTourEndReason? Reason { get; init; }

    /// <summary>Caught exception, populated only for Error.</summary>
    public Exception? Error { get; init; }

    /// <summary>UTC instant when the event was created.</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Builds a short diagnostic label from the kind, tour id and optional step id. For example, a
    /// step event prints Shown(welcome/intro), and an event without a Step prints
    /// WillStart(welcome). StepIndex and Timestamp are left out, so two events of the same kind on
    /// the same step print the same text.
    /// </summary>
    public override string ToString() => $"{Kind}({Session.Tour.Id}{(Step is null ? "" : $"/{Step.Id}")})";
}
