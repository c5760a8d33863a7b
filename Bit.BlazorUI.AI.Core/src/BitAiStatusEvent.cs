using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Non-terminal indicator of current stream state (e.g. <c>"Analysing the visual..."</c> or <c>"Waiting for model"</c>).
/// The UI surface can display this as a temporary status indicator between parts.
/// </summary>
public sealed record BitAiStatusEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiStatusEvent"/>.
    /// </summary>
    /// <param name="status">The human-readable status string.</param>
    [JsonConstructor]
    public BitAiStatusEvent(string status)
    {
        // Status is not checked, so null or empty values are stored as given. Consumers that
        // display this string should handle either case rather than assume visible text.
        Status = status;
    }

    /// <summary>
    /// The human-readable status string.
    /// </summary>
    [JsonPropertyName("status")]
    [JsonPropertyOrder(4)]
    public string Status { get; }

    /// <inheritdoc />
    public override string Type => "status";
}
