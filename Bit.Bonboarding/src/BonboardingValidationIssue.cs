namespace Bit.Bonboarding;

/// <summary>
/// One validation diagnostic.
/// </summary>
/// <param name="Severity">Error or warning.</param>
/// <param name="Code">Stable diagnostic code.</param>
/// <param name="Message">Human-readable detail.</param>
/// <param name="StepId">Owning step id when the issue is step-scoped.</param>
public sealed record BonboardingValidationIssue(
    BonboardingValidationSeverity Severity,
    string Code,
    string Message,
    string? StepId = null)
{
    /// <summary>
    /// StepId is left out, so issues differing only by step print identically. Record equality
    /// still compares it.
    /// </summary>
    public override string ToString() => $"{Severity} {Code}: {Message}";
}
