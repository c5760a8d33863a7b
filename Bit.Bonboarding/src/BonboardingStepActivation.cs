using System.Collections.Generic;

namespace Bit.Bonboarding;
/// <summary>
/// Serializable step activation payload sent to the browser-side coordinator.
/// </summary>
public sealed record BonboardingStepActivation
{
    /// <summary>
    /// Gets the identifier of the owning tour session and step.
    /// </summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// Gets the activation counter for this mount.
    /// </summary>
    public long Activation { get; init; }

    /// <summary>
    /// Gets the primary selector or element target descriptor for this step.
    /// </summary>
    public required BonboardingTargetDescriptor Target { get; init; }

    /// <summary>
    /// Gets the ordered additional target descriptors for this step.
    /// </summary>
    public IReadOnlyList<BonboardingTargetDescriptor> AdditionalTargets { get; init; }

    /// <summary>
    /// Gets a value indicating whether to wait for an eventually rendered primary target.
    /// </summary>
    public bool WaitForTarget { get; init; }

    /// <summary>
    /// Gets the wait timeout in milliseconds for a deferred target.
    /// </summary>
    public int WaitTimeoutMs { get; init; }

    /// <summary>
    /// Gets the scroll mode.
    /// </summary>
    public required string Scroll { get; init; }

    /// <summary>
    /// Gets the inset in CSS viewport pixels for scroll clearance.
    /// </summary>
    public double ScrollPadding { get; init; }

    /// <summary>
    /// Gets the interaction policy.
    /// </summary>
    public required string Interaction { get; init; }

    /// <summary>
    /// Gets a value indicating whether the Escape key closes the tour.
    /// </summary>
    public bool CloseOnEscape { get; init; }

    /// <summary>
    /// Gets a value indicating whether keyboard navigation is enabled while the popover owns focus.
    /// </summary>
    public bool KeyboardNavigation { get; init; }

    /// <summary>
    /// Gets a value indicating whether Tab focus is kept within the popover.
    /// </summary>
    public bool TrapFocus { get; init; }

    /// <summary>
    /// Gets the advance trigger descriptor.
    /// </summary>
    public BonboardingAdvanceTriggerDescriptor AdvanceOn { get; init; }
}
