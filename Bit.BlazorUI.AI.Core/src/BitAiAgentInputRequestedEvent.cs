namespace Bit.BlazorUI;

/// <summary>
/// An autonomous AI agent run has paused and is waiting for human-provided input before it
/// continues.
/// </summary>
public sealed record BitAiAgentInputRequestedEvent : BitAiEvent
{
    /// <summary>Creates an input-requested event.</summary>
    /// <param name="runId">The identifier of the agent run that paused.</param>
    /// <param name="prompt">What the agent is asking the human for.</param>
    /// <exception cref="ArgumentException"><paramref name="runId"/> is <see langword="null" />, empty, or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="prompt"/> is <see langword="null" />.</exception>
    public BitAiAgentInputRequestedEvent(string runId, string prompt)
    {
        // A blank or whitespace run id is rejected because it would not identify the paused run;
        // the prompt only has to be non-null, so an empty prompt is accepted. Suggestions stays
        // unchecked and may be null or empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentNullException.ThrowIfNull(prompt);
        RunId = runId;
        Prompt = prompt;
    }

    /// <summary>The identifier of the agent run that paused.</summary>
    public string RunId { get; }

    /// <summary>What the agent is asking the human for.</summary>
    public string Prompt { get; }

    /// <summary>
    /// Optional suggested replies the client may offer the human as one-click choices;
    /// <see langword="null" /> or empty when none were offered.
    /// </summary>
    public IReadOnlyList<string>? Suggestions { get; init; }

    /// <inheritdoc />
    public override string Type => "agent.input_requested";
}
