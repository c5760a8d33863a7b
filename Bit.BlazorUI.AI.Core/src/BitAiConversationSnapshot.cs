/*
 * Holds one stored conversation as an immutable record: its required identifier, optional title,
 * timestamps, and the messages, artifacts and agent runs it contains. Each list defaults to an
 * empty array, so it reads as empty rather than null when left unset.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// Snapshot of a persisted AI conversation.
/// </summary>
public sealed record BitAiConversationSnapshot
{
    /// <summary>
    /// Starts at 1 when an initializer does not set it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public required string ConversationId { get; init; }

    public string? Title { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    public IReadOnlyList<BitAiMessageSnapshot> Messages { get; init; } = Array.Empty<BitAiMessageSnapshot>();

    public IReadOnlyList<BitAiArtifactSnapshot> Artifacts { get; init; } = Array.Empty<BitAiArtifactSnapshot>();

    public IReadOnlyList<BitAiAgentRunSnapshot> Runs { get; init; } = Array.Empty<BitAiAgentRunSnapshot>();

    /// <summary>
    /// Unlike the lists, this has no default and stays null unless set.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? Extensions { get; init; }
}
