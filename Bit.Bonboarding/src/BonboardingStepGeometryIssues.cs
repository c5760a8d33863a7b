/*
 * Maps the browser-reported target issue string to a target issue value, treating null, empty,
 * "none" and unrecognized strings as not found.
 */
namespace Bit.Bonboarding;
internal static class BonboardingStepGeometryIssues
{
    /// <summary>
    /// Geometry calls this only when the target was not found, so even "none" yields NotFound
    /// rather than None.
    /// </summary>
    public static BonboardingTargetIssue Parse(string? issue) => issue switch
    {
        null or "" or "none" => BonboardingTargetIssue.NotFound,
        "hidden" => BonboardingTargetIssue.Hidden,
        "invalid-selector" => BonboardingTargetIssue.InvalidSelector,
        _ => BonboardingTargetIssue.NotFound
    };
}
