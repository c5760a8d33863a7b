namespace Bit.BlazorUI;

/// <summary>A user-supplied file embedded in the message content (displayed like a card, and convertible to text for the backend).</summary>
public sealed class BitAiFilePart : BitAiMessagePart, IBitAiTextualPart
{
    /// <summary>Creates a file part wrapping <paramref name="attachment"/>.</summary>
    public BitAiFilePart(BitAiAttachment attachment, string? partId = null) : base(partId)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        Attachment = attachment;
    }

    /// <inheritdoc/>
    public override string Kind => "file";

    /// <summary>The underlying file attachment.</summary>
    public BitAiAttachment Attachment { get; }

    /// <summary>
    /// Files always contribute a placeholder line to GetText, even when no content is loaded.
    /// </summary>
    string IBitAiTextualPart.Text => $"[file: {Attachment.Name}]";
}
