namespace Bit.BlazorUI;

/// <summary>
/// Content part that carries the model's chain-of-thought or reasoning steps. Typically hidden or collapsed in the UI.
/// Defaults to streaming so that the rendering layer can show a "Thinking..." indicator before reasoning text arrives.
/// </summary>
/// <remarks>
/// Tracks reasoning text written by models that emit explicit reasoning deltas. Timestamps are set by the part itself:
/// starting at construction and completing when <see cref="BitAiTextPart.Complete"/> is called.
/// </remarks>
public sealed class BitAiReasoningPart : BitAiTextPart
{
    /// <summary>Creates an empty reasoning part (defaults to streaming).</summary>
    public BitAiReasoningPart() : this(null, null) { }

    /// <summary>Creates a reasoning part with optional initial <paramref name="text"/> and id.</summary>
    public BitAiReasoningPart(string? text, string? partId) : base(text, partId) => StartedAt = DateTimeOffset.UtcNow;

    /// <inheritdoc/>
    public override string Kind => "reasoning";

    /// <summary>When this reasoning part began (at construction).</summary>
    public DateTimeOffset StartedAt { get; private set; }

    /// <summary>When this reasoning part completed, or <c>null</c> if still in progress.</summary>
    public DateTimeOffset? CompletedAt { get; private set; }

    /// <summary>Total elapsed time from start to completion, or <c>null</c> if not yet completed.</summary>
    public TimeSpan? Duration => CompletedAt is { } completedAt ? completedAt - StartedAt : null;

    /// <summary>
    /// Opaque signature that some reasoning models return with the reasoning and expect back verbatim on later
    /// requests.
    /// </summary>
    public string? Signature { get; set; }

    /// <inheritdoc/>
    /// <remarks>
    /// Stamps the completion timestamp. Called by <see cref="BitAiTextPart.Complete"/> after the streaming flag is cleared
    /// and before the change notification, so subscribers observe a fully-stamped part.
    /// </remarks>
    protected override void OnCompleted() => CompletedAt = DateTimeOffset.UtcNow;

    /// <summary>Restores persisted start/completion timestamps onto a freshly built part (restore path).</summary>
    internal void RestoreTimings(DateTimeOffset startedAt, DateTimeOffset? completedAt)
    {
        // Assigned without notification because nothing else observes a part that is still being
        // restored.
        StartedAt = startedAt;
        CompletedAt = completedAt;
    }
}
