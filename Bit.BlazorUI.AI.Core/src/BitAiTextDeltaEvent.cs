using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// An incremental chunk of visible message text for a content part.
/// </summary>
public sealed record BitAiTextDeltaEvent : BitAiPartScopedEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiTextDeltaEvent"/>.
    /// </summary>
    /// <param name="delta">The text chunk to append to the part's visible text.</param>
    [JsonConstructor]
    public BitAiTextDeltaEvent(string delta)
    {
        // Null is rejected but an empty string is allowed, so an empty chunk is a valid delta that
        // adds nothing to the part's visible text.
        ArgumentNullException.ThrowIfNull(delta);
        Delta = delta;
    }

    /// <summary>
    /// The text chunk to append to the part's visible text.
    /// </summary>
    [JsonPropertyName("delta")]
    [JsonPropertyOrder(5)]
    public string Delta { get; }

    /// <inheritdoc />
    public override string Type => "text.delta";
}
