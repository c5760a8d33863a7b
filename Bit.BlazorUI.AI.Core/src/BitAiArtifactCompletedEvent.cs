namespace Bit.BlazorUI;

/// <summary>
/// A rich artifact is complete.
/// </summary>
public sealed record BitAiArtifactCompletedEvent : BitAiEvent
{
    /// <summary>Creates an artifact-completed event.</summary>
    /// <param name="artifactId">The artifact that completed.</param>
    /// <exception cref="ArgumentException"><paramref name="artifactId"/> is <see langword="null" />, empty, or whitespace.</exception>
    public BitAiArtifactCompletedEvent(string artifactId)
    {
        // Uses the same non-blank id rule as the created and delta events, so the completion can
        // be matched to its artifact; Summary stays optional.
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        ArtifactId = artifactId;
    }

    /// <summary>The artifact that completed.</summary>
    public string ArtifactId { get; }

    /// <summary>A concise summary of the completed artifact, when available.</summary>
    public string? Summary { get; init; }

    /// <inheritdoc />
    public override string Type => "artifact.completed";
}
