using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Incremental or cumulative token usage information for the current message.
/// Apps may implement their own token accounting; this event is informational.
/// </summary>
public sealed record BitAiUsageUpdatedEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiUsageUpdatedEvent"/>.
    /// </summary>
    /// <param name="usage">The token usage data.</param>
    [JsonConstructor]
    public BitAiUsageUpdatedEvent(BitAiTokenUsage usage)
    {
        // Usage is assigned without a null check, unlike metadata and error payloads. Whether a
        // null can reach here depends on what BitAiTokenUsage is.
        Usage = usage;
    }

    /// <summary>
    /// The token usage data.
    /// </summary>
    [JsonPropertyName("usage")]
    [JsonPropertyOrder(4)]
    public BitAiTokenUsage Usage { get; }

    /// <inheritdoc />
    public override string Type => "usage.updated";
}
