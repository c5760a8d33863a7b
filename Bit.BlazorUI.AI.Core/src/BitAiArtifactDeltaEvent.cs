namespace Bit.BlazorUI;

/// <summary>
/// A chunk of an in-progress artifact's content.
/// </summary>
public sealed record BitAiArtifactDeltaEvent : BitAiEvent
{
    /// <summary>Creates an artifact-delta event.</summary>
    /// <param name="artifactId">The artifact's identifier.</param>
    /// <param name="delta">The new content, possibly empty.</param>
    /// <exception cref="ArgumentException"><paramref name="artifactId"/> is <see langword="null" />, empty, or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="delta"/> is <see langword="null" />.</exception>
    public BitAiArtifactDeltaEvent(string artifactId, string delta)
    {
        // A delta must name a non-blank artifact id, matching the created event's rule, so each
        // chunk can be tied to its artifact.
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        // An empty delta is allowed and adds nothing when appended; only null is refused, so a
        // consumer can concatenate deltas without null handling.
        ArgumentNullException.ThrowIfNull(delta);
        ArtifactId = artifactId;
        Delta = delta;
    }

    /// <summary>The artifact's identifier.</summary>
    public string ArtifactId { get; }

    /// <summary>The new content.</summary>
    public string Delta { get; }

    /// <inheritdoc />
    public override string Type => "artifact.delta";
}
