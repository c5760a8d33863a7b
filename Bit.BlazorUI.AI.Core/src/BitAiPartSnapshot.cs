namespace Bit.BlazorUI;

/// <summary>
/// Canonical immutable render model for a part.
/// </summary>
public sealed record BitAiPartSnapshot
{
    /// <summary>Stable part id.</summary>
    public required string PartId { get; init; }

    /// <summary>Canonical part kind.</summary>
    public required string Kind { get; init; }

    /// <summary>Reasoning or text content.</summary>
    public string? Text { get; init; }

    /// <summary>Code language.</summary>
    public string? Language { get; init; }

    /// <summary>File name.</summary>
    public string? FileName { get; init; }

    /// <summary>Part signature.</summary>
    public string? Signature { get; init; }

    /// <summary>Reasoning start timestamp.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Reasoning completion timestamp.</summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>Image or download URL.</summary>
    public string? Url { get; init; }

    /// <summary>Image alternative text.</summary>
    public string? Alt { get; init; }

    /// <summary>Image caption.</summary>
    public string? Caption { get; init; }

    /// <summary>Image width.</summary>
    public int? Width { get; init; }

    /// <summary>Image height.</summary>
    public int? Height { get; init; }

    /// <summary>Attachment metadata.</summary>
    public BitAiAttachment? Attachment { get; init; }

    /// <summary>Citation metadata.</summary>
    public BitAiCitation? Citation { get; init; }

    /// <summary>Part-owned citation ids.</summary>
    public IReadOnlyList<string>? CitationIds { get; init; }

    /// <summary>Tool call id.</summary>
    public string? ToolCallId { get; init; }

    /// <summary>Tool name.</summary>
    public string? ToolName { get; init; }

    /// <summary>Optional tool definition.</summary>
    public BitAiToolDefinition? Definition { get; init; }

    /// <summary>Parsed arguments.</summary>
    public System.Text.Json.JsonElement? Arguments { get; init; }

    /// <summary>Raw arguments.</summary>
    public string? RawArguments { get; init; }

    /// <summary>Tool status.</summary>
    public BitAiToolCallStatus? ToolStatus { get; init; }

    /// <summary>Approval decision.</summary>
    public BitAiApprovalDecision? Approval { get; init; }

    /// <summary>Approval reason.</summary>
    public string? ApprovalReason { get; init; }

    /// <summary>Tool start timestamp.</summary>
    public DateTimeOffset? ToolStartedAt { get; init; }

    /// <summary>Tool result or streamed output.</summary>
    public BitAiToolOutcomeSnapshot? Outcome { get; init; }

    /// <summary>Artifact id.</summary>
    public string? ArtifactId { get; init; }

    /// <summary>Artifact version.</summary>
    public int? ArtifactVersion { get; init; }

    /// <summary>Data payload schema.</summary>
    public string? SchemaName { get; init; }

    /// <summary>Rich UI component name.</summary>
    public string? ComponentName { get; init; }

    /// <summary>Data, terminal outcome, or citation source JSON.</summary>
    public System.Text.Json.JsonElement? Data { get; init; }

    /// <summary>Stable public error.</summary>
    public BitAiError? Error { get; init; }
}
