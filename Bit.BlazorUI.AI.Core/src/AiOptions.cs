/*
 * Models one AI chat request: a message list plus optional tools, tuning options, a service
 * provider and context, along with value types for response format, tool choice and tool-approval
 * replies. BitAiRequest holds BitAiRequestOptions, which can in turn hold a BitAiResponseFormat
 * and a BitAiToolChoice; a null option leaves that setting unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bit.BlazorUI;

public readonly record struct BitAiResponseFormat(
    BitAiResponseFormatKind Kind,
    JsonElement? Schema = null,
    string? Name = null);

/// <summary>
/// Record-struct equality compares Mode and ToolName, so two results of Specific("x") are equal and
/// Auto equals another value built with mode "auto".
/// </summary>
[JsonConverter(typeof(BitAiToolChoiceJsonConverter))]
public readonly record struct BitAiToolChoice
{
    public static readonly BitAiToolChoice Auto = new("auto");
    public static readonly BitAiToolChoice None = new("none");
    public static readonly BitAiToolChoice Required = new("required");

    private BitAiToolChoice(string mode, string? toolName = null)
    {
        Mode = mode;
        ToolName = toolName;
    }

    public string Mode { get; }
    public string? ToolName { get; }

    public static BitAiToolChoice Specific(string toolName)
    {
        // A null name throws ArgumentNullException, and an empty or whitespace name such as " "
        // throws ArgumentException, so the "specific" mode always carries a tool name.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        return new("specific", toolName);
    }
}

public sealed record BitAiRequestOptions
{
    public string? ModelId { get; init; }

    public string? ProviderId { get; init; }

    public double? Temperature { get; init; }

    public double? TopP { get; init; }

    public long? MaxOutputTokens { get; init; }

    public IReadOnlyList<string>? StopSequences { get; init; }

    public long? Seed { get; init; }

    public BitAiResponseFormat? ResponseFormat { get; init; }

    public BitAiToolChoice? ToolChoice { get; init; }

    public string? SystemPrompt { get; init; }

    public IReadOnlyDictionary<string, object?>? Extra { get; init; }
}

public sealed record BitAiApprovalResponse
{
    public BitAiApprovalResponse(
        string ToolCallId,
        string ToolName,
        BitAiApprovalDecision Decision)
    {
        // The parameters share the property names, so this. is needed to assign the properties
        // rather than the parameters to themselves.
        this.ToolCallId = ToolCallId;
        this.ToolName = ToolName;
        this.Decision = Decision;
    }

    public string ToolCallId { get; init; }

    public string ToolName { get; init; }

    public BitAiApprovalDecision Decision { get; init; }

    public string? ConversationId { get; init; }

    public string? MessageId { get; init; }
}

public sealed class BitAiRequest
{
    public BitAiRequest(IReadOnlyList<IBitAiMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // The list reference is kept as passed, not copied.
        Messages = messages;
    }

    public IReadOnlyList<IBitAiMessage> Messages { get; }

    public string? ConversationId { get; init; }

    /// <summary>
    /// Defaults to an empty collection, so a request built without tools has an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<BitAiToolDefinition> Tools { get; init; } = [];

    public BitAiRequestOptions? Options { get; init; }

    public IServiceProvider? Services { get; init; }

    public IReadOnlyDictionary<string, object?>? Context { get; init; }
}
