/*
 * Defines the abstract base for shared tour and step settings, grouped into positioning,
 * spotlight, overlay, scrolling, missing-target handling, UI controls, motion, rendering and
 * accessibility. Every member is a nullable, settable property, so a derived instance records only
 * the values that were explicitly assigned. This class does no validation or clamping, and any
 * value is stored as given.
 */
namespace Bit.Bonboarding;

/// <summary>
/// Shared, nullable configuration members.
/// Null(s) always mean "use the inherited/default value".
/// </summary>
public abstract class BonboardingStepOptions
{
    // Positioning
    public BonboardingPlacement? Placement { get; set; }
    /// <summary>
    /// Null and empty differ here: an empty list is a non-null value, so by the class rule it does
    /// not fall back to the inherited list.
    /// </summary>
    public IReadOnlyList<BonboardingPlacement>? PlacementFallbacks { get; set; }
    public double? Offset { get; set; }
    public double? ViewportPadding { get; set; }
    public double? ArrowSize { get; set; }

    // Spotlight
    public bool? ShowSpotlight { get; set; }
    public double? SpotlightPadding { get; set; }
    public double? SpotlightRadius { get; set; }
    public BonboardingSpotlightShape? SpotlightShape { get; set; }

    // Overlay
    public bool? ShowOverlay { get; set; }
    public double? OverlayOpacity { get; set; }
    public BonboardingInteractionMode? Interaction { get; set; }
    public bool? CloseOnOverlayClick { get; set; }
    public bool? CloseOnEscape { get; set; }

    // Scroll
    public BonboardingScrollMode? Scroll { get; set; }
    public double? ScrollPadding { get; set; }

    // Missing targets
    public BonboardingMissingTargetBehavior? MissingTarget { get; set; }
    /// <summary>
    /// Kept separate from MissingTarget, and it has its own behavior below of the same enum type,
    /// so the timeout case can be configured apart from the general missing-target case.
    /// </summary>
    public TimeSpan? WaitTimeout { get; set; }
    public BonboardingMissingTargetBehavior? WaitTimeoutBehavior { get; set; }

    // UI
    public BonboardingProgressStyle? Progress { get; set; }
    public bool? ShowNext { get; set; }
    public bool? ShowPrevious { get; set; }
    public bool? ShowSkip { get; set; }
    public bool? ShowClose { get; set; }

    // Motion
    public TimeSpan? AnimationDuration { get; set; }
    public bool? RespectReducedMotion { get; set; }

    // Rendering
    public BonboardingTheme? Theme { get; set; }
    public BonboardingDirection? Direction { get; set; }
    /// <summary>
    /// No range is enforced here, so negative or very large values pass through unchanged.
    /// </summary>
    public int? ZIndex { get; set; }
    public string? PopoverClass { get; set; }

    // Accessibility
    public bool? KeyboardNavigation { get; set; }
    public bool? TrapFocus { get; set; }
    public bool? RestoreFocus { get; set; }
    public bool? AutoFocus { get; set; }

    /// <summary>
    /// Protected, so only derived option types can be instantiated, and every property starts as
    /// null.
    /// </summary>
    protected BonboardingStepOptions() { }
}
