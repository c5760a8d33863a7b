using System;
using System.Threading.Tasks;


namespace Bit.Bonboarding;


public sealed class BonboardingStepAction
{
    public string Id { get; init; } = default!;

    /// <summary>
    /// Object initializers must set Label; the compiler rejects creating an action without it.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Buttons default to the Primary style and the None effect: the click runs and the step stays.
    /// </summary>
    public BonboardingStepActionStyle Style { get; init; } = BonboardingStepActionStyle.Primary;

    public Func<BonboardingStepContext, ValueTask> OnClick { get; init; } = default!;

    public BonboardingStepActionEffect Effect { get; init; } = BonboardingStepActionEffect.None;

    public string? TargetStepId { get; init; }

    public TimeSpan? SnoozeFor { get; init; }

    public Func<BonboardingStepContext, bool>? IsDisabled { get; init; }

    public string? CssClass { get; init; }

    public bool AutoFocus { get; init; }
}
