using Microsoft.AspNetCore.Components;

namespace Bit.Bonboarding;

/// <summary>
/// How a step points at its element: a CSS selector, a named anchor
/// (<c>data-bonboarding-anchor</c>), an element reference, or nothing.
/// </summary>
public abstract record BonboardingStepTarget
{
    private BonboardingStepTarget() { }

    /// <summary>No element: the card is centred.</summary>
    public static BonboardingStepTarget None { get; } = new NoneTarget();

    public static BonboardingStepTarget Css(string selector) => new CssTarget(selector);

    /// <summary>The element carrying <c>data-bonboarding-anchor="<paramref name="name"/>"</c>.</summary>
    public static BonboardingStepTarget Anchor(string name) => new AnchorTarget(name);

    public static BonboardingStepTarget Element(ElementReference reference) => new ElementTarget(reference);

    public bool IsNone => this is NoneTarget;

    public sealed record CssTarget(string Selector) : BonboardingStepTarget;

    public sealed record AnchorTarget(string Name) : BonboardingStepTarget
    {
        public string Selector => $"[data-bonboarding-anchor=\"{Name.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"]";
    }

    public sealed record ElementTarget(ElementReference Reference) : BonboardingStepTarget;

    private sealed record NoneTarget : BonboardingStepTarget;
}
