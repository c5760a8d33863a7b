namespace Bit.Bonboarding;

/// <summary>
/// Supplies the texts of the built-in UI.
/// </summary>
public interface IBonboardingLocalizer
{
    /// <summary>The labels of the built-in controls for <paramref name="tour"/>.</summary>
    BonboardingLabels GetLabels(BonboardingTourDefinition tour);

    /// <summary>The text to show for a step's title, description or message.</summary>
    string? Localize(string? text);
}
