/*
 * Defines immutable event records for streamed AI output: structured JSON data, generative UI
 * component payloads, and the stages of a tool call. Each record overrides Type with a fixed
 * string tag. Delta variants carry raw string fragments, while the other payload events carry
 * JsonElement values. Structured and UI events derive from BitAiPartScopedEvent; tool events
 * derive from BitAiEvent and share a ToolCallId. Constructors check their required string
 * arguments before assigning, so a bad argument throws before any property is set.
 */
using System.Text.Json;

namespace Bit.BlazorUI;

/// <summary>Structured-output event.</summary>
public sealed record BitAiStructuredDataEvent : BitAiPartScopedEvent
{
    /// <summary>
    /// JsonElement is a struct, so there is no null check; a default JsonElement, whose ValueKind
    /// is Undefined, is accepted as it is.
    /// </summary>
    public BitAiStructuredDataEvent(JsonElement value)
    {
        Value = value;
    }

    public JsonElement Value { get; }
    public override string Type => "structured";
    public string? SchemaName { get; init; }
}

/// <summary>Structured delta event.</summary>
public sealed record BitAiStructuredDataDeltaEvent : BitAiPartScopedEvent
{
    public BitAiStructuredDataDeltaEvent(string jsonDelta)
    {
        // Only null is rejected here; an empty string is still accepted as a fragment.
        ArgumentNullException.ThrowIfNull(jsonDelta);
        JsonDelta = jsonDelta;
    }

    public string JsonDelta { get; }
    public override string Type => "structured.delta";
    public string? SchemaName { get; init; }
}

/// <summary>Generative UI event with component name.</summary>
public sealed record BitAiGenerativeUiEvent : BitAiPartScopedEvent
{
    public BitAiGenerativeUiEvent(string componentName, JsonElement props)
    {
        // A null name throws ArgumentNullException, and an empty or whitespace-only name throws
        // ArgumentException; props is stored without any check.
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);
        ComponentName = componentName;
        Props = props;
    }

    public override string Type => "generative_ui";
    public string ComponentName { get; }
    public JsonElement Props { get; }
    /// <summary>
    /// Stays false unless it is set in an object initializer, because the constructor never assigns
    /// it.
    /// </summary>
    public bool IsPartial { get; init; }
}

/// <summary>Generative UI delta event.</summary>
public sealed record BitAiGenerativeUiDeltaEvent : BitAiPartScopedEvent
{
    public BitAiGenerativeUiDeltaEvent(string componentName, string propsDelta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(componentName);
        // componentName must contain non-whitespace text, but propsDelta only has to be non-null,
        // so an empty fragment passes.
        ArgumentNullException.ThrowIfNull(propsDelta);
        ComponentName = componentName;
        PropsDelta = propsDelta;
    }

    public override string Type => "generative_ui.delta";
    public string ComponentName { get; }
    public string PropsDelta { get; }
}

/// <summary>Tool call started event.</summary>
public sealed record BitAiToolCallStartedEvent : BitAiEvent
{
    public BitAiToolCallStartedEvent(string toolCallId, string toolName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        ToolCallId = toolCallId;
        ToolName = toolName;
    }

    public override string Type => "tool_call.started";
    public string ToolCallId { get; }
    public string ToolName { get; }
    /// <summary>
    /// Arguments and Definition stay null unless they are set in an initializer; only the id and
    /// the name are required.
    /// </summary>
    public JsonElement? Arguments { get; init; }
    public BitAiToolDefinition? Definition { get; init; }
}

/// <summary>Tool call argument delta event.</summary>
public sealed record BitAiToolCallDeltaEvent : BitAiEvent
{
    public BitAiToolCallDeltaEvent(string toolCallId, string argumentsDelta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentNullException.ThrowIfNull(argumentsDelta);
        ToolCallId = toolCallId;
        ArgumentsDelta = argumentsDelta;
    }

    public override string Type => "tool_call.delta";
    public string ToolCallId { get; }
    public string ArgumentsDelta { get; }
}

/// <summary>Tool call completed event.</summary>
public sealed record BitAiToolCallCompletedEvent : BitAiEvent
{
    /// <summary>
    /// arguments defaults to null, so a completion event can be built from just the tool call id.
    /// </summary>
    public BitAiToolCallCompletedEvent(string toolCallId, JsonElement? arguments = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ToolCallId = toolCallId;
        Arguments = arguments;
    }

    public override string Type => "tool_call.completed";
    public string ToolCallId { get; }
    public JsonElement? Arguments { get; }
}

/// <summary>Tool progress event.</summary>
public sealed record BitAiToolProgressEvent : BitAiEvent
{
    public BitAiToolProgressEvent(string toolCallId, BitAiToolProgress progress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ToolCallId = toolCallId;
        Progress = progress;
    }

    public override string Type => "tool_call.progress";
    public string ToolCallId { get; }
    public BitAiToolProgress Progress { get; }
}

/// <summary>Tool result event.</summary>
public sealed record BitAiToolResultEvent : BitAiEvent
{
    public BitAiToolResultEvent(string toolCallId, BitAiToolOutcome outcome)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        // A null outcome throws ArgumentNullException after the id check, so a blank id is the
        // error reported when both arguments are bad.
        ArgumentNullException.ThrowIfNull(outcome);
        ToolCallId = toolCallId;
        Outcome = outcome;
    }

    public override string Type => "tool_call.result";
    public string ToolCallId { get; }
    public BitAiToolOutcome Outcome { get; }
}
