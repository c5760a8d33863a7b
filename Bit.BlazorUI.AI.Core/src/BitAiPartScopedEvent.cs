using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Base record for events scoped to a specific point within a message —
/// a part lifecycle event or a streaming delta. These events must carry a <see cref="PartId"/>.
/// </summary>
public abstract record BitAiPartScopedEvent : BitAiEvent
{
    /// <summary>
    /// The identifier of the part this event targets, as specified in the
    /// corresponding <see cref="BitAiPartStartedEvent"/>.
    /// </summary>
    [JsonPropertyName("partId")]
    [JsonPropertyOrder(4)]
    public required string PartId { get; init; }
}
