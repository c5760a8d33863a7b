using System;
using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// A stream-level error was raised.
/// Distinguishable from request-level failures (HTTP-level errors before the stream starts).
/// May be followed by <see cref="BitAiMessageCompletedEvent"/> (if the stream completed despite the error)
/// or the stream may end immediately.
/// </summary>
public sealed record BitAiErrorEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of <see cref="BitAiErrorEvent"/>.
    /// </summary>
    /// <param name="error">Structured error data.</param>
    /// <param name="isTerminal">Whether the stream is terminated by this error.</param>
    [JsonConstructor]
    public BitAiErrorEvent(BitAiError error, bool isTerminal = true)
    {
        // A null error throws, so Error is never null. IsTerminal defaults to true, so a payload
        // that omits "isTerminal" is read as ending the stream. A sender that wants the stream to
        // continue must send false explicitly.
        ArgumentNullException.ThrowIfNull(error);
        Error = error;
        IsTerminal = isTerminal;
    }

    /// <summary>
    /// Structured error data.
    /// </summary>
    [JsonPropertyName("data")]
    [JsonPropertyOrder(4)]
    public BitAiError Error { get; }

    /// <summary>
    /// Whether the stream is terminated by this error. If <c>true</c>, no further events will arrive.
    /// If <c>false</c>, the stream may continue with further deltas or terminal events (e.g. <see cref="BitAiMessageCompletedEvent"/>).
    /// </summary>
    [JsonPropertyName("isTerminal")]
    [JsonPropertyOrder(5)]
    public bool IsTerminal { get; }

    /// <inheritdoc />
    public override string Type => "error";
}
