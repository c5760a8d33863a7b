namespace Bit.BlazorUI;

/// <summary>
/// Resolves how a tool call is presented.
/// </summary>
internal static class BitAiToolCallDisplays
{
    /// <summary>
    /// Resolves the presentation of a call *(calls awaiting approval or failed are always shown as a card; a hidden call
    /// that already has a decision is shown as a status; otherwise the host's choice is used)*.
    /// </summary>
    internal static BitAiToolCallDisplay Resolve(BitAiUiOptions options, BitAiToolCallPart call)
    {
        // These states are always shown as a card, whatever the host chooses, so the approval
        // prompt or the error is never hidden.
        if (call.Status is BitAiToolCallStatus.AwaitingApproval or BitAiToolCallStatus.Failed)
            return BitAiToolCallDisplay.Card;

        // No host callback, or a null result, falls back to Card.
        var display = options.ToolCallDisplay?.Invoke(call) ?? BitAiToolCallDisplay.Card;

        // Only a hidden call with a decision is overridden; a hidden undecided call stays hidden.
        if (display is not BitAiToolCallDisplay.Hidden || call.Approval is BitAiApprovalDecision.Undecided)
            return display;

        // A call that has been decided still shows its status, even when the host chose to hide
        // it.
        return BitAiToolCallDisplay.Status;
    }
}
