namespace Bit.BlazorUI;

/// <summary>
/// A submitted prompt: its text and attachments, which a handler may reject.
/// </summary>
public sealed record BitAiPromptSubmission(string Text, IReadOnlyList<BitAiAttachment> Attachments)
{
    /// <summary>Set when a handler rejects the submission.</summary>
    public bool IsRejected { get; private set; }

    /// <summary>The chat session the submission belongs to.</summary>
    internal BitAiChatSession? Session { get; init; }

    /// <summary>Marks the submission as rejected.</summary>
    public void Reject()
    {
        // Once set, the flag cannot be cleared, since the setter is private and nothing resets it.
        IsRejected = true;
    }
}
