/*
 * An immutable record of one persisted agent-run step: its id, title, status, optional detail,
 * summary or error, start and end times, and tool call ids, with empty defaults for title and ids.
 */
using System;
using System.Collections.Generic;

namespace Bit.BlazorUI;

/// <summary>
/// Snapshot of one persisted step of an agent run.
/// </summary>
public sealed record BitAiAgentStepSnapshot
{
    public required string StepId { get; init; }

    public string Title { get; init; } = "";

    public string? Detail { get; init; }

    public BitAiAgentStepStatus Status { get; init; }

    public string? Summary { get; init; }

    public BitAiError? Error { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? CompletedAt { get; init; }

    public IReadOnlyList<string> ToolCallIds { get; init; } = Array.Empty<string>();
}
