using Microsoft.AspNetCore.Components;

namespace Bit.Bonboarding;

/// <summary>
/// A walkthrough tour: its identity, its steps in order, and the options every step inherits.
/// </summary>
public sealed class BonboardingTourDefinition : BonboardingStepOptions
{
    /// <summary>Names the tour for starting it by id; also its persistence key.</summary>
    public required string Id { get; init; }

    public string? Title { get; init; }

    /// <summary>
    /// Stored with the record; a record of another version is migrated through
    /// <see cref="MigrateRecord"/> or discarded.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>Among queued tours the highest priority runs first.</summary>
    public int Priority { get; init; }

    /// <summary>Null follows <see cref="BonboardingOptions.Persist"/>.</summary>
    public bool? Persist { get; init; }

    /// <summary>Replaces the global labels as a whole when set.</summary>
    public BonboardingLabels? Labels { get; init; }

    /// <summary>The steps, in the order they are shown.</summary>
    public List<BonboardingStepDefinition> Steps { get; } = [];

    /// <summary>Turns a record of an older version into one for <see cref="Version"/>; null discards it.</summary>
    public Func<BonboardingRecord, BonboardingRecord?>? MigrateRecord { get; init; }

    /// <summary>Asked before the tour starts; false holds it back.</summary>
    public Func<BonboardingTourContext, ValueTask<bool>>? CanStart { get; init; }

    /// <summary>Replaces the default card of every step without a template of its own.</summary>
    public RenderFragment<BonboardingStepRenderContext>? Template { get; init; }

    /// <summary>Every problem found in this definition; an empty list is a well-formed tour.</summary>
    public IReadOnlyList<BonboardingValidationIssue> Validate() => BonboardingTourValidator.Validate(this);
}
