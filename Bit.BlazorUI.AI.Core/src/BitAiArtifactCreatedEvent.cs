namespace Bit.BlazorUI;

/// <summary>
/// A rich artifact — code, a document, data, or an app preview — has started.
/// </summary>
public sealed record BitAiArtifactCreatedEvent : BitAiEvent
{
    /// <summary>Creates an artifact-created event.</summary>
    /// <param name="artifactId">The artifact's identifier.</param>
    /// <param name="kind">The artifact's kind.</param>
    /// <param name="title">Its displayed title. May be empty.</param>
    /// <exception cref="ArgumentException"><paramref name="artifactId"/> is <see langword="null" />, empty, or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="title"/> is <see langword="null" />.</exception>
    public BitAiArtifactCreatedEvent(string artifactId, BitAiArtifactKind kind, string title)
    {
        // The artifact id must be non-blank because the later delta and completed events share
        // this same check and use the id to refer back to this artifact.
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        // The title may be empty but not null, so readers can use it as a string without a null
        // check; the kind enum is stored without range validation.
        ArgumentNullException.ThrowIfNull(title);
        ArtifactId = artifactId;
        Kind = kind;
        Title = title;
    }

    /// <summary>The artifact's identifier.</summary>
    public string ArtifactId { get; }

    /// <summary>The artifact's kind.</summary>
    public BitAiArtifactKind Kind { get; }

    /// <summary>Its displayed title.</summary>
    public string Title { get; }

    /// <summary>The artifact's programming language, when it is code.</summary>
    public string? Language { get; init; }

    /// <summary>
    /// The artifact's content, when it arrived whole rather than as
    /// <see cref="BitAiArtifactDeltaEvent">deltas</see>.
    /// </summary>
    public string? Content { get; init; }

    /// <summary>Where the artifact is served from, when known.</summary>
    public string? Url { get; init; }

    /// <summary>
    /// Host-defined metadata for the artifact; <see langword="null" /> for none.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }

    /// <inheritdoc />
    public override string Type => "artifact.created";
}
