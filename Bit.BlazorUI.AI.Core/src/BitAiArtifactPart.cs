namespace Bit.BlazorUI;

/// <summary>
/// A reference to a registered <see cref="BitAiArtifact"/> mentioned within a message; the rendering layer resolves
/// the id against the session's artifact registry and shows the artifact panel.
/// </summary>
public sealed class BitAiArtifactPart : BitAiMessagePart
{
    /// <summary>Creates an artifact-reference part for the registered artifact <paramref name="artifactId"/>.</summary>
    public BitAiArtifactPart(string artifactId, string? partId = null) : base(partId)
    {
        // Blank ids are rejected because they could never resolve against the artifact registry.
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        ArtifactId = artifactId;
    }

    /// <inheritdoc/>
    public override string Kind => "artifact";

    /// <summary>Identifies the referenced artifact.</summary>
    public string ArtifactId { get; }

    /// <summary>
    /// Pins the revision to show. When null the reference follows the latest revision; set it for references that
    /// must not move.
    /// </summary>
    public int? ArtifactVersion { get; set; }
}
