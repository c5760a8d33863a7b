/*
 * Applies a stream of AI events to a conversation, building message parts, tool calls, artifacts,
 * agent runs, usage and timing metadata. A caller normally calls BeginGeneration, then Apply for
 * each event, then EndGeneration; EndGeneration resets the per-stream state so the next generation
 * starts fresh. All state is changed under one lock. Notifications are queued while the lock is
 * held and raised only after it is released. A tool result that arrives before its call is held
 * with a deadline, and a TimeProvider timer drops it once the deadline passes, adding an error
 * part and raising ToolResultDropped.
 */
using System.Text.Json;

namespace Bit.BlazorUI;

public sealed class BitAiConversationStreamProcessor
{
    private readonly BitAiConversation _conversation;
    private readonly TimeProvider _time;
    /// <summary>
    /// How long a tool result whose call has not appeared yet is held before it is dropped as
    /// orphaned.
    /// </summary>
    public static readonly TimeSpan DefaultToolResultHoldTime = TimeSpan.FromSeconds(10);
    private TimeSpan _toolResultHoldTime = DefaultToolResultHoldTime;
    /// <summary>
    /// Upper bound for the timer's due time; ScheduleHeldResultsTimer clamps longer waits to it.
    /// </summary>
    private static readonly TimeSpan MaxTimerDueTime = TimeSpan.FromMilliseconds(uint.MaxValue - 1u);

    /// <summary>
    /// Results whose tool call id matches no known call yet, keyed by that id. Only these expire,
    /// are counted by the timer, and are cleared by DiscardHeldToolResults.
    /// </summary>
    private readonly Dictionary<string, HeldToolResult> _heldResults = new(StringComparer.Ordinal);
    /// <summary>
    /// Results whose call exists but is still streaming its arguments. They have no deadline and
    /// are delivered when the arguments complete or the generation ends.
    /// </summary>
    private readonly Dictionary<string, HeldToolResult> _resultsAwaitingArguments = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference equality gives each message object its own baseline, even when two messages
    /// compare equal by value.
    /// </summary>
    private readonly Dictionary<BitAiMessage, BitAiTokenUsage> _messageUsageBefore = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<BitAiAgentRun, BitAiTokenUsage> _runUsageBefore = new(ReferenceEqualityComparer.Instance);
    private readonly object _gate = new();
    // Lazy: created only once a result is actually held.
    private ITimer? _heldResultsTimer;
    // Queued under the gate and raised outside it once drained.
    // null until something is queued.
    private List<BitAiToolCallPart>? _readyCalls;
    /// <summary>
    /// Orphaned results queued for ToolResultDropped, in the same way as _readyCalls.
    /// </summary>
    private List<BitAiOrphanedToolResultException>? _droppedResults;

    // Usage accumulated over the current stream. The baselines record each
    // message's and run's usage from before the stream began, so a report sets
    // baseline plus stream total rather than adding to it again.
    private BitAiTokenUsage _streamUsage;
    /// <summary>
    /// Wall-clock stamps from DateTimeOffset.UtcNow, not from the TimeProvider. Their difference
    /// becomes TimeToFirstToken at the end of the generation.
    /// </summary>
    private DateTimeOffset? _startedAt;
    private DateTimeOffset? _firstTokenAt;

    public BitAiConversationStreamProcessor(BitAiConversation conversation, TimeProvider? timeProvider)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        _conversation = conversation;
        // The TimeProvider is used only for hold deadlines and the timer. A null provider falls
        // back to the system clock.
        _time = timeProvider ?? TimeProvider.System;
    }

    public TimeSpan ToolResultHoldTime
    {
        get => _toolResultHoldTime;
        set
        {
            // Zero is allowed. OnToolResult checks for expiry right after holding a result, so
            // with a zero hold time an orphaned result is dropped at once. A new value applies
            // only to results held afterwards, because each held result stores its own hold time.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, TimeSpan.Zero);
            _toolResultHoldTime = value;
        }
    }

    /// <summary>
    /// Message that receives events that do not name a known message. It is null between
    /// generations.
    /// </summary>
    public BitAiMessage? Current { get; private set; }
    public BitAiAgentRun? CurrentRun { get; private set; }

    /// <summary>
    /// Raised after the lock is released, once for each call whose arguments have just completed,
    /// and always before EventApplied for the same event.
    /// </summary>
    public event Action<BitAiToolCallPart>? ToolCallReady;
    public event Action<BitAiEvent>? EventApplied;
    public event Action<BitAiOrphanedToolResultException>? ToolResultDropped;

    /// <summary>
    /// Clears only the deadline-bound results. It does not raise ToolResultDropped, and results
    /// waiting for arguments are kept. Rescheduling with an empty dictionary disposes the timer.
    /// </summary>
    public void DiscardHeldToolResults()
    {
        lock (_gate)
        {
            _heldResults.Clear();
            ScheduleHeldResultsTimer();
        }
    }

    /// <summary>
    /// Resets timing and the usage baselines, then adopts the given message or adds a new assistant
    /// message, marks it Pending and stamps StartedAt.
    /// </summary>
    public BitAiMessage BeginGeneration(BitAiMessage? message = null)
    {
        lock (_gate)
        {
            _startedAt = DateTimeOffset.UtcNow;
            _firstTokenAt = null;
            // The lock is re-entrant, so BeginStream can take it again here.
            BeginStream();
            Current = message ?? _conversation.AddMessage(new BitAiMessage(BitAiRole.Assistant));
            Current.SetStatus(BitAiMessageStatus.Pending);
            Current.MergeMetadata(new BitAiGenerationMetadata { StartedAt = _startedAt });
            return Current;
        }
    }

    /// <summary>
    /// Resets only the usage baselines and the stream total. Current, CurrentRun and the timing
    /// stamps are left untouched.
    /// </summary>
    public void BeginStream()
    {
        lock (_gate)
        {
            _messageUsageBefore.Clear();
            _runUsageBefore.Clear();
            _streamUsage = default;
        }
    }

    /// <summary>
    /// Order under the lock: reap expired results, apply the event, then take the queued
    /// notifications. Handlers run after the lock is released, so they see the event fully applied.
    /// </summary>
    public void Apply(BitAiEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        List<BitAiToolCallPart>? ready;
        List<BitAiOrphanedToolResultException>? dropped;
        lock (_gate)
        {
            // Reaped at the top of the very event it won't outlast: a result
            // whose deadline has passed is dropped before the event it belongs
            // to is applied, not after.
            if (DropExpiredResults())
            {
                // After a reap the timer is re-armed for the remaining results, or disposed if
                // none are left.
                ScheduleHeldResultsTimer();
            }
            ApplyEvent(evt);
            (ready, dropped) = TakePending();
        }
        Raise(ready, dropped);
        EventApplied?.Invoke(evt);
    }

    private void ApplyEvent(BitAiEvent evt)
    {
        // An event type with no case here is ignored and still reported through EventApplied.
        switch (evt)
        {
            case BitAiMessageStartedEvent started:
                OnMessageStarted(started);
                break;
            case BitAiTextDeltaEvent text:
                OnTextDelta(text);
                break;
            case BitAiReasoningDeltaEvent reasoning:
                OnReasoningDelta(reasoning);
                break;
            case BitAiPartStartedEvent partStarted:
                OnPartStarted(partStarted);
                break;
            case BitAiPartCompletedEvent partCompleted:
                OnPartCompleted(partCompleted);
                break;
            case BitAiStatusEvent status:
                // The status text stays until content arrives, because EnsureStreaming clears it.
                Target(evt)?.SetStatusText(status.Status);
                break;
            case BitAiImageEvent image:
                OnImage(image);
                break;
            case BitAiFileEvent file:
                OnFile(file);
                break;
            case BitAiCitationEvent citation:
                Target(evt)?.AddCitation(citation.Citation);
                break;
            case BitAiFollowUpsEvent followUps:
                Target(evt)?.SetFollowUps(followUps.FollowUps);
                break;
            case BitAiToolCallStartedEvent toolStarted:
                OnToolCallStarted(toolStarted);
                break;
            case BitAiToolCallDeltaEvent toolDelta:
                // An argument delta for an unknown call id is dropped.
                FindToolCall(toolDelta.ToolCallId)?.AppendArguments(toolDelta.ArgumentsDelta);
                break;
            case BitAiToolCallCompletedEvent toolCompleted:
                OnToolCallCompleted(toolCompleted);
                break;
            case BitAiToolProgressEvent progress:
                FindToolCall(progress.ToolCallId)?.SetProgress(progress.Progress);
                break;
            case BitAiToolResultEvent result:
                OnToolResult(result);
                break;
            case BitAiToolApprovalRequestedEvent approval:
                OnApprovalRequested(approval);
                break;
            case BitAiArtifactCreatedEvent artifactCreated:
                OnArtifactCreated(artifactCreated);
                break;
            case BitAiArtifactDeltaEvent artifactDelta:
                _conversation.FindArtifact(artifactDelta.ArtifactId)?.Append(artifactDelta.Delta);
                break;
            case BitAiArtifactCompletedEvent artifactCompleted:
                _conversation.FindArtifact(artifactCompleted.ArtifactId)?.Complete(artifactCompleted.Summary);
                break;
            case BitAiStructuredDataDeltaEvent structuredDelta:
                OnStructuredDelta(structuredDelta);
                break;
            case BitAiStructuredDataEvent structured:
                OnStructured(structured);
                break;
            case BitAiGenerativeUiEvent generativeUi:
                OnGenerativeUi(generativeUi);
                break;
            case BitAiGenerativeUiDeltaEvent generativeUiDelta:
                OnGenerativeUiDelta(generativeUiDelta);
                break;
            case BitAiUsageUpdatedEvent usage:
                OnUsage(usage);
                break;
            case BitAiMetadataEvent metadata:
                OnMetadata(metadata);
                break;
            case BitAiAgentRunStartedEvent runStarted:
                OnRunStarted(runStarted);
                break;
            case BitAiAgentPlanEvent plan:
                // A plan for a run not seen before creates that run.
                _conversation.GetOrAddRun(plan.RunId).SetPlan(plan.Steps);
                break;
            case BitAiAgentStepStartedEvent stepStarted:
                OnStepStarted(stepStarted);
                break;
            case BitAiAgentStepCompletedEvent stepCompleted:
                OnStepCompleted(stepCompleted);
                break;
            case BitAiAgentRunCompletedEvent runCompleted:
                _conversation.GetOrAddRun(runCompleted.RunId).SetStatus(runCompleted.Status);
                break;
            case BitAiAgentInputRequestedEvent inputRequested:
                OnInputRequested(inputRequested);
                break;
            case BitAiErrorEvent error:
                OnError(error);
                break;
            case BitAiMessageCompletedEvent completed:
                OnMessageCompleted(completed);
                break;
        }
    }

    public void EndGeneration(BitAiMessageStatus status = BitAiMessageStatus.Complete)
    {
        lock (_gate)
        {
            EndGenerationCore(status);
        }
    }

    // For callers that already hold the lock.
    private void EndGenerationCore(BitAiMessageStatus status)
    {
        var message = Current;
        // Parts are closed before the status changes, so a finished message has no streaming
        // parts.
        message?.CompleteOpenParts();
        // Only a message that is still open takes the given status. A status set earlier, such as
        // Complete from a message-completed event, is kept.
        if (message?.Status is BitAiMessageStatus.Pending or BitAiMessageStatus.Streaming)
        {
            message.SetStatus(status);
        }

        // Results still waiting for their call's arguments would be lost once
        // the stream ends, so each is given to its call, closing the arguments
        // first where they are still streaming.
        foreach (var (toolCallId, held) in _resultsAwaitingArguments)
        {
            var part = FindToolCall(toolCallId);
            if (part is not null)
            {
                if (part.IsStreaming)
                {
                    // The call's arguments are closed with null so the result can be attached.
                    // These calls are not queued for ToolCallReady.
                    part.CompleteArguments(null);
                }
                GiveResult(part, held);
            }
        }
        // A result whose call can no longer be found is discarded here without raising
        // ToolResultDropped.
        _resultsAwaitingArguments.Clear();

        // With no message, CurrentRun, the usage baselines and the stream total are left as they
        // were.
        if (message is null)
        {
            return;
        }

        // Only a run that is still open is cancelled or failed along with the message.
        var run = CurrentRun;
        if (run?.Status is BitAiAgentRunStatus.Running or BitAiAgentRunStatus.WaitingForInput)
        {
            if (status is BitAiMessageStatus.Cancelled or BitAiMessageStatus.Failed)
            {
                // A Complete status leaves the run open. Only Cancelled and Failed are mapped onto
                // the run.
                run.SetStatus(status is BitAiMessageStatus.Cancelled
                    ? BitAiAgentRunStatus.Cancelled
                    : BitAiAgentRunStatus.Failed);
            }
        }

        // For example, if StartedAt is t and the first content arrives at t+350 ms,
        // TimeToFirstToken is 350 ms. It is null if no content arrived or BeginGeneration was not
        // called.
        message.MergeMetadata(new BitAiGenerationMetadata
        {
            CompletedAt = DateTimeOffset.UtcNow,
            TimeToFirstToken = _firstTokenAt is { } first && _startedAt is { } start ? first - start : null
        });
        Current = null;
        CurrentRun = null;
        // The ended stream's running totals must not leak into the next one.
        BeginStream();
    }

    /// <summary>
    /// Looks up the event's message id first. If the id is missing or unknown, it falls back to
    /// Current and creates an assistant message when there is none. An unknown id is therefore
    /// ignored while Current is set.
    /// </summary>
    private BitAiMessage? Target(BitAiEvent evt)
    {
        if (evt.MessageId is { } messageId && _conversation.FindMessage(messageId) is { } message)
        {
            return message;
        }
        return Current ??= _conversation.AddMessage(new BitAiMessage(BitAiRole.Assistant, evt.MessageId));
    }

    /// <summary>
    /// Moves a default or Pending message to Streaming, clears any status text, and stamps the
    /// first-token time once per generation.
    /// </summary>
    private BitAiMessage? EnsureStreaming(BitAiEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return null;
        }
        if (message.Status == default || message.Status == BitAiMessageStatus.Pending)
        {
            message.SetStatus(BitAiMessageStatus.Streaming);
        }
        if (message.StatusText is not null)
        {
            message.SetStatusText(null);
        }
        _firstTokenAt ??= DateTimeOffset.UtcNow;
        return message;
    }

    /// <summary>
    /// Answer content closes reasoning that is still streaming. Reasoning deltas and part starts
    /// use EnsureStreaming instead, so reasoning stays open for them.
    /// </summary>
    private BitAiMessage? EnsureAnswering(BitAiEvent evt)
    {
        var message = EnsureStreaming(evt);
        if (message is null)
        {
            return null;
        }
        EndReasoning(message);
        return message;
    }

    /// <summary>
    /// Every streaming reasoning part is completed, not only the last one.
    /// </summary>
    private static void EndReasoning(BitAiMessage message)
    {
        var parts = message.Parts;
        for (var i = 0; i < parts.Count; i++)
        {
            if (parts[i] is BitAiReasoningPart { IsStreaming: true } reasoning)
            {
                reasoning.Complete();
            }
        }
    }

    /// <summary>
    /// Searches Current first, then every message from newest to oldest. The first match wins.
    /// </summary>
    private BitAiToolCallPart? FindToolCall(string toolCallId)
    {
        if (Current?.FindToolCall(toolCallId) is { } part)
        {
            return part;
        }
        for (var i = _conversation.Messages.Count - 1; i >= 0; i--)
        {
            if (_conversation.Messages[i].FindToolCall(toolCallId) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private void OnMessageStarted(BitAiMessageStartedEvent evt)
    {
        // Switches Current to an existing message with that id. If Current is set and the id is
        // unknown, events keep going to Current and no message is added for the new id.
        if (evt.MessageId is { } messageId
            && Current?.MessageId != messageId
            && _conversation.FindMessage(messageId) is { } existing)
        {
            Current = existing;
        }
        else if (Current is null)
        {
            // Unlike Target, this path uses the role from the event.
            Current = _conversation.AddMessage(new BitAiMessage(evt.Role, evt.MessageId));
        }
        // Set unconditionally, so starting an already finished message puts it back into
        // Streaming.
        Current.SetStatus(BitAiMessageStatus.Streaming);
    }

    private void OnTextDelta(BitAiTextDeltaEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        // With a part id the part is found or added. Without one, deltas go to the single open
        // part under the "text" key.
        var part = evt.PartId is { } partId
            ? message.FindPart<BitAiTextPart>(partId) ?? message.AddPart(new BitAiTextPart((string?)null, partId))
            : message.GetOrCreateOpenPart("text", () => new BitAiTextPart());
        part.Append(evt.Delta);
    }

    private void OnReasoningDelta(BitAiReasoningDeltaEvent evt)
    {
        var message = EnsureStreaming(evt);
        if (message is null)
        {
            return;
        }
        var part = evt.PartId is { } partId
            ? message.FindPart<BitAiReasoningPart>(partId) ?? message.AddPart(new BitAiReasoningPart((string?)null, partId))
            : message.GetOrCreateOpenPart("reasoning", () => new BitAiReasoningPart());
        // The signature is replaced only when present, so later deltas without one keep the
        // earlier signature.
        if (evt.Signature is not null)
        {
            part.Signature = evt.Signature;
        }
        part.Append(evt.Delta);
    }

    private void OnPartStarted(BitAiPartStartedEvent evt)
    {
        var message = EnsureStreaming(evt);
        if (message is null)
        {
            return;
        }
        // A repeated start for an existing part id is ignored entirely, including the reasoning
        // close.
        if (evt.PartId is { } partId && message.FindPart(partId) is not null)
        {
            return;
        }
        // Unknown kinds, including plain "text", become text parts.
        BitAiMessagePart part = evt.Kind switch
        {
            "reasoning" => new BitAiReasoningPart((string?)null, evt.PartId),
            "markdown" => new BitAiMarkdownPart(null, evt.PartId),
            "code" => new BitAiCodePart(null, Attribute(evt, "language"), evt.PartId),
            "structured-data" => new BitAiStructuredDataPart(Attribute(evt, "schema"), evt.PartId),
            "sources" => new BitAiSourcesPart(evt.PartId),
            _ => new BitAiTextPart((string?)null, evt.PartId),
        };
        if (part is BitAiCodePart code)
        {
            code.FileName = Attribute(evt, "fileName");
        }
        // Starting any non-reasoning part ends the reasoning phase.
        if (part is not BitAiReasoningPart)
        {
            EndReasoning(message);
        }
        message.AddPart(part);
    }

    /// <summary>
    /// Returns null for missing attributes, a missing key or a null value. Non-string values are
    /// converted with ToString.
    /// </summary>
    private static string? Attribute(BitAiPartStartedEvent evt, string name)
    {
        if (evt.Attributes is null || !evt.Attributes.TryGetValue(name, out var value))
        {
            return null;
        }
        return value?.ToString();
    }

    private void OnPartCompleted(BitAiPartCompletedEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        // Without a part id the last part is completed. Part types not listed below are left as
        // they are.
        var part = evt.PartId is { } partId ? message.FindPart(partId) : message.Parts.LastOrDefault();
        switch (part)
        {
            case BitAiReasoningPart reasoning:
                reasoning.Complete();
                break;
            case BitAiTextPart text:
                text.Complete();
                break;
            case BitAiStructuredDataPart structured:
                structured.Complete(null);
                break;
            case BitAiGenerativeUiPart generativeUi:
                generativeUi.Complete();
                break;
        }
    }

    private void OnImage(BitAiImageEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        // Each image event adds a new part. The part id is not checked for duplicates.
        message.AddPart(new BitAiImagePart(evt.Url, evt.PartId) { Alt = evt.Alt, Width = evt.Width, Height = evt.Height });
    }

    private void OnFile(BitAiFileEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        // Uses Target rather than EnsureAnswering, so a file does not change the status or the
        // first-token stamp, though it still closes reasoning.
        EndReasoning(message);
        message.AddPart(new BitAiFilePart(evt.Attachment, evt.PartId));
    }

    private void OnToolCallStarted(BitAiToolCallStartedEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        // A call id already present in any message is ignored, so a repeated start adds nothing.
        if (FindToolCall(evt.ToolCallId) is not null)
        {
            return;
        }
        var part = message.AddPart(new BitAiToolCallPart(evt.ToolCallId, evt.ToolName, null) { Definition = evt.Definition });
        // The call is linked to the current run's step only while that step is Running.
        if (CurrentRun?.CurrentStep is { Status: BitAiAgentStepStatus.Running } step)
        {
            step.AddToolCall(evt.ToolCallId);
        }
        // Arguments sent with the start complete the call at once. Any early result is attached
        // and the call is queued as ready.
        if (evt.Arguments is { } arguments)
        {
            part.CompleteArguments(arguments);
            GiveHeldResult(part);
            (_readyCalls ??= new()).Add(part);
            return;
        }
        // The call is known now; its result waits for the arguments instead of the deadline.
        if (_heldResults.Remove(evt.ToolCallId, out var held))
        {
            _resultsAwaitingArguments[evt.ToolCallId] = held;
            // Moving the result out of _heldResults changes the earliest deadline, so the timer is
            // re-armed.
            ScheduleHeldResultsTimer();
        }
    }

    private void OnToolCallCompleted(BitAiToolCallCompletedEvent evt)
    {
        var part = FindToolCall(evt.ToolCallId);
        // Unknown calls and calls that no longer report IsStreaming are skipped, so the call is
        // not queued a second time.
        if (part is null || !part.IsStreaming)
        {
            return;
        }
        part.CompleteArguments(evt.Arguments);
        GiveHeldResult(part);
        (_readyCalls ??= new()).Add(part);
    }

    private void OnToolResult(BitAiToolResultEvent evt)
    {
        var part = FindToolCall(evt.ToolCallId);
        if (part is not null)
        {
            // Citations go to the call's own message, or otherwise to the event's target.
            var result = new HeldToolResult(evt, part.Message ?? FindTarget(evt), _time.GetTimestamp(), ToolResultHoldTime);
            if (part.IsStreaming)
            {
                // A later result for the same id replaces the earlier one.
                _resultsAwaitingArguments[evt.ToolCallId] = result;
                return;
            }
            GiveResult(part, result);
            return;
        }
        // No call is known yet, so the result is held with a deadline and replaces any earlier
        // held result for the same id.
        _heldResults[evt.ToolCallId] = new HeldToolResult(evt, FindTarget(evt), _time.GetTimestamp(), ToolResultHoldTime);
        // Checked right away, so with a zero hold time the new result is dropped in this same
        // event.
        DropExpiredResults();
        ScheduleHeldResultsTimer();
    }

    /// <summary>
    /// Unlike Target, this never creates a message and may return null. With null, citations and
    /// the orphan error part are skipped.
    /// </summary>
    private BitAiMessage? FindTarget(BitAiEvent evt)
    {
        var message = evt.MessageId is { } messageId ? _conversation.FindMessage(messageId) : null;
        return message ?? Current;
    }

    private void GiveHeldResult(BitAiToolCallPart part)
    {
        // Results waiting for arguments are checked before deadline-bound ones, and at most one is
        // delivered.
        if (_resultsAwaitingArguments.Remove(part.ToolCallId, out var held)
            || _heldResults.Remove(part.ToolCallId, out held))
        {
            GiveResult(part, held);
            ScheduleHeldResultsTimer();
        }
    }

    private static void GiveResult(BitAiToolCallPart part, HeldToolResult result)
    {
        part.SetResult(result.Event.Outcome);
        AddCitations(result.Message, result.Event.Outcome);
    }

    /// <summary>
    /// Returns true when anything was dropped. Expired entries are collected first because the
    /// dictionary cannot change while it is enumerated. A result held at t with a 10 s hold time
    /// expires at t+10 s, since the check uses &gt;=.
    /// </summary>
    private bool DropExpiredResults()
    {
        if (_heldResults.Count == 0)
        {
            return false;
        }
        List<HeldToolResult>? expired = null;
        foreach (var held in _heldResults.Values)
        {
            if (_time.GetElapsedTime(held.HeldAt) >= held.HoldTime)
            {
                (expired ??= new()).Add(held);
            }
        }
        if (expired is null)
        {
            return false;
        }
        foreach (var held in expired)
        {
            _heldResults.Remove(held.Event.ToolCallId);
            var orphaned = new BitAiOrphanedToolResultException(held.Event.ToolCallId, held.Event.Outcome, held.HoldTime);
            // The error part goes on the message recorded when the result was held. Without one,
            // the drop is still reported.
            held.Message?.AddPart(new BitAiErrorPart(new BitAiError(orphaned.Message)
            {
                Code = "orphaned_tool_result",
                Kind = BitAiErrorKind.Tool,
                Exception = orphaned
            }, null));
            (_droppedResults ??= new()).Add(orphaned);
        }
        return true;
    }

    /// <summary>
    /// Arms a single one-shot timer for the earliest remaining deadline. Results that are already
    /// overdue give a zero due time, and waits that are too long are clamped.
    /// </summary>
    private void ScheduleHeldResultsTimer()
    {
        if (_heldResults.Count == 0)
        {
            _heldResultsTimer?.Dispose();
            _heldResultsTimer = null;
            return;
        }
        // For example, with 3 s left on one result and 7 s on another, the timer fires in 3 s and
        // then re-arms itself for the rest.
        var dueTime = _heldResults.Values.Min(h => h.HoldTime - _time.GetElapsedTime(h.HeldAt));
        if (dueTime < TimeSpan.Zero)
        {
            dueTime = TimeSpan.Zero;
        }
        else if (dueTime > MaxTimerDueTime)
        {
            dueTime = MaxTimerDueTime;
        }
        // The timer is created once, disarmed, with the processor as its state so the static
        // lambda captures nothing. Later calls only move its due time.
        _heldResultsTimer ??= _time.CreateTimer(
            static state => ((BitAiConversationStreamProcessor)state!).OnHeldResultsTimer(),
            this,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        _heldResultsTimer.Change(dueTime, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs on a timer thread. It reaps, re-arms and then raises outside the lock, like Apply.
    /// Exceptions from handlers are swallowed here.
    /// </summary>
    private void OnHeldResultsTimer()
    {
        try
        {
            List<BitAiToolCallPart>? ready;
            List<BitAiOrphanedToolResultException>? dropped;
            lock (_gate)
            {
                DropExpiredResults();
                ScheduleHeldResultsTimer();
                (ready, dropped) = TakePending();
            }
            Raise(ready, dropped);
        }
        catch
        {
            // A timer callback must not bring the process down.
        }
    }

    /// <summary>
    /// Hands off the queued lists and resets them, so each notification is raised exactly once.
    /// </summary>
    private (List<BitAiToolCallPart>? Ready, List<BitAiOrphanedToolResultException>? Dropped) TakePending()
    {
        var pending = (_readyCalls, _droppedResults);
        _readyCalls = null;
        _droppedResults = null;
        return pending;
    }

    /// <summary>
    /// Ready calls are raised before dropped results. A handler that throws stops the rest of the
    /// batch.
    /// </summary>
    private void Raise(List<BitAiToolCallPart>? ready, List<BitAiOrphanedToolResultException>? dropped)
    {
        if (ready is not null)
        {
            foreach (var part in ready)
            {
                ToolCallReady?.Invoke(part);
            }
        }
        if (dropped is not null)
        {
            foreach (var orphaned in dropped)
            {
                ToolResultDropped?.Invoke(orphaned);
            }
        }
    }

    private static void AddCitations(BitAiMessage? message, BitAiToolOutcome outcome)
    {
        if (message is null || outcome.Citations is not { Count: > 0 } citations)
        {
            return;
        }
        foreach (var citation in citations)
        {
            message.AddCitation(citation);
        }
    }

    /// <summary>
    /// Approval requests for unknown calls are ignored.
    /// </summary>
    private void OnApprovalRequested(BitAiToolApprovalRequestedEvent evt)
    {
        var part = FindToolCall(evt.ToolCallId);
        if (part is null)
        {
            return;
        }
        part.ApprovalReason = evt.Reason;
        part.AllowApproveAlways = evt.AllowApproveAlways;
        part.SetStatus(BitAiToolCallStatus.AwaitingApproval);
    }

    private void OnArtifactCreated(BitAiArtifactCreatedEvent evt)
    {
        var artifact = _conversation.GetOrAddArtifact(evt.ArtifactId, evt.Kind, evt.Title);
        // Artifact fields are overwritten only when the event supplies them.
        artifact.Language = evt.Language ?? artifact.Language;
        artifact.Url = evt.Url ?? artifact.Url;
        artifact.Metadata = evt.Metadata ?? artifact.Metadata;
        if (!artifact.IsStreaming)
        {
            // A created event for an artifact that is not streaming starts a new revision.
            artifact.BeginRevision();
        }
        if (evt.Content is not null)
        {
            // Inline content completes the revision at once.
            artifact.SetContent(evt.Content);
            artifact.Complete(null);
        }
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        EndReasoning(message);
        // Each message gets one part per artifact. The part keeps the version current when it was
        // added, and later create events do not update it.
        if (!message.PartsOf<BitAiArtifactPart>().Any(p => p.ArtifactId == evt.ArtifactId))
        {
            message.AddPart(new BitAiArtifactPart(evt.ArtifactId, null) { ArtifactVersion = artifact.Version });
        }
    }

    private void OnStructuredDelta(BitAiStructuredDataDeltaEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        var part = evt.PartId is { } partId
            ? message.FindPart<BitAiStructuredDataPart>(partId) ?? message.AddPart(new BitAiStructuredDataPart(evt.SchemaName, partId))
            : message.GetOrCreateOpenPart("structured-data", () => new BitAiStructuredDataPart(evt.SchemaName, (string?)null));
        // Fills in the schema name only for a part that lacks one.
        part.SchemaName ??= evt.SchemaName;
        part.Append(evt.JsonDelta);
    }

    private void OnStructured(BitAiStructuredDataEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        // Each complete value adds a new part. Nothing is merged with earlier parts.
        message.AddPart(new BitAiStructuredDataPart(evt.Value, evt.SchemaName, evt.PartId));
    }

    private void OnGenerativeUi(BitAiGenerativeUiEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        // Without a part id, each event adds a new part. The delta handler instead reuses the open
        // part.
        var part = evt.PartId is { } partId
            ? message.FindPart<BitAiGenerativeUiPart>(partId) ?? message.AddPart(new BitAiGenerativeUiPart(evt.ComponentName, partId))
            : message.AddPart(new BitAiGenerativeUiPart(evt.ComponentName, null));
        part.SetProps(evt.Props);
        // A partial event leaves the part open for more props.
        if (!evt.IsPartial)
        {
            part.Complete();
        }
    }

    private void OnGenerativeUiDelta(BitAiGenerativeUiDeltaEvent evt)
    {
        var message = EnsureAnswering(evt);
        if (message is null)
        {
            return;
        }
        var part = evt.PartId is { } partId
            ? message.FindPart<BitAiGenerativeUiPart>(partId) ?? message.AddPart(new BitAiGenerativeUiPart(evt.ComponentName, partId))
            : message.GetOrCreateOpenPart("generative-ui", () => new BitAiGenerativeUiPart(evt.ComponentName, null));
        part.AppendProps(evt.PropsDelta);
    }

    private void OnUsage(BitAiUsageUpdatedEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        // The event's usage is merged into the stream total, and the message shows its baseline
        // plus that total.
        message.MergeMetadata(new BitAiGenerationMetadata { Usage = RecordUsage(message, evt.Usage) });
    }

    private void OnMetadata(BitAiMetadataEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        var metadata = evt.Metadata;
        // Empty usage does not touch the stream total and is merged into the metadata as sent.
        if (!metadata.Usage.IsEmpty)
        {
            metadata = metadata with { Usage = RecordUsage(message, metadata.Usage) };
        }
        message.MergeMetadata(metadata);
    }

    /// <summary>
    /// The stream total is merged with BitAiTokenUsage.Merge, then added to each key's baseline
    /// from before the stream. For example, a message that had 100 tokens, with stream totals of 40
    /// and then 60, shows 140 and then 160. The run is updated only when a CurrentRun exists.
    /// </summary>
    private BitAiTokenUsage RecordUsage(BitAiMessage message, BitAiTokenUsage streamUsage)
    {
        _streamUsage = BitAiTokenUsage.Merge(_streamUsage, streamUsage);
        if (CurrentRun is { } run)
        {
            run.SetUsage(UsageBefore(_runUsageBefore, run, run.Usage) + _streamUsage);
        }
        return UsageBefore(_messageUsageBefore, message, message.Metadata?.Usage ?? default) + _streamUsage;
    }

    private void OnRunStarted(BitAiAgentRunStartedEvent evt)
    {
        var run = _conversation.GetOrAddRun(evt.RunId);
        // Name and goal are overwritten only when the event supplies them.
        run.AgentName = evt.AgentName ?? run.AgentName;
        run.Goal = evt.Goal ?? run.Goal;
        run.SetStatus(BitAiAgentRunStatus.Running);
        CurrentRun = run;
        // The run is attached to the target message, which Target creates if needed.
        if (Target(evt) is { } message)
        {
            message.Run = run;
        }
    }

    private void OnStepStarted(BitAiAgentStepStartedEvent evt)
    {
        var run = _conversation.GetOrAddRun(evt.RunId);
        // A step start sets the run back to Running, for example after waiting for input. Unlike a
        // run start, it does not attach the run to a message.
        run.SetStatus(BitAiAgentRunStatus.Running);
        run.GetOrAddStep(evt.StepId, evt.Title).Start();
        CurrentRun = run;
    }

    private void OnStepCompleted(BitAiAgentStepCompletedEvent evt)
    {
        // An unknown step is created without a title before it is completed.
        _conversation.GetOrAddRun(evt.RunId).GetOrAddStep(evt.StepId, null).Complete(evt.Status, evt.Summary, evt.Error);
    }

    private void OnInputRequested(BitAiAgentInputRequestedEvent evt)
    {
        var run = _conversation.GetOrAddRun(evt.RunId);
        run.RequestInput(evt.Prompt, evt.Suggestions);
        // A run waiting for input counts as open in EndGeneration, so ending with Cancelled or
        // Failed also closes it.
        CurrentRun = run;
    }

    private void OnError(BitAiErrorEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        // A terminal error closes the parts and sets the error on the message and on the current
        // run. A non-terminal error only adds an inline error part.
        if (evt.IsTerminal)
        {
            message.CompleteOpenParts();
            message.SetError(evt.Error);
            CurrentRun?.SetError(evt.Error);
            return;
        }
        message.AddPart(new BitAiErrorPart(evt.Error, null));
    }

    private void OnMessageCompleted(BitAiMessageCompletedEvent evt)
    {
        var message = Target(evt);
        if (message is null)
        {
            return;
        }
        message.CompleteOpenParts();
        message.MergeMetadata(new BitAiGenerationMetadata { FinishReason = evt.FinishReason });
        // With a ToolCalls finish reason the status is left as it was, so a Pending or Streaming
        // message is not marked Complete.
        if (evt.FinishReason == BitAiFinishReason.ToolCalls)
        {
            return;
        }
        if (message.Status is BitAiMessageStatus.Pending or BitAiMessageStatus.Streaming)
        {
            message.SetStatus(BitAiMessageStatus.Complete);
        }
    }

    // The usage a key had when the stream first reported on it.
    internal static BitAiTokenUsage UsageBefore<T>(Dictionary<T, BitAiTokenUsage> before, T key, BitAiTokenUsage current)
        where T : notnull
    {
        // The first call for a key stores current as its baseline. Later calls return that stored
        // value whatever current is, which keeps stream totals from being counted twice.
        if (!before.TryGetValue(key, out var baseline))
        {
            before[key] = baseline = current;
        }
        return baseline;
    }

    /// <summary>
    /// HeldAt is a TimeProvider timestamp. HoldTime is copied when the result is held, so later
    /// changes to ToolResultHoldTime do not affect it.
    /// </summary>
    private sealed record HeldToolResult(BitAiToolResultEvent Event, BitAiMessage? Message, long HeldAt, TimeSpan HoldTime);
}
