namespace Bit.Blow;

/// <summary>
/// A validation rule written as a function.
/// </summary>
public sealed class BlowDelegateRule(Func<BlowValidationContext, IEnumerable<BlowValidationIssue>> validate) : IBlowValidationRule
{
    public IEnumerable<BlowValidationIssue> Validate(BlowValidationContext context) => validate(context);
}
