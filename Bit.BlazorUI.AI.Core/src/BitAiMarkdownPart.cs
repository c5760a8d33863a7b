namespace Bit.BlazorUI;

/// <summary>
/// A markdown-rich text content part. Supports the same character-by-character streaming semantics as
/// <see cref="BitAiTextPart"/>; the rendering layer (not this type) is responsible for actually parsing
/// the markdown when displaying the part.
/// </summary>
public sealed class BitAiMarkdownPart : BitAiTextPart
{
    /// <summary>Creates a markdown part holding the given (possibly streaming) <paramref name="text"/> and id.</summary>
    public BitAiMarkdownPart(string text, string partId) : base(text, partId)
    {
    }

    /// <inheritdoc/>
    public override string Kind => "markdown";
}
