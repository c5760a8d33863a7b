namespace Bit.BlazorUI;

/// <summary>
/// Options that drive the snapshot/restore round-trip for chat history (see
/// <c>BitAiConversation.Snapshot()</c> and <c>BitAiConversation.Restore(...)</c>).
/// </summary>
public sealed class BitAiConversationSerializerOptions
{
    /// <summary>The shared default options used by <c>Snapshot()</c> and <c>Restore(...)</c> when no overrides are supplied.</summary>
    public static BitAiConversationSerializerOptions Default { get; } = new();

    /// <summary>
    /// The JSON serializer options used during snapshot/restore. Cached to skip the per-call
    /// allocation of <see cref="System.Text.Json.JsonSerializerOptions"/>. <see cref="System.Text.Json.JsonSerializerOptions"/>
    /// is thread-safe for concurrent reads once configured, so the same instance is shared across every caller.
    /// Exposed publicly so host endpoints can serialize <see cref="BitAiConversationState"/> with the same settings.
    /// </summary>
    public System.Text.Json.JsonSerializerOptions Json { get; } = CreateJsonOptions();

    /// <summary>
    /// Hook for a custom <see cref="BitAiMessagePart"/> subclass. Should return a
    /// <c>kind</c>/JSON-payload-bearing <see cref="BitAiPartSnapshot"/> for that part, or
    /// <c>null</c> to drop it from snapshots.
    /// </summary>
    public System.Func<BitAiMessagePart, BitAiPartSnapshot?> SnapshotPart { get; init; }

    /// <summary>
    /// Hook that converts a persisted snapshot back into a live <c>BitAiMessagePart</c>.
    /// Returning <c>null</c> skips the part on restore.
    /// </summary>
    public System.Func<BitAiPartSnapshot, BitAiMessagePart?> RestorePart { get; init; }

    /// <summary>
    /// SnapshotPart and RestorePart have no default, so instances built here leave both hooks null
    /// unless they are set in an object initializer.
    /// </summary>
    public BitAiConversationSerializerOptions()
    {
    }

    /// <summary>
    /// Builds the <see cref="System.Text.Json.JsonSerializerOptions"/> the snapshot/restore round-trip uses:
    /// web defaults, null values omitted, lenient enum converters, and the snapshot type-info resolver.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions CreateJsonOptions()
    {
        // Each call returns a new instance. Callers wanting the shared, already-configured
        // settings should use Json on Default.
        return new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new BitAiLenientEnumConverter<BitAiMessageStatus>(BitAiMessageStatus.Complete),
                new BitAiLenientEnumConverter<BitAiFeedbackKind>(BitAiFeedbackKind.None),
                new BitAiLenientEnumConverter<BitAiFinishReason>(BitAiFinishReason.Unknown),
                new BitAiLenientEnumConverter<BitAiErrorKind>(BitAiErrorKind.Unknown),
                new BitAiLenientEnumConverter<BitAiAttachmentKind>(BitAiAttachmentKind.File),
                new BitAiLenientEnumConverter<BitAiAttachmentStatus>(BitAiAttachmentStatus.Ready),
                new BitAiLenientEnumConverter<BitAiSourceKind>(BitAiSourceKind.Unknown),
                new BitAiLenientEnumConverter<BitAiToolRisk>(BitAiToolRisk.Destructive),
                new BitAiLenientEnumConverter<BitAiToolCallStatus>(BitAiToolCallStatus.Cancelled),
                new BitAiLenientEnumConverter<BitAiApprovalDecision>(BitAiApprovalDecision.Rejected),
                new BitAiLenientEnumConverter<BitAiAgentRunStatus>(BitAiAgentRunStatus.Completed),
                new BitAiLenientEnumConverter<BitAiAgentStepStatus>(BitAiAgentStepStatus.Completed),
                new BitAiLenientEnumConverter<BitAiResponseFormatKind>(BitAiResponseFormatKind.Text),
            },
            WriteIndented = false,
            TypeInfoResolver = BitAiSnapshotJson.Resolver,
        };
    }
}
