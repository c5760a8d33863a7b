using Microsoft.AspNetCore.Components;

namespace Bit.Bonboarding;
/// <summary>
/// Serializable target descriptor for selector and element targets.
/// </summary>
public sealed record BonboardingTargetDescriptor
{
    /// <summary>
    /// Gets the canonical no-target descriptor.
    /// </summary>
    public static BonboardingTargetDescriptor None { get; } = new() { Kind = BonboardingTargetKind.None };

    /// <summary>
    /// Gets the required kind of target: none, selector, or element.
    /// </summary>
    public BonboardingTargetKind Kind { get; init; }

    /// <summary>
    /// Gets the optional CSS selector string when Kind = selector.
    /// </summary>
    public string? Selector { get; init; }

    /// <summary>
    /// Gets the optional element reference for a step target when Kind = element.
    /// </summary>
    public ElementReference? Element { get; init; }

    /// <summary>
    /// Converts a supported target to its lightweight descriptor.
    /// </summary>
    /// <param name="target">The core target.</param>
    /// <returns>The serializable descriptor.</returns>
    public static BonboardingTargetDescriptor From(BonboardingStepTarget target) => target switch
    {
        BonboardingStepTarget.CssTarget css => new() { Kind = BonboardingTargetKind.Selector, Selector = css.Selector },
        BonboardingStepTarget.AnchorTarget anchor => new() { Kind = BonboardingTargetKind.Selector, Selector = anchor.Selector },
        BonboardingStepTarget.ElementTarget element => new() { Kind = BonboardingTargetKind.Element, Element = element.Reference },
        _ => None
    };
}
