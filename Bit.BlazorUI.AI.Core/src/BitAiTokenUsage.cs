using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Token counts of a generation. The default value is empty; reports add up with + and Merge.
/// </summary>
public readonly record struct BitAiTokenUsage
{
    public long InputTokens { get; init; }

    public long OutputTokens { get; init; }

    public long CachedTokens { get; init; }

    public long ReasoningTokens { get; init; }

    public long TotalTokens => InputTokens + OutputTokens;

    [JsonIgnore]
    public bool IsEmpty => InputTokens == 0 && OutputTokens == 0 && CachedTokens == 0 && ReasoningTokens == 0;

    /// <summary>
    /// Adds a report to a running total.
    /// </summary>
    public static BitAiTokenUsage Merge(BitAiTokenUsage total, BitAiTokenUsage report) => total + report;

    public static BitAiTokenUsage operator +(BitAiTokenUsage a, BitAiTokenUsage b) => new()
    {
        InputTokens = a.InputTokens + b.InputTokens,
        OutputTokens = a.OutputTokens + b.OutputTokens,
        CachedTokens = a.CachedTokens + b.CachedTokens,
        ReasoningTokens = a.ReasoningTokens + b.ReasoningTokens,
    };
}
