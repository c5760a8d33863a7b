using System.Text;
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// A tool-call part: a single tool invocation made by the model. Carries its arguments (both partial while
/// streaming and final), execution status, optional approval decision, live progress, and final result.
/// </summary>
/// <remarks>
/// <para>
/// Components reading the conversation are notified via <see cref="BitAiMessagePart.Changed"/> whenever status,
/// arguments, progress, or result change.
/// </para>
/// <para>
/// Setters are not synchronized against each other; the runtime drives a single loop per turn, so concurrent
/// writes to the same part are not expected. <see cref="DisplayArguments"/> reads are thread-safe (guarded by
/// an internal lock against concurrent <see cref="AppendArguments"/> from a streaming source).
/// </para>
/// </remarks>
public sealed class BitAiToolCallPart : BitAiMessagePart, IBitAiStreamablePart
{
    /// <summary>
    /// Cloned so the element outlives the parsed document and can be shared by every part as the
    /// fallback argument object.
    /// </summary>
    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Guarded by _gate in every access, because a streaming source may append while the UI thread
    /// reads.
    /// </summary>
    private readonly StringBuilder _rawArguments = new(128);
    private readonly object _gate = new();
    private JsonElement? _arguments;
    private JsonElement? _partialArguments;
    /// <summary>
    /// Starts true so the first DisplayArguments read parses even when nothing has been appended.
    /// </summary>
    private bool _partialArgumentsStale = true;

    /// <summary>
    /// Initializes a new tool-call part.
    /// </summary>
    /// <param name="toolCallId">The provider-assigned identifier for this invocation; correlates request, approval, and result.</param>
    /// <param name="toolName">The registered name of the tool (matches <see cref="BitAiToolDefinition.Name"/>).</param>
    /// <param name="partId">An optional explicit part id. The default constructor assigns one automatically.</param>
    public BitAiToolCallPart(string toolCallId, string toolName, string? partId = null) : base(partId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);

        ToolCallId = toolCallId;
        ToolName = toolName;
    }

    /// <inheritdoc />
    public override string Kind => "tool-call";

    /// <summary>The provider-assigned id for this invocation. Used to correlate streaming, approval, and result events.</summary>
    public string ToolCallId { get; }

    /// <summary>The registered name of the tool being invoked.</summary>
    public string ToolName { get; }

    /// <summary>
    /// The resolved <see cref="BitAiToolDefinition"/> from <see cref="BitAiToolRegistry"/>, populated when the
    /// runtime sees this call. Lets UI components display the tool's <c>Title</c>, <c>Description</c>, and
    /// <c>Risk</c> without a separate registry lookup. <c>null</c> when the tool name is unknown to the registry.
    /// </summary>
    public BitAiToolDefinition? Definition { get; set; }

    /// <summary>The current lifecycle status of this tool call. Updated by the runtime; observers are notified via <see cref="BitAiMessagePart.Changed"/>.</summary>
    public BitAiToolCallStatus Status { get; private set; }

    /// <summary>Whether this tool call is still accumulating streamed argument JSON and no final argument object is available.</summary>
    public bool IsStreaming => Status == BitAiToolCallStatus.Streaming;

    /// <summary>The raw streamed argument JSON accumulated so far. Grows as <see cref="AppendArguments"/> is called.</summary>
    public string RawArguments
    {
        get
        {
            lock (_gate)
            {
                return _rawArguments.ToString();
            }
        }
    }

    /// <summary>The final argument object once <see cref="CompleteArguments"/> has been called; <c>null</c> while still streaming.</summary>
    public JsonElement? Arguments
    {
        get
        {
            lock (_gate)
            {
                return _arguments;
            }
        }
    }

    /// <summary>
    /// Whether an <see cref="BitAiApprovalDecision.ApprovedAlways"/> decision is honoured for this call.
    /// When <c>false</c>, <see cref="SetApproval"/> downgrades it to <see cref="BitAiApprovalDecision.Approved"/>. Defaults to <c>true</c>.
    /// </summary>
    public bool AllowApproveAlways { get; set; } = true;

    /// <summary>The recorded human approval decision.</summary>
    public BitAiApprovalDecision Approval { get; private set; }

    /// <summary>
    /// The free-form reason the approver supplied with their <see cref="BitAiApprovalDecision"/>. Recorded
    /// for inclusion in the next run's tool-result message and audit logs. Null if the approver did not
    /// supply one (the common case for a plain Approve/Reject button).
    /// </summary>
    public string? ApprovalReason { get; set; }

    /// <summary>In-flight progress reported by the tool via the runtime's <c>IProgress&lt;BitAiToolProgress&gt;</c>, or <c>null</c> when none has been reported.</summary>
    public BitAiToolProgress? Progress { get; private set; }

    /// <summary>The terminal tool outcome once <see cref="SetResult"/> has been called; <c>null</c> while still pending or running.</summary>
    public BitAiToolOutcome? Result { get; private set; }

    /// <summary>The instant when the tool began running; <c>null</c> when the approval gate rejected the call before execution. Drives live elapsed display in the UI card.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>The instant when the runtime recorded the terminal outcome; <c>null</c> while still pending.</summary>
    public DateTimeOffset? CompletedAt { get; private set; }

    /// <summary>
    /// The total wall-clock duration of the tool execution. Reads <see cref="BitAiToolOutcome.Duration"/>;
    /// falls back to <c>CompletedAt - StartedAt</c> when no outcome has been recorded yet. <c>null</c> when
    /// neither is available.
    /// </summary>
    public TimeSpan? Duration => Result?.Duration ?? (StartedAt is { } started && CompletedAt is { } completed ? completed - started : null);

    /// <summary>
    /// The arguments to render in <see cref="BitAiToolCallCard"/>: the final parsed object when complete,
    /// otherwise a best-effort partial parse of the streamed prefix. Null when nothing useful has been collected.
    /// </summary>
    public JsonElement? DisplayArguments
    {
        get
        {
            lock (_gate)
            {
                // Once final arguments exist they always win, and the partial parse is never
                // consulted again.
                if (_arguments is { } finalArgs)
                {
                    return finalArgs;
                }

                // Reparses only after an append or restore marks the cache stale, so repeated
                // renders between deltas reuse one parse instead of reparsing the whole prefix.
                if (_partialArgumentsStale)
                {
                    _partialArguments = BitAiPartialJson.TryParse(_rawArguments.ToString());
                    _partialArgumentsStale = false;
                }
                return _partialArguments;
            }
        }
    }

    /// <summary>Appends a fragment of streamed raw argument JSON and raises <see cref="BitAiMessagePart.Changed"/>. Ignored on null or empty input.</summary>
    /// <param name="delta">The next JSON fragment as emitted by the provider. May be empty or null (no-op).</param>
    public void AppendArguments(string? delta)
    {
        // Empty fragments are dropped before locking, so no Changed event fires and the cached
        // partial parse stays valid.
        if (string.IsNullOrEmpty(delta))
        {
            return;
        }

        lock (_gate)
        {
            _rawArguments.Append(delta);
            // Any new text invalidates the cached partial parse; the next DisplayArguments read
            // rebuilds it.
            _partialArgumentsStale = true;
        }
        // Raised outside the lock so handlers that read RawArguments or DisplayArguments cannot
        // deadlock or hold the gate.
        NotifyChanged();
    }

    /// <summary>
    /// Marks argument streaming as finished. If <paramref name="arguments"/> is supplied it becomes the canonical
    /// argument object; otherwise the accumulated raw string is parsed (falling back to an empty object).
    /// </summary>
    /// <param name="arguments">An optional canonical, fully-parsed argument object. When <c>null</c>, the runtime parses the accumulated raw JSON.</param>
    /// <remarks>
    /// The gate covers both the parse and the conditional seed of <c>_rawArguments</c>, so a concurrent
    /// <see cref="AppendArguments"/> cannot interleave between them.
    /// </remarks>
    public void CompleteArguments(JsonElement? arguments = null)
    {
        lock (_gate)
        {
            // Precedence is supplied object, then a complete parse of the raw text, then {}. So
            // Arguments is never null after this call, even for empty or malformed input.
            _arguments = arguments ?? BitAiPartialJson.TryParseComplete(_rawArguments.ToString()) ?? EmptyObject;
            // Raw text is seeded from the supplied object only when nothing was streamed. Streamed
            // text is kept as received even if the supplied object differs.
            if (arguments is { } supplied && _rawArguments.Length == 0)
            {
                _rawArguments.Append(supplied.GetRawText());
            }
        }

        // Only Streaming advances to Pending. A call already Running or finished keeps its status
        // when arguments complete late.
        if (Status == BitAiToolCallStatus.Streaming)
        {
            Status = BitAiToolCallStatus.Pending;
        }

        NotifyChanged();
    }

    /// <summary>Sets the lifecycle status. Raises <see cref="BitAiMessagePart.Changed"/> only when the value actually changes; starts the duration clock on <see cref="BitAiToolCallStatus.Running"/>.</summary>
    /// <param name="status">The new status. Equal-status calls are dropped (no event, no timestamp move).</param>
    /// <remarks>
    /// This method trusts the runtime to drive a legal sequence
    /// (<c>Streaming → Pending → Running → Completed/Failed</c>, or any state <c>→ Cancelled</c>).
    /// </remarks>
    public void SetStatus(BitAiToolCallStatus status)
    {
        // Equal status is a no-op, so a repeated Running does not raise Changed.
        if (Status == status)
        {
            return;
        }

        Status = status;
        if (status == BitAiToolCallStatus.Running)
        {
            // ??= keeps the first start time, so leaving Running and returning does not reset the
            // elapsed clock.
            StartedAt ??= DateTimeOffset.UtcNow;
        }
        NotifyChanged();
    }

    /// <summary>
    /// Records a human approval decision and updates <see cref="Status"/> accordingly:
    /// rejection moves to <see cref="BitAiToolCallStatus.Rejected"/>, both approve variants clear the status
    /// back to <see cref="BitAiToolCallStatus.Pending"/> so the executor can proceed.
    /// </summary>
    /// <param name="decision">The approver's decision. <see cref="BitAiApprovalDecision.ApprovedAlways"/> is downgraded to <see cref="BitAiApprovalDecision.Approved"/> when <see cref="AllowApproveAlways"/> is <c>false</c>.</param>
    /// <remarks>
    /// Decisions overwrite freely: a human re-deciding mid-pending-approval takes effect.
    /// </remarks>
    public void SetApproval(BitAiApprovalDecision decision)
    {
        // The downgrade is applied before storing, so Approval never holds ApprovedAlways while
        // AllowApproveAlways is false.
        if (decision == BitAiApprovalDecision.ApprovedAlways && !AllowApproveAlways)
        {
            decision = BitAiApprovalDecision.Approved;
        }

        Approval = decision;
        // Any other decision value leaves Status untouched but still records Approval and raises
        // Changed. Approve returns to Pending even from Rejected, so a later decision overrides an
        // earlier rejection.
        Status = decision switch
        {
            BitAiApprovalDecision.Rejected => BitAiToolCallStatus.Rejected,
            BitAiApprovalDecision.Approved or BitAiApprovalDecision.ApprovedAlways => BitAiToolCallStatus.Pending,
            _ => Status,
        };
        NotifyChanged();
    }

    /// <summary>Stores the latest progress snapshot and raises <see cref="BitAiMessagePart.Changed"/> so cards redraw the progress label.</summary>
    /// <param name="progress">The progress snapshot reported by the executing tool via <c>IProgress&lt;BitAiToolProgress&gt;</c>.</param>
    public void SetProgress(BitAiToolProgress progress)
    {
        Progress = progress;
        NotifyChanged();
    }

    /// <summary>Records the terminal tool outcome and moves the call to <see cref="BitAiToolCallStatus.Completed"/> or <see cref="BitAiToolCallStatus.Failed"/>.</summary>
    /// <param name="outcome">The outcome from executing the tool. <see cref="BitAiToolOutcome.IsSuccess"/> drives the terminal status.</param>
    /// <exception cref="ArgumentNullException"><paramref name="outcome"/> is <c>null</c>.</exception>
    public void SetResult(BitAiToolOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        Result = outcome;
        // The completion time is stamped here, not taken from the outcome. Duration still prefers
        // the outcome's own Duration when present.
        CompletedAt = DateTimeOffset.UtcNow;
        Status = outcome.IsSuccess ? BitAiToolCallStatus.Completed : BitAiToolCallStatus.Failed;
        // Progress is cleared so a finished card stops showing the last in-flight label.
        Progress = null;
        NotifyChanged();
    }

    /// <summary>
    /// Used when rebuilding from a snapshot. It writes every field directly and bypasses the status
    /// rules and timestamp stamping of the public setters.
    /// </summary>
    internal void RestoreState(
        JsonElement? arguments,
        string? rawArguments,
        BitAiToolCallStatus status,
        BitAiApprovalDecision approval,
        BitAiToolOutcome? result,
        DateTimeOffset? startedAt,
        DateTimeOffset? completedAt)
    {
        lock (_gate)
        {
            _arguments = arguments;
            _rawArguments.Clear();
            // With no saved raw text, the raw text falls back to the final arguments' JSON, then
            // to an empty string, so RawArguments is never null.
            _rawArguments.Append(rawArguments ?? arguments?.GetRawText() ?? string.Empty);
            // Marked stale so DisplayArguments reparses the restored text rather than returning a
            // partial parse from before the restore.
            _partialArgumentsStale = true;
        }

        Status = status;
        Approval = approval;
        Result = result;
        StartedAt = startedAt;
        CompletedAt = completedAt;
        NotifyChanged();
    }
}
