namespace Bit.BlazorUI;

/// <summary>
/// Thrown when an orphaned <see cref="BitAiActivityKind.ToolResult"/> activity is
/// appended to a turn whose state has no matching <see cref="BitAiActivityKind.ToolCall"/>
/// for the same <see cref="BitAiActivityMetadataKeys.ToolCallId"/>. This exception type carries the
/// <see cref="ToolCallId"/> so callers can log or surface the broken call/result contract.
/// </summary>
public sealed class BitAiOrphanedToolResultException : Exception
{
    /// <summary>
    /// Only ToolCallId has a public accessor here; these two fields are readable only inside the
    /// class.
    /// </summary>
    private readonly BitAiToolOutcome _outcome;

    private readonly TimeSpan _elapsed;

    public BitAiOrphanedToolResultException(string toolCallId, BitAiToolOutcome outcome, TimeSpan elapsed)
        : base($"The result of tool call '{toolCallId}' arrived without its call and was dropped after {elapsed.TotalSeconds:0.#} s.")
    {
        ToolCallId = toolCallId;
        _outcome = outcome;
        _elapsed = elapsed;
    }

    /// <summary>
    /// Tool-call id of the orphaned activity.
    /// </summary>
    public string ToolCallId { get; }
}
