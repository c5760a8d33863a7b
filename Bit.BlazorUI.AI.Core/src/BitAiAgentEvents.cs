using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

/// <summary>
/// The canonical lifecycle of one <see cref="IBitAiAgent"/> run (contract Specification-v2 §28.2).
/// Every agent — built-in or external — emits these in a stable order on the same stream as
/// <see cref="BitAiConversationTurnEvent"/>, so an Agent Panel is just another consumer of
/// <c>BitAiChatEvents</c>. Streaming text still travels as <see cref="BitAiPartDeltaEvent"/> and
/// transient progress as <see cref="BitAiStatusEvent"/>; these events add no new streaming channel.
/// </summary>
public sealed record BitAiAgentRunStartedEvent : BitAiEvent
{
    /// <summary>
    /// Binds the run's identity (contract Specification-v2 §28.2). The remaining members stay
    /// settable via <c>init</c> so a caller can still populate <see cref="AgentName"/> or
    /// <see cref="Goal"/> by assignment.
    /// </summary>
    public BitAiAgentRunStartedEvent(string runId)
    {
        // All the agent events reject whitespace-only run ids because RunId is what ties later
        // events back to this run, and a blank id would match nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        // RunId has no setter, so a with-expression on this record keeps the same run identity
        // while AgentName or Goal are changed.
        RunId = runId;
    }

    /// <summary>Stable identifier of the run; correlates every subsequent event of the same run.</summary>
    public string RunId { get; }

    /// <summary>Display name of the agent driving the run (e.g. for a panel header or audit line).</summary>
    public string? AgentName { get; init; }

    /// <summary>The user-supplied goal that started the run; may differ from <c>BitAiMessage.Text</c> for tasks.</summary>
    public string? Goal { get; init; }

    /// <summary>The frozen, documented lifecycle discriminator for a run-started event.</summary>
    public override string Type => "agent.run.started";
}

/// <summary>
/// An ordered list of the steps an <see cref="IBitAiAgent"/> intends to take (contract
/// Specification-v2 §28.2). May be re-emitted as the plan evolves; consumers treat the latest as
/// authoritative.
/// </summary>
public sealed record BitAiAgentPlanEvent : BitAiEvent
{
    /// <summary>
    /// Binds the run and its ordered steps (contract Specification-v2 §28.2). Both are mandatory.
    /// </summary>
    public BitAiAgentPlanEvent(string runId, IReadOnlyList<BitAiAgentPlanStep> steps)
    {
        // An empty steps list is accepted, since only null is rejected, so a plan event can
        // legitimately report zero steps.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        // The list is stored as passed and not copied, so a caller holding a mutable list can
        // still change what Steps shows after the event is built.
        ArgumentNullException.ThrowIfNull(steps);
        RunId = runId;
        Steps = steps;
    }

    /// <summary>Stable identifier of the run this plan belongs to.</summary>
    public string RunId { get; }

    /// <summary>The ordered steps the agent intends to perform.</summary>
    public IReadOnlyList<BitAiAgentPlanStep> Steps { get; }

    /// <summary>The frozen, documented lifecycle discriminator for a plan event.</summary>
    public override string Type => "agent.plan";
}

/// <summary>
/// One intended step of a plan (contract Specification-v2 §28.2). Positional and immutable.
/// </summary>
/// <param name="StepId">Stable identifier of the step; correlates its step events and tool calls.</param>
/// <param name="Title">Short human-readable label, e.g. for a panel's step list.</param>
/// <param name="Detail">Richer description, or <see langword="null"/> when the title is sufficient.</param>
public readonly record struct BitAiAgentPlanStep(string StepId, string Title, string? Detail = null);

/// <summary>Emitted when an agent begins executing one step (contract Specification-v2 §28.2).</summary>
public sealed record BitAiAgentStepStartedEvent : BitAiEvent
{
    /// <summary>Binds the run and step identities (contract Specification-v2 §28.2).</summary>
    public BitAiAgentStepStartedEvent(string runId, string stepId, string? title = null)
    {
        // Both ids are required because a step is identified only by the pair; the same step id
        // under two runs refers to two different steps.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        RunId = runId;
        StepId = stepId;
        // Title can be null, in which case a consumer has to find the label in the matching plan
        // step, looked up by StepId.
        Title = title;
    }

    /// <summary>Stable identifier of the run this step belongs to.</summary>
    public string RunId { get; }

    /// <summary>Stable identifier of the step that started; correlates its <see cref="BitAiToolCallStartedEvent"/>s and completion.</summary>
    public string StepId { get; }

    /// <summary>Human-readable label of the step underway (mirrors the plan entry, or the agent's own wording).</summary>
    public string? Title { get; }

    /// <summary>The frozen, documented lifecycle discriminator for a step-started event.</summary>
    public override string Type => "agent.step.started";
}

/// <summary>Emitted when an agent finishes one step (contract Specification-v2 §28.2).</summary>
public sealed record BitAiAgentStepCompletedEvent : BitAiEvent
{
    /// <summary>
    /// Binds the identities and outcome of the step (contract Specification-v2 §28.2).
    /// <see cref="Status"/> defaults to <see cref="BitAiAgentStepStatus.Completed"/>;
    /// failure/cancellation must be stated explicitly.
    /// </summary>
    public BitAiAgentStepCompletedEvent(string runId, string stepId, BitAiAgentStepStatus status = BitAiAgentStepStatus.Completed)
    {
        // The run id and step id checks match the step-started event, so a completion can always
        // be paired with its start by the same two ids.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        RunId = runId;
        StepId = stepId;
        // Status defaults to Completed, so a caller reporting a failure has to pass Failed
        // explicitly or the failure will be reported as a success. Error is an init property and
        // is not checked against Status here.
        Status = status;
    }

    /// <summary>Stable identifier of the run this step belongs to.</summary>
    public string RunId { get; }

    /// <summary>Stable identifier of the step that finished.</summary>
    public string StepId { get; }

    /// <summary>How the step ended.</summary>
    public BitAiAgentStepStatus Status { get; }

    /// <summary>Short human-readable summary of what the step did, or <see langword="null"/> when none is available.</summary>
    public string? Summary { get; init; }

    /// <summary>A categorised error when <see cref="Status"/> is <see cref="BitAiAgentStepStatus.Failed"/>, or <see langword="null"/> on success/cancel.</summary>
    public BitAiError? Error { get; init; }

    /// <summary>The frozen, documented lifecycle discriminator for a step-completed event.</summary>
    public override string Type => "agent.step.completed";
}

/// <summary>Emitted when an agent run finishes, however it ended (contract Specification-v2 §28.2).</summary>
public sealed record BitAiAgentRunCompletedEvent : BitAiEvent
{
    /// <summary>
    /// Binds the run identity and its final <see cref="Status"/> (contract
    /// Specification-v2 §28.2). <see cref="Status"/> defaults to
    /// <see cref="BitAiAgentRunStatus.Completed"/>, since a run that finished normally is the
    /// common success path; failure/cancellation must be stated explicitly.
    /// </summary>
    public BitAiAgentRunCompletedEvent(string runId, BitAiAgentRunStatus status = BitAiAgentRunStatus.Completed)
    {
        // A completion with a blank run id could not be matched to any started run, so it is
        // rejected at construction like the other run events.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        RunId = runId;
        // When no status argument is given, Status is Completed; failed or cancelled runs have to
        // pass their status explicitly.
        Status = status;
    }

    /// <summary>Stable identifier of the run that finished.</summary>
    public string RunId { get; }

    /// <summary>How the run ended (the default here is the common success path, not a guess).</summary>
    public BitAiAgentRunStatus Status { get; }

    /// <summary>The frozen, documented lifecycle discriminator for a run-completed event.</summary>
    public override string Type => "agent.run.completed";
}
