namespace Bit.BlazorUI;

/// <summary>A reference to a cited source (document or web page) backing (part of) a message.</summary>
public sealed class BitAiCitationPart : BitAiMessagePart
{
    /// <summary>Creates a citation part referencing <paramref name="citation"/>.</summary>
    public BitAiCitationPart(BitAiCitation citation, string? partId = null) : base(partId)
    {
        // A citation is required, so Citation is never null.
        ArgumentNullException.ThrowIfNull(citation);
        Citation = citation;
    }

    /// <inheritdoc/>
    public override string Kind => "citation";

    /// <summary>The cited source.</summary>
    public BitAiCitation Citation { get; }
}
