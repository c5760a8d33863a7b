using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// One step of an agent run plan. The model decides the steps through the <c>plan</c> and <c>progress</c>
/// tools; renderers observe the same instance via <see cref="BitAiAgentRun"/>.
/// </summary>
public sealed class BitAiAgentStep
{
    private int _version;
    /// <summary>
    /// Swapped whole through Volatile and CompareExchange, never modified in place, so ToolCallIds
    /// readers get a stable array.
    /// </summary>
    private string[] _toolCallIds = [];

    public BitAiAgentStep(string stepId, string title)
    {
        // The id must be usable as a key in the run's ordinal lookups, so blank ids are rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        ArgumentNullException.ThrowIfNull(title);
        StepId = stepId;
        Title = title;
    }

    /// <summary>Stable id within the run (the model's own step id).</summary>
    public string StepId { get; }

    /// <summary>Short title of the step.</summary>
    public string Title { get; internal set; }

    /// <summary>Optional longer detail shown under the title.</summary>
    public string? Detail { get; set; }

    /// <summary>Current status.</summary>
    public BitAiAgentStepStatus Status { get; private set; }

    /// <summary>Outcome summary once finished.</summary>
    public string? Summary { get; private set; }

    /// <summary>Error once failed (or skipped because of one).</summary>
    public BitAiError? Error { get; private set; }

    /// <summary>When the step started running.</summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>When the step finished.</summary>
    public DateTimeOffset? CompletedAt { get; private set; }

    /// <summary>Wall time for the step (<c>null</c> until started and finished).</summary>
    public TimeSpan? Duration =>
        StartedAt is { } s && CompletedAt is { } e ? e - s : null;

    /// <summary>The tool calls attributed to this step, in order — lets renderers show which calls ran on this
    /// step's behalf.</summary>
    public IReadOnlyList<string> ToolCallIds => Volatile.Read(ref _toolCallIds);

    /// <summary>Raised on the mutating thread after any change.</summary>
    public event Action<BitAiAgentStep>? Changed;

    /// <summary>Marks the step running (pending → running); start time is set on the first call.</summary>
    public void Start()
    {
        // No transition check: this also resumes a blocked step or restarts a finished one.
        Status = BitAiAgentStepStatus.Running;
        // A resumed step keeps its original start time, so Duration covers the whole span
        // including time blocked.
        StartedAt ??= DateTimeOffset.UtcNow;
        Touch();
    }

    /// <summary>Attributes a tool call (by id, <see cref="BitAiToolCallContent.CallId"/>/<see cref="BitAiToolResultContent.CallId"/>)
    /// to this step, in the order calls run — populates <see cref="ToolCallIds"/> for renderers showing which
    /// calls ran on this step's behalf. Idempotent for the same id.</summary>
    public void AddToolCall(string toolCallId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        while (true)
        {
            var snapshot = Volatile.Read(ref _toolCallIds);
            // An id already present ends the call without a notification, making repeated adds
            // idempotent.
            if (System.Array.IndexOf(snapshot, toolCallId) >= 0)
            {
                return;
            }
            var updated = new string[snapshot.Length + 1];
            snapshot.CopyTo(updated, 0);
            updated[snapshot.Length] = toolCallId;
            // Retry when another thread swapped the array since the snapshot; the duplicate check
            // reruns against the fresh array.
            if (Interlocked.CompareExchange(ref _toolCallIds, updated, snapshot) == snapshot)
            {
                break;
            }
        }
        Touch();
    }

    /// <summary>Marks the step waiting on the user (used by the <c>askUser</c> pause).</summary>
    public void Block()
    {
        Status = BitAiAgentStepStatus.Blocked;
        Touch();
    }

    /// <summary>Finishes the step as <see cref="BitAiAgentStepStatus.Completed"/> / <see cref="BitAiAgentStepStatus.Failed"/>
    /// / <see cref="BitAiAgentStepStatus.Skipped"/> with an optional summary or error.</summary>
    public void Complete(BitAiAgentStepStatus status = BitAiAgentStepStatus.Completed, string? summary = null, BitAiError? error = null)
    {
        Status = status;
        // Null arguments keep previously recorded summary and error, so skipping a failed step
        // keeps its error.
        Summary = summary ?? Summary;
        Error = error ?? Error;
        // Always overwritten, so completing twice moves the finish time.
        CompletedAt = DateTimeOffset.UtcNow;
        Touch();
    }

    /// <summary>Overwrites the step's observable state from a persisted snapshot (durable text) and raises
    /// <see cref="Changed"/> so the owning run view re-renders.</summary>
    internal void RestoreState(
        BitAiAgentStepStatus status, string? summary, BitAiError? error, DateTimeOffset? startedAt, DateTimeOffset? completedAt,
        IEnumerable<string> toolCallIds)
    {
        Status = status;
        Summary = summary;
        Error = error;
        StartedAt = startedAt;
        CompletedAt = completedAt;
        // Materialized into a private array so later changes to the source sequence are not
        // observed.
        Volatile.Write(ref _toolCallIds, System.Linq.Enumerable.ToArray(toolCallIds));
        Touch();
    }

    private void Touch()
    {
        Interlocked.Increment(ref _version);
        Changed?.Invoke(this);
    }
}
