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
    /// Null here inherits the fallback list. The property type only exposes reading, not editing,
    /// through this member.
    /// </summary>
    public IReadOnlyList<BonboardingPlacement>? PlacementFallbacks { get; }
    public double? Offset { get; set; }
    public double? ViewportPadding { get; }
    public double? ArrowSize { get; }

    // Spotlight
    public bool? ShowSpotlight { get; }
    public double? SpotlightPadding { get; set; }
    public double? SpotlightRadius { get; }
    public BonboardingSpotlightShape? SpotlightShape { get; }

    // Overlay
    public bool? ShowOverlay { get; }
    public double? OverlayOpacity { get; }
    public BonboardingInteractionMode? Interaction { get; }
    public bool? CloseOnOverlayClick { get; }
    public bool? CloseOnEscape { get; }

    // Scroll
    public BonboardingScrollMode? Scroll { get; set; }
    public double? ScrollPadding { get; }

    // Missing targets
    public BonboardingMissingTargetBehavior? MissingTarget { get; set; }
    public TimeSpan? WaitTimeout { get; }
    public BonboardingMissingTargetBehavior? WaitTimeoutBehavior { get; }

    // UI
    public BonboardingProgressStyle? Progress { get; }
    public bool? ShowNext { get; }
    public bool? ShowPrevious { get; }
    public bool? ShowSkip { get; }
    public bool? ShowClose { get; }

    // Motion
    public TimeSpan? AnimationDuration { get; }
    public bool? RespectReducedMotion { get; }

    // Rendering
    public BonboardingTheme? Theme { get; }
    public BonboardingDirection? Direction { get; }
    public int? ZIndex { get; }
    /// <summary>
    /// Null inherits the class. A non-null value overrides it, even an empty one.
    /// </summary>
    public string? PopoverClass { get; }

    // Accessibility
    public bool? KeyboardNavigation { get; }
    public bool? TrapFocus { get; }
    public bool? RestoreFocus { get; }
    public bool? AutoFocus { get; }

    /// <summary>
    /// Only derived types can construct this. Every member starts null, so a new instance inherits
    /// every value until one is assigned.
    /// </summary>
    protected BonboardingStepOptions() { }
}
