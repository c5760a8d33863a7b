namespace Bit.BlazorUI;

/// <summary>
/// Custom CSS classes override the default styles.
/// Divs
/// <para>Children of direct children CSS selectors are not supported.</para>
/// <para>You should add your custom CSS to a Root class.</para>
/// <para>You can override the selectors stated below.</para>
/// </summary>
public class BitAiCodeBlockViewClassStyles
{
    public string? Root { get; init; }

    public string? Header { get; init; }

    public string? Label { get; init; }

    /// <summary>
    /// Passed on to the copy button in the header.
    /// </summary>
    public BitAiCopyButtonClassStyles? CopyButton { get; init; }

    public string? Body { get; init; }

    public string? Pre { get; init; }

    public string? Code { get; init; }

    /// <summary>
    /// Applied to each per-line span, only when line numbers are shown.
    /// </summary>
    public string? Line { get; init; }
}
