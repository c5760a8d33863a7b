using System.Text.Json.Serialization;

namespace Bit.Bonboarding;

/// <summary>
/// Determines how a step reacts when its target is unavailable.
/// </summary>
public enum BonboardingMissingTargetBehavior
{
    /// <summary>Wait for the target to become available.</summary>
    Wait = 0,

    /// <summary>Skip to the next available step and report an advisory event.</summary>
    Skip,

    /// <summary>Center the card and report an advisory event.</summary>
    Center,

    /// <summary>End the tour with a failed outcome and report an advisory event.</summary>
    Fail,

    /// <summary>Keep the step out of sight, without a waiting card, until the target appears.</summary>
    Hide,

    /// <summary>Show the card centred at once and move it to the target when the target appears.</summary>
    Show,
}

/// <summary>
/// Determines whether the target element remains interactive while its step is active.
/// </summary>
public enum BonboardingInteractionMode
{
    /// <summary>The spotlight covers the page and receives no pointer events.</summary>
    Blocked = 0,
    /// <summary>Only the target receives pointer events; the rest of the page stays blocked.</summary>
    TargetOnly,
    /// <summary>The page remains fully interactive; only the spotlight visual guides attention.</summary>
    Free,
}

/// <summary>
/// Where the tooltip is positioned relative to the target.
/// </summary>
public enum BonboardingPlacement
{
    /// <summary>Pick a free side automatically.</summary>
    Auto = 0,
    Top,
    TopStart,
    TopEnd,
    Bottom,
    BottomStart,
    BottomEnd,
    Left,
    LeftStart,
    LeftEnd,
    Right,
    RightStart,
    RightEnd,
    Center,
    /// <summary>Start side in text direction: left on LTR, right on RTL.</summary>
    InlineStart,
    InlineStartTop,
    InlineStartBottom,
    InlineEnd,
    InlineEndTop,
    InlineEndBottom,
}

/// <summary>
/// The visual treatment of the spotlight around the target.
/// </summary>
public enum BonboardingSpotlightShape
{
    Rounded = 0,
    Rectangle,
    Circle,
    None,
}

/// <summary>
/// How the target is brought into view before it is measured.
/// </summary>
public enum BonboardingScrollMode
{
    Auto = 0,
    Smooth,
    Instant,
    /// <summary>Do not scroll.</summary>
    None,
    /// <summary>Scroll smoothly to centre the target, even when it is already in view.</summary>
    Always,
}

public enum BonboardingProgressStyle
{
    /// <summary>
    /// None hides progress but still counts as a reason to show the footer only when it is not
    /// None.
    /// </summary>
    None = 0,
    /// <summary>Text only, e.g. "1 of 5".</summary>
    Text,
    Dots,
    Bar,
}

/// <summary>The color scheme of the walkthrough UI.</summary>
public enum BonboardingTheme
{
    /// <summary>Follow the visitor's system preference.</summary>
    System = 0,
    Light,
    Dark,
}

public enum BonboardingDirection
{
    Auto = 0,
    LeftToRight,
    RightToLeft,
}

/// <summary>
/// What happens when a tour is started while another one is showing.
/// </summary>
public enum BonboardingBusyBehavior
{
    Replace = 0,
    Queue,
    Skip,
}

/// <summary>
/// The browser storage that holds tour records.
/// </summary>
public enum BonboardingStorageLocation
{
    Local = 0,
    Session,
}

/// <summary>
/// Why a step was shown, removed or skipped.
/// </summary>
public enum BonboardingStepChangeReason
{
    Start = 0,
    /// <summary>The visitor moved forward.</summary>
    Next,
    /// <summary>The visitor moved backward.</summary>
    Previous,
    /// <summary>A direct jump to another step.</summary>
    Jump,
    /// <summary>A tour that was waiting resumed.</summary>
    Resume,
    /// <summary>The step stayed and its target element was swapped.</summary>
    Retarget,
}

/// <summary>
/// What a navigation response asks the runtime to do with the visitor's current step.
/// </summary>
public enum BonboardingStepActionEffect
{
    /// <summary>Stay on the current step.</summary>
    None = 0,
    Next,
    Previous,
    /// <summary>Move to a specific step.</summary>
    GoTo,
    Complete,
    Skip,
    Dismiss,
    Snooze,
}

/// <summary>
/// The style of a step's footer button.
/// </summary>
public enum BonboardingStepActionStyle
{
    Primary = 0,
    Secondary,
    Ghost,
    Danger,
}

/// <summary>
/// Describes why a target cannot be measured; None means it can.
/// </summary>
public enum BonboardingTargetIssue
{
    /// <summary>The target can be measured normally.</summary>
    None = 0,
    /// <summary>No element matched the selector.</summary>
    NotFound,
    /// <summary>Elements matched but none is rendered.</summary>
    Hidden,
    /// <summary>The selector syntax itself is invalid.</summary>
    InvalidSelector,
}

/// <summary>
/// How a step points at its element.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BonboardingTargetKind>))]
public enum BonboardingTargetKind
{
    /// <summary>No element.</summary>
    None = 0,
    /// <summary>A CSS selector.</summary>
    Selector,
    /// <summary>A specific <see cref="Microsoft.AspNetCore.Components.ElementReference"/>.</summary>
    Element,
}

/// <summary>
/// Center has no alignment along an edge, so a paired align value has no side to apply to.
/// </summary>
public enum BonboardingPlacementSide
{
    Top = 0,
    Right,
    Bottom,
    Left,
    Center,
}

public enum BonboardingPlacementAlign
{
    Start = 0,
    Center,
    End,
}

/// <summary>
/// What a started tour waits for before its first step becomes eligible.
/// </summary>
public enum BonboardingWaitReason
{
    None = 0,
    /// <summary>The tour's target element is not available yet.</summary>
    Target,
    /// <summary>The current address does not match the tour's route.</summary>
    Route,
}

/// <summary>
/// Why a tour ended.
/// </summary>
public enum BonboardingTourEndReason
{
    /// <summary>The final step was completed.</summary>
    Completed = 0,
    /// <summary>The visitor skipped the tour.</summary>
    Skipped,
    /// <summary>The visitor closed the tour.</summary>
    Dismissed,
    /// <summary>The tour was cancelled.</summary>
    Cancelled,
    /// <summary>The tour could not continue.</summary>
    Failed,
    /// <summary>The visitor finished early for now and wants a reminder later.</summary>
    Snoozed,
}

public enum BonboardingTourStatus
{
    /// <summary>No tour is running.</summary>
    Idle = 0,
    /// <summary>A tour is showing a step.</summary>
    Running,
    /// <summary>The tour waits before it can show a step.</summary>
    Waiting,
    /// <summary>The tour itself is paused.</summary>
    Paused,
    Completed,
    Skipped,
    Dismissed,
    Cancelled,
    Failed,
    Snoozed,
}

/// <summary>
/// The severity of a validation finding.
/// </summary>
public enum BonboardingValidationSeverity
{
    Warning = 0,
    Error,
}

/// <summary>
/// What changed in a tour session.
/// </summary>
[System.Flags]
public enum BonboardingTourSessionChange
{
    /// <summary>
    /// Flags: values combine, so a step change with new geometry is Step | Geometry, which is 3.
    /// </summary>
    None = 0,
    Step = 1,
    Geometry = 2,
    Ended = 4,
}
