namespace Bit.BlazorUI;

/// <summary>
/// A code block with an optional <see cref="Language"/> for syntax highlighting, streamed as text deltas exactly like
/// a <see cref="BitAiTextPart"/> (which is why token-by-token code streaming works).
/// </summary>
public sealed class BitAiCodePart : BitAiTextPart
{
    /// <summary>Creates a code part for the supplied code, language (e.g. <c>"csharp"</c>), and id.</summary>
    public BitAiCodePart(string code, string language, string partId) : base(code, partId) => Language = language;

    /// <inheritdoc/>
    public override string Kind => "code";

    /// <summary>A language hint passed to the syntax highlighter; may be empty for plain code.</summary>
    public string Language { get; set; }

    /// <summary>
    /// Optional source file name. When set, the renderer labels the block with it instead of the language hint.
    /// </summary>
    public string? FileName { get; set; }
}
