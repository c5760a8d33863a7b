namespace Bit.Bonboarding;
/// <summary>
/// Serializable geometry payload reported by the browser-side measurement coordinator.
/// </summary>
public sealed record BonboardingStepGeometry
{
    /// <summary>
    /// Gets a value indicating whether the primary target was found.
    /// </summary>
    public bool Found { get; init; }

    /// <summary>
    /// Gets the primary target rectangle in CSS viewport pixels.
    /// </summary>
    public BonboardingRect Target { get; init; }

    /// <summary>
    /// Gets the viewport rectangle in CSS pixels.
    /// </summary>
    public BonboardingRect Viewport { get; init; }

    /// <summary>
    /// Gets the popover size in CSS viewport pixels.
    /// </summary>
    public BonboardingSize Popover { get; init; }

    /// <summary>
    /// Gets a value indicating whether the target is visible.
    /// </summary>
    public bool TargetVisible { get; init; }

    /// <summary>
    /// Gets the sequence number of this report.
    /// </summary>
    public long Sequence { get; init; }

    /// <summary>
    /// Gets the activation this report belongs to.
    /// </summary>
    public long Activation { get; init; }

    /// <summary>
    /// Gets the optional popover radius in CSS viewport pixels.
    /// </summary>
    public double? PopoverRadius { get; init; }

    /// <summary>
    /// Gets the optional invalid selector diagnostic.
    /// </summary>
    public string? InvalidSelector { get; init; }

    /// <summary>
    /// Gets the optional target issue string.
    /// </summary>
    public string? TargetIssue { get; init; }

    /// <summary>
    /// Gets the shared missing geometry represented by all core default values.
    /// </summary>
    public static BonboardingStepGeometry Missing { get; } = new BonboardingStepGeometry();

    /// <summary>
    /// Gets the exact ordinary current-presence issue represented by this geometry report.
    /// </summary>
    public BonboardingTargetIssue Issue => Found
        ? BonboardingTargetIssue.None
        : InvalidSelector is null
            ? BonboardingStepGeometryIssues.Parse(TargetIssue)
            : BonboardingTargetIssue.InvalidSelector;
}
