using Microsoft.AspNetCore.Components;

namespace Bit.Bonboarding;

/// <summary>
/// One step of a tour: what it says, where it points and how it moves on.
/// </summary>
public sealed class BonboardingStepDefinition : BonboardingStepOptions
{
    private static int _generated;

    /// <summary>Left unset, a unique id is generated.</summary>
    public string Id { get; init; } = "step-" + Interlocked.Increment(ref _generated);

    public string? Title { get; init; }

    public string? Description { get; init; }

    /// <summary>The base-relative route the step is shown on; null shows it anywhere.</summary>
    public string? Route { get; init; }

    /// <summary>The element the step points at.</summary>
    public BonboardingStepTarget Target { get; init; } = BonboardingStepTarget.None;

    /// <summary>Extra footer buttons.</summary>
    public IReadOnlyList<BonboardingStepAction>? Actions { get; init; }

    /// <summary>A DOM event that moves the tour on by itself.</summary>
    public BonboardingAdvanceTrigger? AdvanceOn { get; init; }

    /// <summary>The name of an application signal that moves the tour on.</summary>
    public string? AdvanceOnSignal { get; init; }

    /// <summary>Runs once each time the step is shown.</summary>
    public Func<BonboardingStepContext, ValueTask>? OnShown { get; init; }

    public RenderFragment<BonboardingStepRenderContext>? Header { get; init; }

    public RenderFragment<BonboardingStepRenderContext>? Body { get; init; }

    public RenderFragment<BonboardingStepRenderContext>? Footer { get; init; }

    /// <summary>Replaces the whole card of this step.</summary>
    public RenderFragment<BonboardingStepRenderContext>? Template { get; init; }
}
