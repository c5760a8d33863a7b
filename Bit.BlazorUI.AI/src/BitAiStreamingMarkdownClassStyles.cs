namespace Bit.BlazorUI;

/// <summary>
/// Class and style overrides for every slot a <see cref="BitAiStreamingMarkdown"/> component renders.
/// </summary>
public class BitAiStreamingMarkdownClassStyles
{
    /// <summary>
    /// The streaming Markdown region on the response surface.
    /// </summary>
    public string? Root { get; set; }

    /// <summary>
    /// Per-block / inline overrides forwarded to the embedded <see cref="BitAiMarkdownView"/>.
    /// </summary>
    public BitAiMarkdownViewClassStyles? Markdown { get; set; }
}
