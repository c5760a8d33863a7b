namespace Bit.BlazorUI;

/// <summary>
/// Defines the <see cref="BitAiThinkingIndicator"/> component's classes.
/// </summary>
public class BitAiThinkingIndicatorClassStyles
{
    /// <summary>
    /// Custom value for the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Classes forwarded to the underlying <see cref="BitBouncingDotsLoading"/>.
    /// </summary>
    public BitLoadingClassStyles? Loading { get; set; }
}
