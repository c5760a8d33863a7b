using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// An incremental chunk of the model's private reasoning for a content part.
/// Optionally carries a <see cref="Signature"/> for provider integrity verification.
/// </summary>
public sealed record BitAiReasoningDeltaEvent : BitAiPartScopedEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiReasoningDeltaEvent"/>.
    /// </summary>
    /// <param name="delta">The reasoning text chunk.</param>
    [JsonConstructor]
    public BitAiReasoningDeltaEvent(string delta)
    {
        // As with text deltas, null throws and an empty string passes. That lets a chunk carry
        // only a Signature with no new reasoning text. Signature is init-only and optional, so it
        // stays null unless the sender sets it.
        ArgumentNullException.ThrowIfNull(delta);
        Delta = delta;
    }

    /// <summary>
    /// The reasoning text chunk.
    /// </summary>
    [JsonPropertyName("delta")]
    [JsonPropertyOrder(5)]
    public string Delta { get; }

    /// <summary>
    /// Optional cryptographic signature that the originating provider can use to verify
    /// reasoning integrity (applicable to providers that require it for multi-turn reasoning).
    /// Apps that do not support this behavior should ignore.
    /// </summary>
    [JsonPropertyName("signature")]
    [JsonPropertyOrder(6)]
    public string? Signature { get; init; }

    /// <inheritdoc />
    public override string Type => "reasoning.delta";
}
