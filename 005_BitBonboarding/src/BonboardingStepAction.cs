using System;
using System.Threading.Tasks;


namespace Bit.Bonboarding;


public sealed class BonboardingStepAction
{
    public string Id { get; } = default!;

    /// <summary>
    /// Object initializers must set Label; the compiler rejects creating an action without it.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Buttons default to the Primary style and the Execute effect.
    /// </summary>
    public BonboardingStepActionStyle Style { get; } = BonboardingStepActionStyle.Primary;

    public Func<BonboardingStepContext, ValueTask> OnClick { get; } = default!;

    public BonboardingStepActionEffect Effect { get; } = BonboardingStepActionEffect.Execute;

    public string? TargetStepId { get; }

    public TimeSpan? SnoozeFor { get; }

    public Func<BonboardingStepContext, bool>? IsDisabled { get; }

    public string? CssClass { get; }

    public bool AutoFocus { get; }
}
