using System.IO;

namespace Bit.BlazorUI;

/// <summary>
/// A single message in a conversation.
/// </summary>
public interface IBitAiMessage
{
    /// <summary>
    /// A unique, stable identifier. Required by the virtualized message list, which needs
    /// stable keys to reuse rendered elements while streaming.
    /// </summary>
    string MessageId { get; }

    /// <summary>
    /// Parts hold the content in order. Attachments are kept separate, so a renderer walking Parts
    /// does not see them.
    /// </summary>
    BitAiRole Role { get; }

    IReadOnlyList<IBitAiMessagePart> Parts { get; }

    IReadOnlyList<BitAiAttachment> Attachments { get; }

    BitAiMessageStatus Status { get; }

    DateTimeOffset CreatedAt { get; }

    BitAiGenerationMetadata Metadata { get; }
}

/// <summary>
/// One ordered part of a message. A message is a sequence of these.
/// </summary>
/// <remarks>
/// Implementations must be immutable snapshots. A streaming change is expressed as a new
/// instance, never as a mutation.
/// </remarks>
public interface IBitAiMessagePart
{
    /// <summary>
    /// A stable identifier within the owning message, not globally.
    /// </summary>
    string PartId { get; }

    /// <summary>
    /// Selects the renderer registered for this part. The library ships renderers for the
    /// standard kinds; applications may add their own.
    /// </summary>
    string Kind { get; }
}

/// <summary>
/// A part whose content is growing as tokens stream in.
/// </summary>
public interface IBitAiStreamablePart : IBitAiMessagePart
{
    /// <summary>
    /// While true, later snapshots of the same PartId may carry longer content. Renderers should
    /// treat each one as final only once this is false.
    /// </summary>
    bool IsStreaming { get; }
}

/// <summary>
/// A part that carries text.
/// </summary>
public interface IBitAiTextualPart : IBitAiMessagePart
{
    string Text { get; }
}

/// <summary>
/// A client-side tool the AI can request.
/// </summary>
/// <remarks>
/// A tool is a discovery mechanism, not a trust boundary: anything it reads or changes is still
/// authorized by the application's own services, exactly as it would be behind any other interface.
/// </remarks>
public interface IBitAiTool
{
    BitAiToolDefinition Definition { get; }

    /// <param name="invocation">What the AI asked to call, and under which message.</param>
    /// <param name="cancellationToken">Cancelled if generation is stopped mid-tool.</param>
    /// <returns>The outcome of the call.</returns>
    ValueTask<BitAiToolOutcome> InvokeAsync(BitAiToolInvocation invocation, CancellationToken cancellationToken = default);
}

/// <summary>
/// Decides whether a tool call needs a person's approval before it runs.
/// </summary>
public interface IBitAiToolApprovalPolicy
{
    /// <summary>
    /// Returning true sends the call to AwaitingApproval before InvokeAsync runs. Returning false
    /// lets it run directly.
    /// </summary>
    ValueTask<bool> RequiresApprovalAsync(BitAiToolDefinition definition, BitAiToolInvocation invocation, CancellationToken cancellationToken = default);
}

/// <summary>
/// Looks up the tools available to the application.
/// </summary>
public interface IBitAiToolRegistry
{
    IReadOnlyCollection<IBitAiTool> Tools { get; }

    /// <returns>The tool with that name, or <see langword="null"/>.</returns>
    IBitAiTool? Find(string name);
}

/// <summary>
/// Streams responses from a provider.
/// </summary>
public interface IBitAiTransport
{
    /// <summary>
    /// Streams a response as a sequence of events.
    /// </summary>
    /// <param name="request">Immutable snapshot of the conversation and options.</param>
    /// <param name="cancellationToken">Cancellation must produce a generation that stops cleanly.</param>
    IAsyncEnumerable<BitAiEvent> StreamAsync(BitAiRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Delivers a person's decision about a tool call back to wherever it originated.
/// </summary>
public interface IBitAiApprovalTransport
{
    /// <summary>
    /// A failure to deliver is surfaced to the person as ApprovalNotDelivered, not as a transport
    /// message.
    /// </summary>
    ValueTask SendApprovalAsync(BitAiApprovalResponse response, CancellationToken cancellationToken = default);
}

/// <summary>
/// Transcribes recorded speech into text.
/// </summary>
public interface IBitAiSpeechToText
{
    /// <summary>
    /// Transcribes the audio.
    /// </summary>
    /// <param name="audio">The recording, positioned at its start.</param>
    /// <param name="contentType">What the recording is in. <see langword="null"/> tells the
    /// implementation nothing, not that the audio has no content type.</param>
    /// <param name="language">What language it is spoken in, as a BCP 47 tag. When
    /// <see langword="null"/> the transcriber decides on its own.</param>
    /// <returns>The transcript.</returns>
    /// <exception cref="OperationCanceledException">The operation was cancelled.</exception>
    Task<string> TranscribeAsync(Stream audio, string? contentType, string? language, CancellationToken cancellationToken);
}

/// <summary>
/// Synthesizes spoken audio from text.
/// </summary>
public interface IBitAiTextToSpeech
{
    /// <summary>
    /// The language is a BCP 47 tag, or null to leave the choice to the synthesizer, as in
    /// IBitAiSpeechToText.
    /// </summary>
    Task<BitAiSpeechAudio> SynthesizeAsync(string text, string? language, CancellationToken cancellationToken);
}

/// <summary>
/// The catalog of models available to the application.
/// </summary>
public interface IBitAiModelCatalog
{
    /// <returns>The model, or <see langword="null"/> if unknown.</returns>
    BitAiModel FindModel(string modelId);
}
