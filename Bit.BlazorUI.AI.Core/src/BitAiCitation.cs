namespace Bit.BlazorUI;

/// <summary>
/// A provider-neutral, exact-span citation (contract Specification-v2 §23).
/// A citation always carries an anchor — a non-empty id with a resolvable source — and, when
/// locatable, an exact <see cref="StartIndex"/>/<see cref="EndIndex"/> pair. Provider-specific
/// citations/metadata live under <c>Message.RawPayload</c>, never as canonical keys on this record.
/// </summary>
public sealed record BitAiCitation
{
    /// <summary>Opaque, non-empty citation identifier the anchor resolves against.</summary>
    private readonly string? citationId;

    /// <summary>
    /// Initializes the required anchor (contract Specification-v2 §23): both the
    /// <see cref="CitationId"/> and the <see cref="Source"/> are mandatory. An empty/whitespace
    /// <paramref name="citationId"/> or a missing <paramref name="source"/> can never be anchored,
    /// so either is rejected here as an invalid construction.
    /// </summary>
    public BitAiCitation(string citationId, BitAiCitationSource source)
    {
        // Whitespace is rejected along with null and empty, because an id made only of spaces
        // cannot be told apart from a missing one when the anchor is resolved.
        ArgumentException.ThrowIfNullOrWhiteSpace(citationId);
        // The check happens at construction, but Source is also an init property, so an object
        // initializer can still set it to null after this runs.
        ArgumentNullException.ThrowIfNull(source);
        // The id is stored in a readonly field, so a with-expression copies it unchanged and
        // CitationId cannot be replaced after construction.
        this.citationId = citationId;
        Source = source;
    }

    /// <summary>The opaque citation identifier (the anchor the span points back to).</summary>
    public string? CitationId => citationId;

    /// <summary>The resolvable provider/source the anchor points at.</summary>
    public BitAiCitationSource? Source { get; init; }

    /// <summary>Identifier of the Part the cited text belongs to, when known.</summary>
    public string? PartId { get; init; }

    /// <summary>
    /// Inclusive start character index (0-based, UTF-16) of the cited span in the Part text, or
    /// <see langword="null"/> while unlocatable. Pairs with <see cref="EndIndex"/>.
    /// </summary>
    public int? StartIndex { get; init; }

    /// <summary>
    /// Exclusive end character index (UTF-16) of the cited span, or <see langword="null"/> while
    /// unlocatable. Pairs with <see cref="StartIndex"/>.
    /// </summary>
    public int? EndIndex { get; init; }

    /// <summary>Optional verbatim quote of the cited span, when the provider supplies one.</summary>
    public string? Quote { get; init; }

    /// <summary>Optional human-locatable anchor (e.g. a file path or section heading) when no indices are present.</summary>
    public string? Locator { get; init; }

    /// <summary>Optional ordinal of the citation (e.g. the provider's reference index), for chip labelling.</summary>
    public int? Number { get; init; }

    /// <summary>
    /// Whether this citation carries an exact, span-anchored index pair and is therefore soundly
    /// resolvable; a citation without indices still renders/links but never claims an exact span.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAnchored => StartIndex is { } start && EndIndex is { } end && end > start;
}
