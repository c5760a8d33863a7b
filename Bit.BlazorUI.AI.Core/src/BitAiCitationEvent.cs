namespace Bit.BlazorUI;

/// <summary>
/// A source the produced output relied on.
/// </summary>
public sealed record BitAiCitationEvent : BitAiEvent
{
    /// <summary>Creates a citation event.</summary>
    /// <param name="citation">The source.</param>
    /// <exception cref="ArgumentNullException"><paramref name="citation"/> is <see langword="null" />.</exception>
    public BitAiCitationEvent(BitAiCitation citation)
    {
        // The citation is stored as given, so the event never holds a null source; its own fields
        // are not checked here.
        ArgumentNullException.ThrowIfNull(citation);
        Citation = citation;
    }

    /// <summary>The source.</summary>
    public BitAiCitation Citation { get; }

    /// <inheritdoc />
    public override string Type => "citation";
}
