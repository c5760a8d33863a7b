namespace Bit.BlazorUI;

/// <summary>
/// A file produced as part of the response stream.
/// </summary>
public sealed record BitAiFileEvent : BitAiPartScopedEvent
{
    /// <summary>Creates a file event.</summary>
    /// <param name="attachment">The file.</param>
    /// <exception cref="ArgumentNullException"><paramref name="attachment"/> is <see langword="null" />.</exception>
    public BitAiFileEvent(BitAiAttachment attachment)
    {
        // The attachment is kept as given, so the event never holds a null file; validating the
        // attachment's own contents is not done here.
        ArgumentNullException.ThrowIfNull(attachment);
        Attachment = attachment;
    }

    /// <summary>The file.</summary>
    public BitAiAttachment Attachment { get; }

    /// <inheritdoc />
    public override string Type => "file";
}
