using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Signals that a new content part has begun. All subsequent deltas referencing this part
/// carry the same <see cref="PartId"/> until the part is terminated.
/// </summary>
public sealed record BitAiPartStartedEvent : BitAiPartScopedEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiPartStartedEvent"/>.
    /// </summary>
    /// <param name="kind">
    /// The kind of part being started (e.g. <c>"text"</c>, <c>"reasoning"</c>, <c>"tool-call"</c>).
    /// </param>
    [JsonConstructor]
    public BitAiPartStartedEvent(string kind)
    {
        // Kind serializes as "partType" and must hold visible characters. Null, empty or
        // whitespace-only kinds throw here, and that includes payloads being deserialized.
        // Attributes is separately required, so it must be set even when empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        Kind = kind;
    }

    /// <summary>
    /// The kind of part being started (e.g. <c>"text"</c>, <c>"reasoning"</c>, <c>"tool-call"</c>).
    /// </summary>
    [JsonPropertyName("partType")]
    [JsonPropertyOrder(4)]
    public string Kind { get; }

    /// <summary>
    /// Optional per-part metadata exposed to the UI surface, e.g.
    /// tool name, arguments, or any other provider-specific details.
    /// </summary>
    [JsonPropertyName("attributes")]
    [JsonPropertyOrder(5)]
    public required IReadOnlyDictionary<string, object?> Attributes { get; init; }

    /// <inheritdoc />
    public override string Type => "part.started";
}
