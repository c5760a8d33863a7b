using System.Runtime.CompilerServices;

namespace Bit.BlazorUI;

/// <summary>
/// Observable state of an agent run — the single source of truth behind the canonical
/// <c>.bit-ai-agent-run</c> view (also usable headless as the state behind a custom UI).
/// Thread-safe: the agent loop writes while any number of renderers read; mutations notify
/// <see cref="Changed"/> on the calling thread (renderers marshal onto their own threads).
/// </summary>
public sealed class BitAiAgentRun
{
    private int _version;
    /// <summary>
    /// Replaced wholesale rather than mutated, so a reader holding the old array (Steps,
    /// CurrentStep, Progress) never sees a half-built plan.
    /// </summary>
    private volatile BitAiAgentStep[] _steps = [];
    /// <summary>
    /// Boxed so the usage value swaps as one reference write; readers get either the old or the new
    /// value, never a torn mix.
    /// </summary>
    private volatile StrongBox<BitAiTokenUsage> _usage = new StrongBox<BitAiTokenUsage>();

    public BitAiAgentRun(string? runId = null, string? agentName = null)
    {
        RunId = runId ?? BitAiId.NewRunId();
        AgentName = agentName;
        StartedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Unique run id.</summary>
    public string RunId { get; }

    /// <summary>Name of the agent driving this run.</summary>
    public string? AgentName { get; set; }

    /// <summary>The user's goal for this run.</summary>
    public string? Goal { get; set; }

    /// <summary>Lifecycle status of the run.</summary>
    public BitAiAgentRunStatus Status { get; private set; }

    /// <summary>The plan, in order.</summary>
    public IReadOnlyList<BitAiAgentStep> Steps => _steps;

    /// <summary>The step that is currently running or waiting on the user (if any).</summary>
    public BitAiAgentStep? CurrentStep =>
        Array.Find(_steps, s => s.Status == BitAiAgentStepStatus.Running)
        ?? Array.Find(_steps, s => s.Status == BitAiAgentStepStatus.Blocked);

    /// <summary>The question the agent is waiting on, when <see cref="Status"/> is
    /// <see cref="BitAiAgentRunStatus.WaitingForInput"/>.</summary>
    public string? PendingPrompt { get; private set; }

    /// <summary>Suggestions for answering <see cref="PendingPrompt"/>, when provided.</summary>
    public IReadOnlyList<string>? PendingSuggestions { get; private set; }

    /// <summary>When the run started.</summary>
    public DateTimeOffset StartedAt { get; private set; }

    /// <summary>When the run completed, failed, or was cancelled.</summary>
    public DateTimeOffset? CompletedAt { get; private set; }

    /// <summary>Wall time for the run so far.</summary>
    public TimeSpan Elapsed => (CompletedAt ?? DateTimeOffset.UtcNow) - StartedAt;

    /// <summary>Tokens consumed by model calls within this run (aggregated across the loop's turns).</summary>
    public BitAiTokenUsage Usage => _usage.Value!;

    /// <summary>Terminal failure, when <see cref="Status"/> is <see cref="BitAiAgentRunStatus.Failed"/> or
    /// <see cref="BitAiAgentRunStatus.Cancelled"/>.</summary>
    public BitAiError? Error { get; private set; }

    /// <summary>Number of finished steps.</summary>
    public int CompletedStepCount => System.Linq.Enumerable.Count(_steps, s => s.Status == BitAiAgentStepStatus.Completed);

    /// <summary>Overall progress 0–1 derived from the plan; <c>null</c> when there is no plan yet.</summary>
    public double? Progress
    {
        get
        {
            // Read the field once so the count and the divisor come from the same array; e.g. 2 of
            // 4 steps completed gives 0.5.
            var steps = _steps;
            return steps.Length == 0 ? null : (double)System.Linq.Enumerable.Count(steps, s => s.Status == BitAiAgentStepStatus.Completed) / steps.Length;
        }
    }

    /// <summary>Raised on the mutating thread after any change.</summary>
    public event Action<BitAiAgentRun>? Changed;

    /// <summary>Installs (or revises) the ordered plan from the model. Existing steps with the same id keep
    /// their state; new steps are appended; steps no longer in the plan are dropped; revisions keep the
    /// order the model gave.</summary>
    public void SetPlan(IReadOnlyList<BitAiAgentPlanStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var existing = new Dictionary<string, BitAiAgentStep>(StringComparer.Ordinal);
        foreach (var s in _steps)
        {
            // TryAdd keeps the first step when the current array holds a duplicate id, so a
            // duplicate cannot throw here.
            existing.TryAdd(s.StepId, s);
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<BitAiAgentStep>(steps.Count);
        foreach (var plan in steps)
        {
            // A repeated id in the model's plan is dropped; the first occurrence wins its
            // position.
            if (!seen.Add(plan.StepId))
            {
                continue;
            }
            // Remove, not lookup, so whatever remains in existing afterwards is exactly the set of
            // dropped steps.
            if (existing.Remove(plan.StepId, out var step))
            {
                step.Title = plan.Title;
                // A null detail in a revision keeps the old detail rather than erasing it.
                step.Detail = plan.Detail ?? step.Detail;
                ordered.Add(step);
            }
            else
            {
                step = new BitAiAgentStep(plan.StepId, plan.Title) { Detail = plan.Detail };
                step.Changed += OnStepChanged;
                ordered.Add(step);
            }
        }
        // Publish the new order before unhooking the dropped steps.
        _steps = ordered.ToArray();
        foreach (var removed in existing.Values)
        {
            removed.Changed -= OnStepChanged;
        }
        // Only the first plan moves an idle run to Planning; later revisions leave any other
        // status alone.
        if (Status == BitAiAgentRunStatus.Idle)
        {
            Status = BitAiAgentRunStatus.Planning;
        }
        Touch();
    }

    /// <summary>Finds a step by id, adding it (appended to the plan) when new — for progress the model adds
    /// mid-flight.</summary>
    public BitAiAgentStep GetOrAddStep(string stepId, string? title = null)
    {
        // Ordinal comparison, matching the dictionary SetPlan uses.
        var existing = Array.Find(_steps, s => s.StepId == stepId);
        if (existing != null)
        {
            if (title != null)
            {
                existing.Title = title;
            }
            return existing;
        }
        var step = new BitAiAgentStep(stepId, title ?? stepId);
        step.Changed += OnStepChanged;
        // Copy-and-swap append; two concurrent adds can race here and one of the two appends can
        // be lost, since the swap is not compare-and-exchange.
        _steps = [.. _steps, step];
        Touch();
        return step;
    }

    /// <summary>Sets the run status, stamping <see cref="CompletedAt"/> on a terminal status and skipping any
    /// unfinished steps when the run fails or is cancelled.</summary>
    public void SetStatus(BitAiAgentRunStatus status)
    {
        // Setting the same status again raises no notification.
        if (Status == status)
        {
            return;
        }
        Status = status;
        if (status is BitAiAgentRunStatus.Completed or BitAiAgentRunStatus.Failed or BitAiAgentRunStatus.Cancelled)
        {
            // ??= keeps the first terminal time if status later moves between terminal values.
            CompletedAt ??= DateTimeOffset.UtcNow;
            PendingPrompt = null;
            PendingSuggestions = null;
        }
        if (status is BitAiAgentRunStatus.Failed or BitAiAgentRunStatus.Cancelled)
        {
            foreach (var step in _steps)
            {
                if (step.Status is BitAiAgentStepStatus.Pending or BitAiAgentStepStatus.Running or BitAiAgentStepStatus.Blocked)
                {
                    // Each skipped step raises its own Changed, which re-enters Touch on this run
                    // before the run's final Touch.
                    step.Complete(BitAiAgentStepStatus.Skipped);
                }
            }
        }
        Touch();
    }

    /// <summary>Puts the run in <see cref="BitAiAgentRunStatus.WaitingForInput"/> with a question for the
    /// user, blocking any running step until <see cref="ResolveInput"/>.</summary>
    public void RequestInput(string prompt, IReadOnlyList<string>? suggestions = null)
    {
        PendingPrompt = prompt;
        PendingSuggestions = suggestions;
        // Set unconditionally, even from a terminal status.
        Status = BitAiAgentRunStatus.WaitingForInput;
        foreach (var step in _steps)
        {
            if (step.Status == BitAiAgentStepStatus.Running)
            {
                step.Block();
            }
        }
        Touch();
    }

    /// <summary>Clears the pending question and resumes a blocked step.</summary>
    public void ResolveInput()
    {
        PendingPrompt = null;
        PendingSuggestions = null;
        if (Status == BitAiAgentRunStatus.WaitingForInput)
        {
            // Only a run that was waiting returns to Running; any other status is kept while
            // blocked steps still resume.
            Status = BitAiAgentRunStatus.Running;
        }
        foreach (var step in _steps)
        {
            if (step.Status == BitAiAgentStepStatus.Blocked)
            {
                step.Start();
            }
        }
        Touch();
    }

    internal void SetUsage(BitAiTokenUsage usage)
    {
        _usage = new StrongBox<BitAiTokenUsage>(usage);
        Touch();
    }

    /// <summary>Records the failure that ended the run and marks it <see cref="BitAiAgentRunStatus.Failed"/>
    /// (or <see cref="BitAiAgentRunStatus.Cancelled"/> when the error kind is <see cref="BitAiErrorKind.Cancelled"/>).</summary>
    public void SetError(BitAiError error)
    {
        Error = error;
        // A cancellation reported as an error lands in Cancelled, not Failed, and Error is set
        // before the status change notifies.
        SetStatus(error.Kind == BitAiErrorKind.Cancelled ? BitAiAgentRunStatus.Cancelled : BitAiAgentRunStatus.Failed);
    }

    private void OnStepChanged(BitAiAgentStep _) => Touch();

    /// <summary>
    /// Overwrites the run's observable state from a persisted snapshot (durable text). Keeps the same instance
    /// (same <see cref="RunId"/>) so references held by renderers stay valid, re-attaches nested change
    /// notifications, and raises <see cref="Changed"/> so the durable view resumes observing it.
    /// </summary>
    internal void RestoreState(
        BitAiAgentRunStatus status, string? goal, string? pendingPrompt, IReadOnlyList<string>? pendingSuggestions,
        DateTimeOffset startedAt, DateTimeOffset? completedAt, BitAiTokenUsage usage, BitAiError? error,
        IEnumerable<BitAiAgentStep> steps)
    {
        Status = status;
        Goal = goal;
        PendingPrompt = pendingPrompt;
        PendingSuggestions = pendingSuggestions;
        StartedAt = startedAt;
        CompletedAt = completedAt;
        _usage = new StrongBox<BitAiTokenUsage>(usage);
        Error = error;
        // Unhook the outgoing steps first so they can no longer notify this run after being
        // replaced.
        foreach (var old in _steps)
        {
            old.Changed -= OnStepChanged;
        }

        var list = new List<BitAiAgentStep>();
        foreach (var step in steps)
        {
            // Incoming steps are attached as given, with no duplicate-id filtering unlike SetPlan.
            step.Changed += OnStepChanged;
            list.Add(step);
        }
        _steps = list.ToArray();
        Touch();
    }

    private void Touch()
    {
        // The counter changes on every notification, so observers can tell two states apart by
        // version.
        Interlocked.Increment(ref _version);
        Changed?.Invoke(this);
    }
}
