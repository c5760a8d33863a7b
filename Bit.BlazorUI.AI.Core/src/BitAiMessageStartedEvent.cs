using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// Signals that a new assistant message has begun.
/// </summary>
public sealed record BitAiMessageStartedEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiMessageStartedEvent"/>.
    /// </summary>
    /// <param name="role">
    /// The expected role of the message being started. Defaults to <see cref="BitAiRole.Assistant"/>.
    /// </param>
    [JsonConstructor]
    public BitAiMessageStartedEvent(BitAiRole? role = null)
    {
        // A null role, whether passed in code or read from a payload that omits or nulls "role",
        // falls back to Assistant, so Role is never null after construction.
        Role = role ?? BitAiRole.Assistant;
    }

    /// <summary>
    /// The expected role of the message being started.
    /// </summary>
    [JsonPropertyName("role")]
    [JsonPropertyOrder(4)]
    public BitAiRole Role { get; }

    /// <inheritdoc />
    public override string Type => "message.started";
}
