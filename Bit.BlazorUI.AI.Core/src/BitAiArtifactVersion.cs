namespace Bit.BlazorUI;

/// <summary>
/// One version in an artifact's append-only history.
/// </summary>
public sealed record BitAiArtifactVersion(
    int Version,
    string Content,
    DateTimeOffset CreatedAt,
    string? Summary = null);
