namespace Bit.BlazorUI;

/// <summary>
/// The life cycle of a single generation, shared by messages and tool calls.
/// </summary>
public enum BitAiMessageStatus
{
    /// <summary>
    /// Tool calls and messages both use this life cycle, so adding a value affects both.
    /// </summary>
    Draft,
    Pending,
    Streaming,
    Complete,
    Cancelled,
    Failed
}

/// <summary>
/// Why a model stopped generating.
/// </summary>
public enum BitAiFinishReason
{
    Unknown,
    Stop,
    Length,
    ToolCalls,
    ContentFilter,
    Cancelled,
    Error
}

/// <summary>
/// The category of a non-textual part.
/// </summary>
public enum BitAiAttachmentKind
{
    File,
    Image,
    Audio,
    Video,
    Document
}

/// <summary>
/// The upload state of an attachment.
/// </summary>
public enum BitAiAttachmentStatus
{
    Pending,
    Uploading,
    Ready,
    Failed
}

/// <summary>
/// Capabilities advertised by a model.
/// </summary>
[Flags]
public enum BitAiModelCapabilities
{
    /// <summary>
    /// Each value is a single bit, so capabilities combine with |. A new one needs the next unused
    /// power of two.
    /// </summary>
    None = 0,
    Streaming = 1 << 0,
    Vision = 1 << 1,
    Audio = 1 << 2,
    Tools = 1 << 3,
    StructuredOutput = 1 << 4,
    Reasoning = 1 << 5,
    Documents = 1 << 6,
    Citations = 1 << 7
}

/// <summary>
/// The lifecycle of a tool invocation.
/// </summary>
public enum BitAiToolCallStatus
{
    /// <summary>
    /// Member order and the implicit numeric values are part of the contract. Inserting a value
    /// renumbers the ones after it, including any that have been stored.
    /// </summary>
    Streaming,
    Pending,
    AwaitingApproval,
    Rejected,
    Running,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// The kind of source attached to an assistant response.
/// </summary>
public enum BitAiSourceKind
{
    Unknown,
    Web,
    Document,
    File,
    Dataset,
    Message,
    Tool
}

/// <summary>
/// The category of a failure, independent of any single provider.
/// </summary>
public enum BitAiErrorKind
{
    Unknown,
    Network,
    Authentication,
    Authorization,
    RateLimit,
    ContextLength,
    ContentFilter,
    InvalidRequest,
    Provider,
    Tool,
    Timeout,
    Cancelled
}

/// <summary>
/// The kind of output a request wants.
/// </summary>
public enum BitAiResponseFormatKind
{
    Text,
    Json,
    JsonSchema
}

/// <summary>
/// How risky a tool is to run.
/// </summary>
public enum BitAiToolRisk
{
    ReadOnly,
    Write,
    Destructive
}

/// <summary>
/// The decision a person made on a tool call.
/// </summary>
/// <remarks>
/// Kept separate from <see cref="BitAiToolCallStatus"/>, which describes where the tool is,
/// so that which of the choices was made is not lost.
/// </remarks>
public enum BitAiApprovalDecision
{
    /// <summary>No decision has been made.</summary>
    Undecided,
    /// <summary>
    /// Rejected and ApprovedAlways both end a wait. Only ApprovedAlways is meant to skip the
    /// approval for later calls of the same tool.
    /// </summary>
    Approved,
    Rejected,
    /// <summary>Approved, and remembered for the rest of the conversation.</summary>
    ApprovedAlways
}

/// <summary>
/// The state of an agent run.
/// </summary>
public enum BitAiAgentRunStatus
{
    Idle,
    Planning,
    Running,
    WaitingForInput,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// The state of one step of an agent's plan.
/// </summary>
public enum BitAiAgentStepStatus
{
    Pending,
    Running,
    /// <summary>The agent is waiting on a person, through a question or a tool call.</summary>
    Blocked,
    Completed,
    Failed,
    Skipped
}

/// <summary>
/// How a person rated a response.
/// </summary>
public enum BitAiFeedbackKind
{
    None,
    /// <summary>"Thumbs up" in most chat interfaces.</summary>
    Positive,
    /// <summary>"Thumbs down" in most chat interfaces.</summary>
    Negative
}
