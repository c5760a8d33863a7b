namespace Bit.BlazorUI;

/// <summary>
/// Custom CSS classes, CSS styles, and nested component styles for <see cref="BitAiGenerativeUiView"/>.
/// </summary>
public class BitAiGenerativeUiViewClassStyles
{
    /// <summary>
    /// Custom CSS classes for the root message-part element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Custom CSS classes for the registered UI host.
    /// </summary>
    public string? Content { get; set; }

    /// <summary>
    /// Parameters forwarded to the nested <see cref="BitTag"/> shown when no component is registered.
    /// </summary>
    public BitTagClassStyles? Unregistered { get; set; }

    /// <summary>
    /// Custom CSS classes for the diagnostics host.
    /// </summary>
    public string? Diagnostics { get; set; }

    /// <summary>
    /// Parameters forwarded to nested error tags.
    /// </summary>
    public BitTagClassStyles? Error { get; set; }

    /// <summary>
    /// Parameters forwarded to nested ignored-property tags.
    /// </summary>
    public BitTagClassStyles? Ignored { get; set; }
}
