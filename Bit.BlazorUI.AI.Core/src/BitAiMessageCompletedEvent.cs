using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Signals that the current message has finished and <see cref="FinishReason"/> describes why the model stopped generating.
/// Terminal for the stream.
/// </summary>
public sealed record BitAiMessageCompletedEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiMessageCompletedEvent"/>.
    /// </summary>
    /// <param name="finishReason">
    /// The reason the model stopped generating. Defaults to <see cref="BitAiFinishReason.Stop"/>.
    /// </param>
    [JsonConstructor]
    public BitAiMessageCompletedEvent(BitAiFinishReason finishReason = BitAiFinishReason.Stop)
    {
        // FinishReason is a non-nullable enum, so when a payload omits "finishReason" the
        // deserializer uses the parameter default and the event reads as Stop rather than failing.
        FinishReason = finishReason;
    }

    /// <summary>
    /// The reason the model stopped generating.
    /// </summary>
    [JsonPropertyName("finishReason")]
    [JsonPropertyOrder(4)]
    public BitAiFinishReason FinishReason { get; }

    /// <inheritdoc />
    public override string Type => "message.completed";
}
