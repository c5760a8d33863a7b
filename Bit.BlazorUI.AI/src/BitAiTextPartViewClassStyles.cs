namespace Bit.BlazorUI;

/// <summary>
/// Defines the <see cref="BitAiTextPartView"/> component's classes.
/// </summary>
public class BitAiTextPartViewClassStyles
{
    /// <summary>
    /// Custom value for the root element.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Classes forwarded to the underlying <c>BitAiStreamingMarkdown</c>.
    /// </summary>
    public BitAiStreamingMarkdownClassStyles? Markdown { get; set; }
}
