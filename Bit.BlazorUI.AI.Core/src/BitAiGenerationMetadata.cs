using System;
using System.Collections.Generic;

namespace Bit.BlazorUI;

/// <summary>
/// Provenance of a generated message: model, provider, usage, timing and why it stopped.
/// </summary>
public sealed record BitAiGenerationMetadata
{
    public string? ModelId { get; init; }

    public string? ProviderId { get; init; }

    public BitAiTokenUsage Usage { get; init; }

    public BitAiFinishReason FinishReason { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? CompletedAt { get; init; }

    public TimeSpan? TimeToFirstToken { get; init; }

    public double? Temperature { get; init; }

    public long? ContextWindow { get; init; }

    /// <summary>
    /// Further values an adapter records by name.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Extra { get; init; }
}
