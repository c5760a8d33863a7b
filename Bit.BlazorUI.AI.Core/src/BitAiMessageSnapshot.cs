/*
 * Holds one stored message as an immutable record: its required identifier, role, creation time,
 * status, optional generation metadata, error and feedback, plus its parts, attachments and
 * citations. Properties left unset fall back to the defaults given here, and each list starts as
 * an empty array.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>
/// Snapshot of a single persisted message within an AI conversation.
/// </summary>
public sealed record BitAiMessageSnapshot
{
    public required string MessageId { get; init; }

    /// <summary>
    /// A message built without a role counts as a user message.
    /// </summary>
    public BitAiRole Role { get; init; } = BitAiRole.User;

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Starts as Complete, so a snapshot that omits a status is read as a finished message.
    /// </summary>
    public BitAiMessageStatus Status { get; init; } = BitAiMessageStatus.Complete;

    public BitAiGenerationMetadata? Metadata { get; init; }

    public BitAiError? Error { get; init; }

    /// <summary>
    /// With no initializer, this holds the BitAiFeedbackKind member whose value is zero.
    /// </summary>
    public BitAiFeedbackKind Feedback { get; init; }

    public string? FeedbackComment { get; init; }

    public IReadOnlyList<string>? FollowUps { get; init; }

    public string? RunId { get; init; }

    public IReadOnlyList<BitAiPartSnapshot> Parts { get; init; } = Array.Empty<BitAiPartSnapshot>();

    public IReadOnlyList<BitAiAttachment> Attachments { get; init; } = Array.Empty<BitAiAttachment>();

    public IReadOnlyList<BitAiCitation> Citations { get; init; } = Array.Empty<BitAiCitation>();

    public IReadOnlyDictionary<string, JsonElement>? Extensions { get; init; }
}
