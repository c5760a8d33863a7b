namespace Bit.BlazorUI;

/// <summary>
/// Event emitted when a tool call is waiting for explicit user approval.
/// </summary>
public sealed record BitAiToolApprovalRequestedEvent : BitAiEvent
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BitAiToolApprovalRequestedEvent"/> record.
    /// </summary>
    /// <param name="toolCallId">
    /// Stable identifier of the tool call awaiting approval.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="toolCallId"/> is null, empty, or white space.
    /// </exception>
    public BitAiToolApprovalRequestedEvent(string toolCallId)
    {
        // Rejecting blank identifiers here means every instance carries a usable ToolCallId, so
        // consumers can match the approval back to its call without null checks.
        // ThrowIfNullOrWhiteSpace raises ArgumentNullException for null, which derives from
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId, nameof(toolCallId));
        // ToolCallId has no init accessor, so this is the only place it is set; the validation
        // above cannot be skipped through an object initializer.
        ToolCallId = toolCallId;
    }

    /// <summary>
    /// Gets the identifier of the tool call awaiting approval.
    /// </summary>
    public string ToolCallId { get; }

    /// <summary>
    /// Gets the optional approval reason shown by UI consumers.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Gets a value indicating whether the approval request may be approved for future calls.
    /// </summary>
    public bool AllowApproveAlways { get; init; } = true;

    /// <inheritdoc />
    public override string Type => "tool_call.approval_requested";
}
