using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// The result of executing a tool call, surfaced in the message that triggered it. Pairs with a
/// <see cref="BitAiToolCallPart"/> via <see cref="ToolCallId"/> and carries a <see cref="BitAiToolOutcome"/>
/// that distinguishes a successful result from an error or a cancellation.
/// </summary>
public sealed class BitAiToolResultPart : BitAiMessagePart
{
    /// <summary>Creates a tool-result part for the call identified by <paramref name="toolCallId"/> with the given <paramref name="outcome"/>.</summary>
    public BitAiToolResultPart(string toolCallId, BitAiToolOutcome outcome, string? partId = null) : base(partId)
    {
        // Pairing relies on ToolCallId, so it must be non-blank. Outcome is required so every
        // result has a terminal disposition.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentNullException.ThrowIfNull(outcome);

        ToolCallId = toolCallId;
        Outcome = outcome;
    }

    /// <inheritdoc/>
    public override string Kind => "tool-result";

    /// <summary>Identifies the originating tool call; pairs this part with its <see cref="BitAiToolCallPart"/>.</summary>
    public string ToolCallId { get; }

    /// <summary>
    /// Mirrored from the originating call when paired, so the result can render without the call also being present
    /// in the same render tree. Optional.
    /// </summary>
    public string? ToolName { get; set; }

    /// <summary>
    /// The terminal disposition of the call: success, failure, or cancellation.
    /// </summary>
    public BitAiToolOutcome Outcome { get; }
}
