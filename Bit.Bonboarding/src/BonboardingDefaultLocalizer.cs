using Microsoft.Extensions.Options;

namespace Bit.Bonboarding;

/// <summary>
/// Resolves labels from tour-level labels first and falls back to global options when tour labels
/// are not provided.
/// </summary>
public sealed class BonboardingDefaultLocalizer(IOptions<BonboardingOptions> options) : IBonboardingLocalizer
{
    /// <summary>
    /// Value is read once here, and this instance keeps that same options object for its lifetime.
    /// </summary>
    private readonly BonboardingOptions _options = options.Value;

    public BonboardingLabels GetLabels(BonboardingTourDefinition tour)
    {
        // Returns the tour's whole Labels object when it is set, with no per-label merge, so a
        // tour's labels fully replace the global ones. A null tour or null tour labels falls back
        // to the global labels.
        return tour?.Labels ?? _options.Labels;
    }

    /// <summary>Texts are shown as the tour gives them.</summary>
    public string? Localize(string? text) => text;
}
