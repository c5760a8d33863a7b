using System.Diagnostics.CodeAnalysis;

namespace Bit.BlazorUI;

/// <summary>
/// A single message in a conversation: a role, an ordered <see cref="Parts">sequence of parts</see>, and provenance
/// metadata. Messages are mutable while they are being generated and <b>thread-safe</b>: a producer can append parts and
/// characters while the rendering and persistence layers snapshot the message concurrently.
/// </summary>
/// <remarks>
/// <para>
/// Every mutation raises <see cref="Changed"/> (and <see cref="PartChanged"/> for part-level changes) so a UI can react
/// at the finest useful granularity. Parts within a message are appended in arrival order and referenced by
/// <see cref="BitAiMessagePart.PartId"/> (e.g. tool calls that arrive and resolve later).
/// </para>
/// <para>
/// Parts are only ever appended; none is removed.
/// </para>
/// </remarks>
public sealed class BitAiMessage : IBitAiMessage
{
    /// <summary>
    /// Bumped on every message or part change; each bump goes through Interlocked, so concurrent
    /// producers never lose an increment.
    /// </summary>
    private int _version;
    private readonly object _gate = new();
    /// <summary>
    /// Copy-on-write arrays: writers publish a new array under _gate, and readers take the volatile
    /// reference without locking, so an enumerated snapshot never changes underneath them.
    /// </summary>
    private volatile BitAiMessagePart[] _parts = [];
    private volatile BitAiAttachment[] _attachments = [];
    private volatile BitAiCitation[] _citations = [];

    /// <summary>Creates a message for <paramref name="role"/>. It starts out <see cref="BitAiMessageStatus.Complete"/>.</summary>
    public BitAiMessage(BitAiRole role, string? messageId = null)
    {
        Role = role;
        // A null id gets a freshly generated one, so MessageId is never null.
        MessageId = messageId ?? BitAiId.NewMessageId();
        CreatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Unique id of this message (used as the rerendering <c>@key</c> in the UI).</summary>
    public string MessageId { get; }

    /// <summary>Who authored the message.</summary>
    public BitAiRole Role { get; }

    /// <summary>When the message was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// The ordered content parts. This is a <b>snapshot</b> — reading it is allocation-free, and it is safe to enumerate
    /// while the model is still streaming since a new array is published whenever a part is added. Exposed as a list
    /// rather than an array because it is part of the <see cref="IBitAiMessage"/> contract.
    /// </summary>
    public IReadOnlyList<BitAiMessagePart> Parts => _parts;
    IReadOnlyList<IBitAiMessagePart> IBitAiMessage.Parts => _parts;

    /// <summary>User-supplied files associated with this message (also surfaced as <see cref="BitAiFilePart"/> inside <see cref="Parts"/>).</summary>
    /// <remarks>See <see cref="Parts"/> for the snapshot contract — this list is lock-free to read while generation appends.</remarks>
    public IReadOnlyList<BitAiAttachment> Attachments => _attachments;
    IReadOnlyList<BitAiAttachment> IBitAiMessage.Attachments => _attachments;

    /// <summary>The sources cited in this message, in display order (inline numbered chips).</summary>
    /// <remarks>See <see cref="Parts"/> for the snapshot contract — this list is lock-free to read while generation appends.</remarks>
    public IReadOnlyList<BitAiCitation> Citations => _citations;

    /// <summary>Generation provenance (model / usage / timing), set on the final message of a generation.</summary>
    public BitAiGenerationMetadata? Metadata { get; private set; }

    /// <summary>The error that ended the generation, if <see cref="Status"/> is <see cref="BitAiMessageStatus.Error"/>.</summary>
    public BitAiError? Error { get; private set; }

    /// <summary>Transient UI status text (e.g. "thinking…") shown while generating, if any.</summary>
    public string? StatusText { get; private set; }

    /// <summary>The user's feedback on this message (<see cref="BitAiFeedbackKind.None"/> until rated).</summary>
    public BitAiFeedbackKind Feedback { get; private set; }

    /// <summary>The free-text detail the user added when reporting this message, if any.</summary>
    public string? FeedbackComment { get; private set; }

    /// <summary>
    /// Follow-up prompts suggested by the model for the conversation so far, if it produced any (turn-level, not a content
    /// part). <c>null</c> before generation finishes or when the backend offered none.
    /// </summary>
    public IReadOnlyList<string>? FollowUps { get; private set; }

    /// <summary>
    /// Agent-mode details for an assistant message produced by an agent loop; <c>null</c> for normal chat.
    /// </summary>
    public BitAiAgentRun? Run { get; internal set; }

    /// <summary>Lifecycle state -- pending, streaming, complete, or failed.</summary>
    public BitAiMessageStatus Status { get; private set; } = BitAiMessageStatus.Complete;

    /// <summary>True while the message is being produced.</summary>
    public bool IsBusy => Status is BitAiMessageStatus.Pending or BitAiMessageStatus.Streaming;

    /// <summary>Backend-specific extension data (opaque to consumers).</summary>
    public Dictionary<string, object?> Extensions { get; } = [];

    /// <summary>
    /// Raised after every change to the message (part added, status, status text, metadata, error, feedback,
    /// follow-ups, attachment, citation). Handlers run on the thread that performed the mutation.
    /// </summary>
    public event Action<BitAiMessage>? Changed;

    /// <summary>Raised when a part inside this message mutates.</summary>
    public event Action<BitAiMessage, BitAiMessagePart>? PartChanged;

    /// <summary>Adds a part and returns it (so callers can chain: <c>msg.AddPart(new BitAiTextPart())</c>).</summary>
    public TPart AddPart<TPart>(TPart part) where TPart : BitAiMessagePart
    {
        ArgumentNullException.ThrowIfNull(part);
        // Ownership is set before the part is published, so any part a reader finds in Parts
        // already routes its changes to this message.
        part.Message = this;

        lock (_gate)
        {
            // Copy-and-replace instead of growing in place: readers holding the old array keep a
            // consistent view. For example, 3 parts become a new 4-element array.
            var current = _parts;
            var next = new BitAiMessagePart[current.Length + 1];
            Array.Copy(current, next, current.Length);
            next[current.Length] = part;
            _parts = next;
        }
        // Raised outside the lock so handlers that read the message or add parts cannot deadlock
        // on _gate.
        NotifyChanged();
        return part;
    }

    /// <summary>Finds a part by id (used to update tool-call parts as they resolve).</summary>
    public BitAiMessagePart? FindPart(string partId)
    {
        // A single read of the field gives one consistent snapshot even if a part is appended
        // mid-scan. Returns the first match in arrival order, or null when none matches.
        var parts = _parts;
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].PartId == partId) return parts[i];
        }
        return null;
    }

    /// <inheritdoc cref="FindPart(string)"/>
    public TPart? FindPart<TPart>(string partId) where TPart : BitAiMessagePart
        => FindPart(partId) as TPart;

    /// <summary>
    /// Coalesces a streamed run of consecutive parts with one Kind into a single accumulating part, which is how text
    /// deltas become one text block instead of one block per token. Returns the last part when it is a
    /// <typeparamref name="TPart"/> of <paramref name="kind"/> that is not a completed
    /// <see cref="IBitAiStreamablePart">streamable part</see>; otherwise it creates and adds one through
    /// <paramref name="factory"/>. A completed part therefore starts a new run rather than reopening the old one.
    /// </summary>
    public TPart GetOrCreateOpenPart<TPart>(string kind, Func<TPart> factory) where TPart : BitAiMessagePart
    {
        ArgumentNullException.ThrowIfNull(factory);

        // This check runs without the lock. Two producers racing on one message could both miss
        // and add two parts, so a single producer per message is assumed here.
        var parts = _parts;
        if (parts.Length > 0 && parts[^1] is TPart last
            && string.Equals(last.Kind, kind, StringComparison.Ordinal)
            && last is not IBitAiStreamablePart { IsStreaming: false })
        {
            return last;
        }

        return AddPart(factory());
    }

    /// <summary>All parts of a given type, in order.</summary>
    public IEnumerable<TPart> PartsOf<TPart>() where TPart : BitAiMessagePart
        => _parts.OfType<TPart>();

    /// <summary>Finds the tool-call part with the given id, searching from the most recent part.</summary>
    public BitAiToolCallPart? FindToolCall(string toolCallId)
    {
        var parts = _parts;
        // The search runs newest-first, so if an id repeats, the latest call wins.
        for (var i = parts.Length - 1; i >= 0; i--)
        {
            if (parts[i] is BitAiToolCallPart call && call.ToolCallId == toolCallId) return call;
        }
        return null;
    }

    /// <summary>Adds a user <paramref name="attachment"/> to this message and raises <see cref="Changed"/>.</summary>
    public void AddAttachment(BitAiAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        lock (_gate)
        {
            var current = _attachments;
            var next = new BitAiAttachment[current.Length + 1];
            Array.Copy(current, next, current.Length);
            next[current.Length] = attachment;
            _attachments = next;
        }
        NotifyChanged();
    }

    /// <summary>
    /// Registers a cited <paramref name="citation"/> and returns the registered instance (the already registered one
    /// when a citation with the same <see cref="BitAiCitation.CitationId"/> exists).
    /// </summary>
    /// <remarks>
    /// A citation without a number takes the number of an already registered citation for the same
    /// <see cref="BitAiCitation.Source"/>, or else the next number after the highest one in use.
    /// </remarks>
    public BitAiCitation AddCitation(BitAiCitation citation)
    {
        ArgumentNullException.ThrowIfNull(citation);
        BitAiCitation assigned;
        lock (_gate)
        {
            var existing = _citations;
            // A duplicate CitationId returns the registered instance unchanged and raises no
            // Changed event.
            var match = existing.FirstOrDefault(c => c.CitationId == citation.CitationId);
            if (match is not null) return match;

            // Number by source: reuse the source's number, or continue after the highest number so far.
            var number = existing.FirstOrDefault(c => c.Source.SourceId == citation.Source.SourceId)?.Number
                ?? (existing.Select(c => c.Number ?? 0).DefaultIfEmpty(0).Max() + 1);

            // An explicit number on the incoming citation always wins over the computed one. The
            // record copy leaves the caller's instance untouched.
            assigned = citation with { Number = citation.Number ?? number };
            var next = new BitAiCitation[existing.Length + 1];
            Array.Copy(existing, next, existing.Length);
            next[existing.Length] = assigned;
            _citations = next;
        }
        NotifyChanged();
        return assigned;
    }

    /// <summary>Sets the lifecycle <paramref name="status"/> and raises <see cref="Changed"/>.</summary>
    public void SetStatus(BitAiMessageStatus status)
    {
        // A repeated status is ignored, so setting the same status twice raises no event.
        if (Status == status) return;
        Status = status;
        // The transient status text ("thinking...") describes an *ongoing* state, so a terminal transition retires it.
        if (status is not (BitAiMessageStatus.Pending or BitAiMessageStatus.Streaming)) StatusText = null;
        NotifyChanged();
    }

    /// <summary>Updates the transient UI status text (e.g. "thinking…") and raises <see cref="Changed"/>.</summary>
    public void SetStatusText(string? statusText)
    {
        if (StatusText == statusText) return;
        StatusText = statusText;
        NotifyChanged();
    }

    /// <summary>Marks the message as failed/cancelled with the given <paramref name="error"/>.</summary>
    public void SetError(BitAiError? error)
    {
        // A null error clears Error but leaves Status as it is. A cancellation is recorded as
        // Cancelled rather than Error.
        Error = error;
        if (error is not null)
        {
            Status = error.Kind == BitAiErrorKind.Cancelled ? BitAiMessageStatus.Cancelled : BitAiMessageStatus.Failed;
        }
        NotifyChanged();
    }

    /// <summary>
    /// Merges <paramref name="metadata"/> provenance into the existing metadata: scalars fall back to what is
    /// already recorded and <see cref="BitAiGenerationMetadata.Extra"/> is merged key-by-key. Lets a consumer enrich a
    /// message without overwriting what the adapter recorded.
    /// </summary>
    public void MergeMetadata(BitAiGenerationMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        // The first merge stores the incoming instance as-is. Later merges build a new object, so
        // earlier Metadata references are never mutated.
        Metadata = Metadata is null ? metadata : new BitAiGenerationMetadata
        {
            ModelId = metadata.ModelId ?? Metadata.ModelId,
            ProviderId = metadata.ProviderId ?? Metadata.ProviderId,
            Usage = metadata.Usage.IsEmpty ? Metadata.Usage : metadata.Usage,
            FinishReason = metadata.FinishReason == BitAiFinishReason.Unknown ? Metadata.FinishReason : metadata.FinishReason,
            StartedAt = metadata.StartedAt ?? Metadata.StartedAt,
            CompletedAt = metadata.CompletedAt ?? Metadata.CompletedAt,
            TimeToFirstToken = metadata.TimeToFirstToken ?? Metadata.TimeToFirstToken,
            Temperature = metadata.Temperature ?? Metadata.Temperature,
            ContextWindow = metadata.ContextWindow ?? Metadata.ContextWindow,
            Extra = MergeExtra(Metadata.Extra, metadata.Extra),
        };
        NotifyChanged();
    }

    // A null value removes the key from the merged bag rather than recording null: otherwise a consumer's
    // "clear the override" round-trip would create empty entries that read as present.
    private static IReadOnlyDictionary<string, object?>? MergeExtra(
        IReadOnlyDictionary<string, object?>? existing, IReadOnlyDictionary<string, object?>? incoming)
    {
        // When there is nothing to merge into, the incoming bag is returned as-is, so any null
        // values it holds are kept rather than removed.
        if (incoming is null) return existing;
        if (incoming.Count == 0) return existing ?? incoming;
        if (existing is null || existing.Count == 0) return incoming;

        var merged = new Dictionary<string, object?>(existing, ComparerOf(existing));
        foreach (var (key, value) in incoming)
        {
            if (value is null) merged.Remove(key);
            else merged[key] = value;
        }
        return merged;
    }

    // The merged bag keeps the existing bag's comparer, so a case-insensitive bag does not gain
    // a variant-cased key next to the one it replaces.
    private static IEqualityComparer<string>? ComparerOf(IReadOnlyDictionary<string, object?> map)
        => map switch
        {
            Dictionary<string, object?> d => d.Comparer,
            System.Collections.Frozen.FrozenDictionary<string, object?> f => f.Comparer,
            System.Collections.Immutable.ImmutableDictionary<string, object?> i => i.KeyComparer,
            System.Collections.Concurrent.ConcurrentDictionary<string, object?> c => c.Comparer,
            _ => null,
        };

    /// <summary>
    /// Restores persisted provenance (status, generation metadata, error, feedback, agent run) onto a freshly built
    /// message. Nothing else reads the message while it is being built, so the values are assigned directly rather
    /// than through the individual setters.
    /// </summary>
    internal void Restore(
        BitAiMessageStatus status,
        BitAiGenerationMetadata? metadata,
        BitAiError? error,
        BitAiFeedbackKind feedback,
        string? feedbackComment,
        BitAiAgentRun? run)
    {
        Status = status;
        Metadata = metadata;
        Error = error;
        Feedback = feedback;
        FeedbackComment = feedbackComment;
        Run = run;
        // One Changed event is raised for the whole restore rather than one per field.
        NotifyChanged();
    }

    /// <summary>
    /// Sets (or clears, with <c>null</c>/empty) the follow-up prompts for this message and raises <see cref="Changed"/>.
    /// </summary>
    public void SetFollowUps(IReadOnlyList<string>? followUps)
    {
        // Blank prompts are dropped. An all-blank or empty list is stored as null, so FollowUps is
        // never an empty list.
        var normalized = followUps?.Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
        FollowUps = normalized is { Length: > 0 } ? normalized : null;
        NotifyChanged();
    }

    /// <summary>
    /// Records the user's <paramref name="feedback"/> on this message (with an optional explanatory
    /// <paramref name="comment"/>) and raises <see cref="Changed"/>.
    /// </summary>
    public void SetFeedback(BitAiFeedbackKind feedback, string? comment = null)
    {
        Feedback = feedback;
        FeedbackComment = comment;
        NotifyChanged();
    }

    /// <summary>Concatenates all text-bearing parts (<see cref="IBitAiTextualPart"/>), separated by blank lines.</summary>
    /// <remarks>
    /// Reasoning is excluded: it carries visible text, but it is the model's scratchpad rather than its answer.
    /// </remarks>
    public string GetText()
    {
        var parts = _parts;

        // Fast path for the overwhelmingly common single-text-part message: avoid the StringBuilder entirely.
        // Reasoning must not take it either — a message whose only part is reasoning would otherwise leak the scratchpad
        // through here on exactly the path consumers reach for when they read "the text"; the slow path excludes it.
        if (parts.Length == 1 && parts[0] is BitAiTextPart { } only && only is not BitAiReasoningPart)
        {
            return only.Text;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var part in parts)
        {
            if (part is BitAiReasoningPart) continue;
            if (part is not IBitAiTextualPart t) continue;

            var text = t.Text;
            if (text is null || text.Length == 0) continue;

            // The separator goes only between non-empty texts. Example: "a", "", "b" gives
            // "a\n\nb".
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(text);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Closes any in-flight streaming parts still open on this message.
    /// Idempotent — safe to call when none are open.
    /// </summary>
    public void CompleteOpenParts()
    {
        // Each Complete call is a no-op on an already-finished part, which makes repeated calls
        // harmless.
        foreach (var part in _parts)
        {
            switch (part)
            {
                case BitAiReasoningPart reasoning:
                    reasoning.Complete();
                    break;

                case BitAiTextPart text:
                    text.Complete();
                    break;

                case BitAiStructuredDataPart structured:
                    structured.Complete();
                    break;

                case BitAiGenerativeUiPart generative:
                    generative.Complete();
                    break;

                // Only pending tool calls are closed; resolved ones keep their status.
                case BitAiToolCallPart tool when tool.Status == BitAiToolCallStatus.Pending:
                    // Arguments were still streaming when the turn ended: close them as-is so the part is not
                    // left in a permanently open "running" state.
                    tool.CompleteArguments();
                    break;
            }
        }
    }

    internal void OnPartChanged(BitAiMessagePart part)
    {
        Interlocked.Increment(ref _version);
        // Handlers run synchronously on the mutating thread, which may be a background producer.
        PartChanged?.Invoke(this, part);
    }

    private void NotifyChanged()
    {
        Interlocked.Increment(ref _version);
        Changed?.Invoke(this);
    }
}
