namespace Bit.BlazorUI;

/// <summary>
/// A structured reference (web search hit, document chunk, internal lookup) cited by the assistant.
/// </summary>
public sealed record BitAiCitationSource
{
    public BitAiCitationSource(string sourceId, string title)
    {
        // SourceId is the only get-only property, so with-expressions can change every field
        // except the identity.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(title);
        SourceId = sourceId;
        Title = title;
    }

    public string SourceId { get; }

    public string Title { get; init; }

    public BitAiSourceKind Kind { get; init; }

    public string? Url { get; init; }

    public string? SiteName { get; init; }

    public string? IconUrl { get; init; }

    public string? Description { get; init; }

    public string? Author { get; init; }

    public DateTimeOffset? PublishedAt { get; init; }

    /// <summary>
    /// 0..1 relevance score. When null, rank by position only.
    /// </summary>
    public double? Score { get; init; }

    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }
}
