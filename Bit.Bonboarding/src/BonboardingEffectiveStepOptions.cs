using Microsoft.AspNetCore.Components;

namespace Bit.Bonboarding;

/// <summary>A step's resolved options: per-step overrides over the service defaults.</summary>
public sealed class BonboardingEffectiveStepOptions
{
    /// <summary>
    /// Gap, in pixels, between the anchored popover and its target element.
    /// </summary>
    public double Offset { get; internal init; } = 12;

    /// <summary>Minimum distance, in pixels, between a popover and the edge of the viewport.</summary>
    public double ViewportPadding { get; internal init; } = 16;

    /// <summary>The width and height of the CSS popover arrow, in pixels.</summary>
    public double ArrowSize { get; internal init; } = 10;

    /// <summary>
    /// Whether Bonboarding draws a cutout around the current target. When disabled, the overlay, if
    /// visible, covers the target as well as the rest of the screen.
    /// </summary>
    public bool ShowSpotlight { get; internal init; } = true;

    /// <summary>
    /// Additional space, in pixels, around the target inside the spotlight cutout.
    /// </summary>
    public double SpotlightPadding { get; internal init; } = 8;

    /// <summary>Corner radius, in pixels, used by the rounded spotlight shape.</summary>
    public double SpotlightRadius { get; internal init; } = 10;

    /// <summary>Whether to render Bonboarding's backdrop layer behind the tour UI.</summary>
    public bool ShowOverlay { get; internal init; } = true;

    /// <summary>Opacity, between 0 and 1, of the rendered overlay.</summary>
    public double OverlayOpacity { get; internal init; } = 0.55;

    /// <summary>Whether ESC closes the tour while focus is within the tour UI.</summary>
    public bool CloseOnEscape { get; internal init; } = true;

    /// <summary>How the target is scrolled into view.</summary>
    public BonboardingScrollMode Scroll { get; internal init; } = BonboardingScrollMode.Smooth;

    /// <summary>Extra space, in pixels, left between the target and a scrolled viewport edge.</summary>
    public double ScrollPadding { get; internal init; } = 24;

    /// <summary>How long to wait for a target to exist and reach a ready size before resolving a step.</summary>
    public TimeSpan WaitTimeout { get; internal init; } = BonboardingDefaults.WaitTimeout;

    /// <summary>Action to take when a selector remains missing after <see cref="WaitTimeout" />.</summary>
    public BonboardingMissingTargetBehavior WaitTimeoutBehavior { get; internal init; } =
        BonboardingMissingTargetBehavior.Skip;

    /// <summary>Progress indicator displayed by built-in controls and the content context.</summary>
    public BonboardingProgressStyle Progress { get; internal init; } = BonboardingProgressStyle.Dots;

    /// <summary>Whether the built-in controls show the next-step action.</summary>
    public bool ShowNext { get; internal init; } = true;

    /// <summary>Whether the built-in controls show the previous-step action when a previous step is available.</summary>
    public bool ShowPrevious { get; internal init; } = true;

    /// <summary>Whether the built-in controls show the skip action.</summary>
    public bool ShowSkip { get; internal init; } = true;

    /// <summary>Whether the built-in controls show the close (X) action.</summary>
    public bool ShowClose { get; internal init; } = true;

    /// <summary>
    /// Animation duration used by Bonboarding visual transitions, such as step movement and spotlight
    /// changes.
    /// </summary>
    public TimeSpan AnimationDuration { get; internal init; } = BonboardingDefaults.AnimationDuration;

    /// <summary>CSS z-index of the tour layer.</summary>
    public int ZIndex { get; internal init; } = 9000;

    /// <summary>Whether keyboard keys move between steps.</summary>
    public bool KeyboardNavigation { get; internal init; } = true;

    /// <summary>Whether focus is kept within the tour UI.</summary>
    public bool TrapFocus { get; internal init; } = true;

    /// <summary>Whether focus returns to its previous element when the tour closes.</summary>
    public bool RestoreFocus { get; internal init; } = true;

    /// <summary>Whether the popover receives focus when a step is shown.</summary>
    public bool AutoFocus { get; internal init; } = true;

    /// <summary>Labels used by built-in controls.</summary>
    public BonboardingLabels Labels { get; internal init; } = BonboardingLabels.Default;

    /// <summary>
    /// Only this assembly can create instances, and every setter is internal init, so callers read
    /// resolved options but cannot build or change them. The properties below have no initializer,
    /// so unless the resolver sets them they keep their type's default: false for
    /// CloseOnOverlayClick and ReducedMotion, null for PopoverClass, and the zero member for each
    /// enum. As a result, MissingTarget is unrelated to WaitTimeoutBehavior, which defaults to Skip
    /// above. RightToLeft has no storage and is worked out from Direction on every read.
    /// </summary>
    internal BonboardingEffectiveStepOptions()
    {
    }

    /// <summary>
    /// Preferred placement of the popover relative to its target element.
    /// </summary>
    public BonboardingPlacement Placement { get; internal init; }

    /// <summary>
    /// Ordered collection of acceptable placements. The popover uses the first viewport-fitting option.
    /// </summary>
    public IReadOnlyList<BonboardingPlacement> PlacementFallbacks { get; internal init; }

    /// <summary>
    /// Shape used when cutting away the overlay around the target element.
    /// </summary>
    public BonboardingSpotlightShape SpotlightShape { get; internal init; }

    /// <summary>
    /// How the popover responds to pointer interactions.
    /// </summary>
    public BonboardingInteractionMode Interaction { get; internal init; }

    /// <summary>
    /// Whether clicking the overlay closes the tour.
    /// </summary>
    public bool CloseOnOverlayClick { get; internal init; }

    /// <summary>
    /// Fallback behavior when the target element is missing.
    /// </summary>
    public BonboardingMissingTargetBehavior MissingTarget { get; internal init; }

    /// <summary>
    /// Internal and true by default, unlike the public ReducedMotion, which defaults to false.
    /// Consumers see only ReducedMotion.
    /// </summary>
    internal bool RespectReducedMotion { get; init; } = true;

    /// <summary>
    /// Determines whether animations are reduced for accessibility.
    /// When true, animations may be shortened or disabled.
    /// </summary>
    public bool ReducedMotion { get; internal init; }

    /// <summary>
    /// Visual theme applied to the popover and overlay.
    /// </summary>
    public BonboardingTheme Theme { get; internal init; }

    /// <summary>
    /// Text direction used for arrow positioning and overlay orientation.
    /// </summary>
    public BonboardingDirection Direction { get; internal init; }

    /// <summary>
    /// CSS class applied to the popover root element.
    /// </summary>
    public string? PopoverClass { get; internal init; }

    /// <summary>
    /// Read-only flag indicating whether the current direction is right-to-left.
    /// </summary>
    public bool RightToLeft => Direction == BonboardingDirection.RightToLeft;
}
