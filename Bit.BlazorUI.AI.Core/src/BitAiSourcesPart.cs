namespace Bit.BlazorUI;

/// <summary>A message part listing cited sources at the end of a message (for UIs that render a source card rather than inline marks).</summary>
public sealed class BitAiSourcesPart : BitAiMessagePart
{
    /// <summary>Creates an empty sources part.</summary>
    public BitAiSourcesPart(string? partId = null) : base(partId) { }

    /// <inheritdoc/>
    public override string Kind => "sources";

    /// <summary>The ids of the citations this part lists, in display order.</summary>
    public IReadOnlyList<string>? CitationIds { get; set; }
}
