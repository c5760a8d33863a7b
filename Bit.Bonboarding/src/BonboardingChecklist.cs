using Microsoft.AspNetCore.Components.Web;

namespace Bit.Bonboarding;

/// <summary>Menu entry. One of <see cref="Tour"/> or <see cref="TourId"/> is required.</summary>
public sealed class BonboardingChecklistItem
{
    /// <summary>Inline <see cref="BonboardingTourDefinition"/> for tours bound via <c>&lt;BonboardingTour&gt;</c>.</summary>
    public BonboardingTourDefinition? Tour { get; init; }

    /// <summary>Tour id registered with <c>services.AddBonboardingTour(...)</c>.</summary>
    public string? TourId { get; init; }
}

/// <summary>
/// Checklist definition resolved by <see cref="BonboardingChecklist"/>.
/// </summary>
public sealed class BonboardingChecklistDefinition
{
    /// <summary>
    /// The required modifier makes the compiler reject initializers that omit Id.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Starts as an empty list, so an empty checklist is valid for this type. Nothing here checks
    /// that each item sets Tour or TourId.
    /// </summary>
    public List<BonboardingChecklistItem> Items { get; init; } = [];
}
