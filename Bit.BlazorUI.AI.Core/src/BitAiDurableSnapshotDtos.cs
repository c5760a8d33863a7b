using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// Durable, version-stable snapshot of a completed tool call. Mirrors
/// <see cref="BitAiToolOutcome"/> and can be turned back into one via <see cref="ToOutcome"/>.
/// </summary>
public sealed record BitAiToolOutcomeSnapshot
{
    /// <summary>
    /// Selects the success or failure path in ToOutcome. Value, Text and Error are not checked
    /// against it.
    /// </summary>
    public bool IsSuccess { get; init; }
    /// <summary>
    /// Only set when the tool returned a structured value. Its presence decides which success
    /// factory ToOutcome uses.
    /// </summary>
    public JsonElement? Value { get; init; }
    public string? Text { get; init; }
    /// <summary>
    /// Read only when IsSuccess is false. A null Error on a failure is replaced by a default tool
    /// error in ToOutcome.
    /// </summary>
    public BitAiError? Error { get; init; }
    public IReadOnlyList<BitAiCitation>? Citations { get; init; }
    public TimeSpan? Duration { get; init; }

    /// <summary>
    /// Copies the outcome field by field. The Citations list and the Error are assigned as
    /// references, not cloned.
    /// </summary>
    public static BitAiToolOutcomeSnapshot From(BitAiToolOutcome outcome)
    {
        // A null outcome throws here instead of producing an empty snapshot.
        ArgumentNullException.ThrowIfNull(outcome);
        return new BitAiToolOutcomeSnapshot
        {
            IsSuccess = outcome.IsSuccess,
            Value = outcome.Value,
            Text = outcome.Text,
            Error = outcome.Error,
            Citations = outcome.Citations,
            Duration = outcome.Duration,
        };
    }

    public BitAiToolOutcome ToOutcome()
    {
        // Rebuilds the live outcome by branch. A success with a Value goes through Success(value,
        // Text). A success without a Value falls back to FromText, using an empty string when Text
        // is null. A failure keeps its stored Error, or gets a generic tool-kind error when none
        // was saved, so a failed snapshot always yields an outcome that carries an error.
        var result = IsSuccess
            ? (Value is { } value ? BitAiToolOutcome.Success(value, Text) : BitAiToolOutcome.FromText(Text ?? string.Empty))
            : BitAiToolOutcome.Failure(Error ?? new BitAiError("The tool failed.") { Kind = BitAiErrorKind.Tool });
        // Text, Citations and Duration are applied after the factory call, so the restored outcome
        // carries the snapshot's values. The exception is a null Text, which keeps whatever text
        // the factory produced.
        return result with { Text = Text ?? result.Text, Citations = Citations, Duration = Duration };
    }
}

/// <summary>
/// Captured snapshot of a <see cref="BitAiArtifact"/>.
/// </summary>
public sealed record BitAiArtifactSnapshot
{
    /// <summary>
    /// Identifier the live entity keyed off.
    /// </summary>
    public required string ArtifactId { get; init; }

    /// <summary>
    /// Artifact kind.
    /// </summary>
    public BitAiArtifactKind Kind { get; init; } = BitAiArtifactKind.Document;

    /// <summary>
    /// Display title.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Current content of the artifact.
    /// </summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>
    /// Code-language hint for code artifacts.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>
    /// Optional URL renderers can preview.
    /// </summary>
    public string? Url { get; init; }

    /// <summary>
    /// Current version number.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// Whether the artifact has more deltas in flight.
    /// </summary>
    public bool IsStreaming { get; init; }

    /// <summary>
    /// UTC timestamp the artifact was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// UTC timestamp of the last mutation.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Version history.
    /// </summary>
    public IReadOnlyList<BitAiArtifactVersion> Versions { get; init; } = Array.Empty<BitAiArtifactVersion>();

    /// <summary>
    /// Open metadata.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? Metadata { get; init; }
}

/// <summary>
/// Snapshot of a <see cref="BitAiAgentRun"/>.
/// </summary>
public sealed record BitAiAgentRunSnapshot
{
    /// <summary>
    /// Run identifier.
    /// </summary>
    public required string RunId { get; init; }

    /// <summary>
    /// Display name of the agent that started the run.
    /// </summary>
    public string AgentName { get; init; } = string.Empty;

    /// <summary>
    /// Original goal.
    /// </summary>
    public string Goal { get; init; } = string.Empty;

    /// <summary>
    /// Current run status.
    /// </summary>
    public BitAiAgentRunStatus Status { get; init; }

    /// <summary>
    /// Pending user-input prompt, when applicable.
    /// </summary>
    public string? PendingPrompt { get; init; }

    /// <summary>
    /// Pending structured suggestions, when populated.
    /// </summary>
    public IReadOnlyList<string>? PendingSuggestions { get; init; }

    /// <summary>
    /// UTC timestamp the run started.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// UTC timestamp the run finished, when terminal.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// Cumulative token / cost usage.
    /// </summary>
    public BitAiTokenUsage Usage { get; init; }

    /// <summary>
    /// Terminal error, when the run failed.
    /// </summary>
    public BitAiError? Error { get; init; }

    /// <summary>
    /// Recorded steps.
    /// </summary>
    public IReadOnlyList<BitAiAgentStepSnapshot> Steps { get; init; } = Array.Empty<BitAiAgentStepSnapshot>();
}
