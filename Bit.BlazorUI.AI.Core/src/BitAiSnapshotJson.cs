/*
 * Builds a System.Text.Json type-info resolver that starts from the source-generated
 * BitAiJsonContext metadata and changes how six types are read: five snapshot types and
 * BitAiAttachment. For those types, objects are created through a chosen factory, and each
 * property is written through UnsafeAccessor externs that call the type's own setter by name.
 * Resolver runs ReadLikeReflection on every JsonTypeInfo the context yields. That method picks a
 * factory and a Member table for a recognised type and hands both to Apply. Apply pairs generated
 * properties with table entries by converted name and rewires the type only if every settable
 * property matched.
 */
namespace Bit.BlazorUI;

/// <summary>
/// Holds no per-call state: the Member tables and Resolver are built once by static initializers
/// and shared by every use of Resolver.
/// </summary>
internal static class BitAiSnapshotJson
{
    /// <summary>
    /// WithAddedModifier wraps the generated context so each JsonTypeInfo it produces passes
    /// through ReadLikeReflection before the serializer uses it. Types the modifier does not
    /// recognise come out exactly as generated. Assign this as TypeInfoResolver on
    /// JsonSerializerOptions to get the rewired metadata.
    /// </summary>
    internal static System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver Resolver { get; } =
        System.Text.Json.Serialization.Metadata.JsonTypeInfoResolver.WithAddedModifier(BitAiJsonContext.Default, ReadLikeReflection);

    /// <summary>
    /// Maps each CLR property name of BitAiConversationSnapshot to a delegate that casts the
    /// deserialized value and forwards it to the matching accessor. Apply runs these names through
    /// the options' naming policy before matching. A misspelled entry therefore matches nothing,
    /// and if its property is settable, no rewiring happens for the whole type. Value-type entries
    /// such as SchemaVersion unbox with (int)v!, so the boxed value must be exactly that type.
    /// </summary>
    private static readonly Member[] ConversationMembers =
    [
        new("SchemaVersion", static (o, v) => SetSchemaVersion((BitAiConversationSnapshot)o, (int)v!)),
        new("ConversationId", static (o, v) => SetConversationId((BitAiConversationSnapshot)o, (string)v!)),
        new("Title", static (o, v) => SetTitle((BitAiConversationSnapshot)o, (string?)v)),
        new("CreatedAt", static (o, v) => SetCreatedAt((BitAiConversationSnapshot)o, (DateTimeOffset)v!)),
        new("UpdatedAt", static (o, v) => SetUpdatedAt((BitAiConversationSnapshot)o, (DateTimeOffset)v!)),
        new("Messages", static (o, v) => SetMessages((BitAiConversationSnapshot)o, (IReadOnlyList<BitAiMessageSnapshot>?)v)),
        new("Artifacts", static (o, v) => SetArtifacts((BitAiConversationSnapshot)o, (IReadOnlyList<BitAiArtifactSnapshot>?)v)),
        new("Runs", static (o, v) => SetRuns((BitAiConversationSnapshot)o, (IReadOnlyList<BitAiAgentRunSnapshot>?)v)),
        new("Extensions", static (o, v) => SetExtensions((BitAiConversationSnapshot)o, (IReadOnlyDictionary<string, System.Text.Json.JsonElement>?)v))];

    /// <summary>
    /// Overload resolution on the cast target picks the BitAiMessageSnapshot accessors. That is why
    /// SetCreatedAt here and SetCreatedAt in ConversationMembers reach different setters even
    /// though they share a name. Enum entries such as Role and Feedback unbox straight to the enum
    /// type.
    /// </summary>
    private static readonly Member[] MessageMembers =
    [
        new("MessageId", static (o, v) => SetMessageId((BitAiMessageSnapshot)o, (string)v!)),
        new("Role", static (o, v) => SetRole((BitAiMessageSnapshot)o, (BitAiRole)v!)),
        new("CreatedAt", static (o, v) => SetCreatedAt((BitAiMessageSnapshot)o, (DateTimeOffset)v!)),
        new("Status", static (o, v) => SetStatus((BitAiMessageSnapshot)o, (BitAiMessageStatus)v!)),
        new("Metadata", static (o, v) => SetMetadata((BitAiMessageSnapshot)o, (BitAiGenerationMetadata?)v)),
        new("Error", static (o, v) => SetError((BitAiMessageSnapshot)o, (BitAiError?)v)),
        new("Feedback", static (o, v) => SetFeedback((BitAiMessageSnapshot)o, (BitAiFeedbackKind)v!)),
        new("FeedbackComment", static (o, v) => SetFeedbackComment((BitAiMessageSnapshot)o, (string?)v)),
        new("FollowUps", static (o, v) => SetFollowUps((BitAiMessageSnapshot)o, (IReadOnlyList<string>?)v)),
        new("RunId", static (o, v) => SetRunId((BitAiMessageSnapshot)o, (string?)v)),
        new("Parts", static (o, v) => SetParts((BitAiMessageSnapshot)o, (IReadOnlyList<BitAiPartSnapshot>?)v)),
        new("Attachments", static (o, v) => SetAttachments((BitAiMessageSnapshot)o, (IReadOnlyList<BitAiAttachment>?)v)),
        new("Citations", static (o, v) => SetCitations((BitAiMessageSnapshot)o, (IReadOnlyList<BitAiCitation>?)v)),
        new("Extensions", static (o, v) => SetExtensions((BitAiMessageSnapshot)o, (IReadOnlyDictionary<string, System.Text.Json.JsonElement>?)v))];

    /// <summary>
    /// Title and Content are cast to non-nullable string here, unlike the conversation Title, to
    /// match the accessor signatures below. A reference cast does not check for null, so a null
    /// value passes through the cast unchanged.
    /// </summary>
    private static readonly Member[] ArtifactMembers =
    [
        new("ArtifactId", static (o, v) => SetArtifactId((BitAiArtifactSnapshot)o, (string)v!)),
        new("Kind", static (o, v) => SetKind((BitAiArtifactSnapshot)o, (BitAiArtifactKind)v!)),
        new("Title", static (o, v) => SetTitle((BitAiArtifactSnapshot)o, (string)v!)),
        new("Content", static (o, v) => SetContent((BitAiArtifactSnapshot)o, (string)v!)),
        new("Language", static (o, v) => SetLanguage((BitAiArtifactSnapshot)o, (string?)v)),
        new("Url", static (o, v) => SetUrl((BitAiArtifactSnapshot)o, (string?)v)),
        new("Version", static (o, v) => SetVersion((BitAiArtifactSnapshot)o, (int)v!)),
        new("IsStreaming", static (o, v) => SetIsStreaming((BitAiArtifactSnapshot)o, (bool)v!)),
        new("CreatedAt", static (o, v) => SetCreatedAt((BitAiArtifactSnapshot)o, (DateTimeOffset)v!)),
        new("UpdatedAt", static (o, v) => SetUpdatedAt((BitAiArtifactSnapshot)o, (DateTimeOffset)v!)),
        new("Versions", static (o, v) => SetVersions((BitAiArtifactSnapshot)o, (IReadOnlyList<BitAiArtifactVersion>?)v)),
        new("Metadata", static (o, v) => SetMetadata((BitAiArtifactSnapshot)o, (IReadOnlyDictionary<string, System.Text.Json.JsonElement>?)v))];

    /// <summary>
    /// CompletedAt unboxes as DateTimeOffset?, so a null value reaches the setter as null.
    /// StartedAt uses the non-nullable form and needs a boxed DateTimeOffset.
    /// </summary>
    private static readonly Member[] RunMembers =
    [
        new("RunId", static (o, v) => SetRunId((BitAiAgentRunSnapshot)o, (string)v!)),
        new("AgentName", static (o, v) => SetAgentName((BitAiAgentRunSnapshot)o, (string?)v)),
        new("Goal", static (o, v) => SetGoal((BitAiAgentRunSnapshot)o, (string?)v)),
        new("Status", static (o, v) => SetStatus((BitAiAgentRunSnapshot)o, (BitAiAgentRunStatus)v!)),
        new("PendingPrompt", static (o, v) => SetPendingPrompt((BitAiAgentRunSnapshot)o, (string?)v)),
        new("PendingSuggestions", static (o, v) => SetPendingSuggestions((BitAiAgentRunSnapshot)o, (IReadOnlyList<string>?)v)),
        new("StartedAt", static (o, v) => SetStartedAt((BitAiAgentRunSnapshot)o, (DateTimeOffset)v!)),
        new("CompletedAt", static (o, v) => SetCompletedAt((BitAiAgentRunSnapshot)o, (DateTimeOffset?)v)),
        new("Usage", static (o, v) => SetUsage((BitAiAgentRunSnapshot)o, (BitAiTokenUsage?)v)),
        new("Error", static (o, v) => SetError((BitAiAgentRunSnapshot)o, (BitAiError?)v)),
        new("Steps", static (o, v) => SetSteps((BitAiAgentRunSnapshot)o, (IReadOnlyList<BitAiAgentStepSnapshot>?)v))];

    /// <summary>
    /// Both timestamps are nullable for steps, so either may arrive as null. ToolCallIds is passed
    /// on as the list the deserializer built.
    /// </summary>
    private static readonly Member[] StepMembers =
    [
        new("StepId", static (o, v) => SetStepId((BitAiAgentStepSnapshot)o, (string)v!)),
        new("Title", static (o, v) => SetTitle((BitAiAgentStepSnapshot)o, (string)v!)),
        new("Detail", static (o, v) => SetDetail((BitAiAgentStepSnapshot)o, (string?)v)),
        new("Status", static (o, v) => SetStatus((BitAiAgentStepSnapshot)o, (BitAiAgentStepStatus)v!)),
        new("Summary", static (o, v) => SetSummary((BitAiAgentStepSnapshot)o, (string?)v)),
        new("Error", static (o, v) => SetError((BitAiAgentStepSnapshot)o, (BitAiError?)v)),
        new("StartedAt", static (o, v) => SetStartedAt((BitAiAgentStepSnapshot)o, (DateTimeOffset?)v)),
        new("CompletedAt", static (o, v) => SetCompletedAt((BitAiAgentStepSnapshot)o, (DateTimeOffset?)v)),
        new("ToolCallIds", static (o, v) => SetToolCallIds((BitAiAgentStepSnapshot)o, (IReadOnlyList<string>?)v))];

    /// <summary>
    /// This is the only table whose type is also created through a constructor accessor. Data
    /// unboxes as ReadOnlyMemory&lt;byte&gt;?, and Metadata carries object? values rather than the
    /// JsonElement values the snapshot tables use.
    /// </summary>
    private static readonly Member[] AttachmentMembers =
    [
        new("AttachmentId", static (o, v) => SetAttachmentId((BitAiAttachment)o, (string)v!)),
        new("Name", static (o, v) => SetName((BitAiAttachment)o, (string)v!)),
        new("ContentType", static (o, v) => SetContentType((BitAiAttachment)o, (string?)v)),
        new("Size", static (o, v) => SetSize((BitAiAttachment)o, (long?)v)),
        new("Kind", static (o, v) => SetKind((BitAiAttachment)o, (BitAiAttachmentKind)v!)),
        new("Status", static (o, v) => SetStatus((BitAiAttachment)o, (BitAiAttachmentStatus)v!)),
        new("Progress", static (o, v) => SetProgress((BitAiAttachment)o, (double?)v)),
        new("Error", static (o, v) => SetError((BitAiAttachment)o, (string?)v)),
        new("Url", static (o, v) => SetUrl((BitAiAttachment)o, (string?)v)),
        new("ThumbnailUrl", static (o, v) => SetThumbnailUrl((BitAiAttachment)o, (string?)v)),
        new("Data", static (o, v) => SetData((BitAiAttachment)o, (ReadOnlyMemory<byte>?)v)),
        new("Metadata", static (o, v) => SetMetadata((BitAiAttachment)o, (IReadOnlyDictionary<string, object?>?)v))];

    /// <summary>
    /// The runtime supplies the body of each extern below through UnsafeAccessor. Kind Method with
    /// Name set_X calls the instance method of that name, which for a property is its setter, on
    /// the type of the first parameter, regardless of the method's accessibility. The target and
    /// value parameter types must match the real setter's signature. A mismatch is only detected
    /// when the accessor is first called at run time, not at compile time.
    /// </summary>
    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_SchemaVersion")]
    private static extern void SetSchemaVersion(BitAiConversationSnapshot target, int value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ConversationId")]
    private static extern void SetConversationId(BitAiConversationSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Title")]
    private static extern void SetTitle(BitAiConversationSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_CreatedAt")]
    private static extern void SetCreatedAt(BitAiConversationSnapshot target, DateTimeOffset value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_UpdatedAt")]
    private static extern void SetUpdatedAt(BitAiConversationSnapshot target, DateTimeOffset value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Messages")]
    private static extern void SetMessages(BitAiConversationSnapshot target, IReadOnlyList<BitAiMessageSnapshot>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Artifacts")]
    private static extern void SetArtifacts(BitAiConversationSnapshot target, IReadOnlyList<BitAiArtifactSnapshot>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Runs")]
    private static extern void SetRuns(BitAiConversationSnapshot target, IReadOnlyList<BitAiAgentRunSnapshot>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Extensions")]
    private static extern void SetExtensions(BitAiConversationSnapshot target, IReadOnlyDictionary<string, System.Text.Json.JsonElement>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_MessageId")]
    private static extern void SetMessageId(BitAiMessageSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Role")]
    private static extern void SetRole(BitAiMessageSnapshot target, BitAiRole value);

    /// <summary>
    /// This has the same C# name as the conversation overload above. The compiler tells the two
    /// apart by the target parameter type, and the runtime looks up set_CreatedAt on
    /// BitAiMessageSnapshot because of that type.
    /// </summary>
    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_CreatedAt")]
    private static extern void SetCreatedAt(BitAiMessageSnapshot target, DateTimeOffset value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Status")]
    private static extern void SetStatus(BitAiMessageSnapshot target, BitAiMessageStatus value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Metadata")]
    private static extern void SetMetadata(BitAiMessageSnapshot target, BitAiGenerationMetadata? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Error")]
    private static extern void SetError(BitAiMessageSnapshot target, BitAiError? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Feedback")]
    private static extern void SetFeedback(BitAiMessageSnapshot target, BitAiFeedbackKind value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_FeedbackComment")]
    private static extern void SetFeedbackComment(BitAiMessageSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_FollowUps")]
    private static extern void SetFollowUps(BitAiMessageSnapshot target, IReadOnlyList<string>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_RunId")]
    private static extern void SetRunId(BitAiMessageSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Parts")]
    private static extern void SetParts(BitAiMessageSnapshot target, IReadOnlyList<BitAiPartSnapshot>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Attachments")]
    private static extern void SetAttachments(BitAiMessageSnapshot target, IReadOnlyList<BitAiAttachment>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Citations")]
    private static extern void SetCitations(BitAiMessageSnapshot target, IReadOnlyList<BitAiCitation>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Extensions")]
    private static extern void SetExtensions(BitAiMessageSnapshot target, IReadOnlyDictionary<string, System.Text.Json.JsonElement>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ArtifactId")]
    private static extern void SetArtifactId(BitAiArtifactSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Kind")]
    private static extern void SetKind(BitAiArtifactSnapshot target, BitAiArtifactKind value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Title")]
    private static extern void SetTitle(BitAiArtifactSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Content")]
    private static extern void SetContent(BitAiArtifactSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Language")]
    private static extern void SetLanguage(BitAiArtifactSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Url")]
    private static extern void SetUrl(BitAiArtifactSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Version")]
    private static extern void SetVersion(BitAiArtifactSnapshot target, int value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_IsStreaming")]
    private static extern void SetIsStreaming(BitAiArtifactSnapshot target, bool value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_CreatedAt")]
    private static extern void SetCreatedAt(BitAiArtifactSnapshot target, DateTimeOffset value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_UpdatedAt")]
    private static extern void SetUpdatedAt(BitAiArtifactSnapshot target, DateTimeOffset value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Versions")]
    private static extern void SetVersions(BitAiArtifactSnapshot target, IReadOnlyList<BitAiArtifactVersion>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Metadata")]
    private static extern void SetMetadata(BitAiArtifactSnapshot target, IReadOnlyDictionary<string, System.Text.Json.JsonElement>? value);

    /// <summary>
    /// set_RunId on a run takes a non-nullable string, while the message overload above takes
    /// string?. Each extern mirrors its own setter, so the two cannot share one declaration.
    /// </summary>
    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_RunId")]
    private static extern void SetRunId(BitAiAgentRunSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_AgentName")]
    private static extern void SetAgentName(BitAiAgentRunSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Goal")]
    private static extern void SetGoal(BitAiAgentRunSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Status")]
    private static extern void SetStatus(BitAiAgentRunSnapshot target, BitAiAgentRunStatus value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_PendingPrompt")]
    private static extern void SetPendingPrompt(BitAiAgentRunSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_PendingSuggestions")]
    private static extern void SetPendingSuggestions(BitAiAgentRunSnapshot target, IReadOnlyList<string>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_StartedAt")]
    private static extern void SetStartedAt(BitAiAgentRunSnapshot target, DateTimeOffset value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_CompletedAt")]
    private static extern void SetCompletedAt(BitAiAgentRunSnapshot target, DateTimeOffset? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Usage")]
    private static extern void SetUsage(BitAiAgentRunSnapshot target, BitAiTokenUsage? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Error")]
    private static extern void SetError(BitAiAgentRunSnapshot target, BitAiError? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Steps")]
    private static extern void SetSteps(BitAiAgentRunSnapshot target, IReadOnlyList<BitAiAgentStepSnapshot>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_StepId")]
    private static extern void SetStepId(BitAiAgentStepSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Title")]
    private static extern void SetTitle(BitAiAgentStepSnapshot target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Detail")]
    private static extern void SetDetail(BitAiAgentStepSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Status")]
    private static extern void SetStatus(BitAiAgentStepSnapshot target, BitAiAgentStepStatus value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Summary")]
    private static extern void SetSummary(BitAiAgentStepSnapshot target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Error")]
    private static extern void SetError(BitAiAgentStepSnapshot target, BitAiError? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_StartedAt")]
    private static extern void SetStartedAt(BitAiAgentStepSnapshot target, DateTimeOffset? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_CompletedAt")]
    private static extern void SetCompletedAt(BitAiAgentStepSnapshot target, DateTimeOffset? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ToolCallIds")]
    private static extern void SetToolCallIds(BitAiAgentStepSnapshot target, IReadOnlyList<string>? value);

    /// <summary>
    /// Kind Constructor with no parameters binds to BitAiAttachment's parameterless constructor
    /// regardless of its accessibility and returns the new instance. ReadLikeReflection uses it as
    /// the attachment factory, where the snapshot types use an object initializer instead.
    /// </summary>
    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Constructor)]
    private static extern BitAiAttachment CreateAttachment();

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_AttachmentId")]
    private static extern void SetAttachmentId(BitAiAttachment target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Name")]
    private static extern void SetName(BitAiAttachment target, string value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ContentType")]
    private static extern void SetContentType(BitAiAttachment target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Size")]
    private static extern void SetSize(BitAiAttachment target, long? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Kind")]
    private static extern void SetKind(BitAiAttachment target, BitAiAttachmentKind value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Status")]
    private static extern void SetStatus(BitAiAttachment target, BitAiAttachmentStatus value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Progress")]
    private static extern void SetProgress(BitAiAttachment target, double? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Error")]
    private static extern void SetError(BitAiAttachment target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Url")]
    private static extern void SetUrl(BitAiAttachment target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ThumbnailUrl")]
    private static extern void SetThumbnailUrl(BitAiAttachment target, string? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Data")]
    private static extern void SetData(BitAiAttachment target, ReadOnlyMemory<byte>? value);

    [System.Runtime.CompilerServices.UnsafeAccessor(System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Metadata")]
    private static extern void SetMetadata(BitAiAttachment target, IReadOnlyDictionary<string, object?>? value);

    /// <summary>
    /// Called for each JsonTypeInfo the wrapped context resolves. Each branch returns after its own
    /// type, so at most one Apply runs per call. The snapshot factories give their identifier a
    /// null! placeholder so an instance can be built before any JSON is read. The deserializer then
    /// writes the real identifier through the replaced setter when the payload contains it.
    /// </summary>
    private static void ReadLikeReflection(System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo)
    {
        // Collections, dictionaries, enums and primitives have a Kind other than Object and no
        // properties to rewire, so they return here unchanged.
        if (typeInfo.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object)
            return;

        if (typeInfo.Type == typeof(BitAiConversationSnapshot))
        {
            // Apply's result is ignored here. If matching fails, the conversation type keeps its
            // generated metadata and no error is raised.
            Apply(typeInfo, static () => new BitAiConversationSnapshot { ConversationId = null! }, ConversationMembers);
            return;
        }

        // The message, artifact, run and step branches mirror the conversation branch, each with
        // its own identifier placeholder and member table.
        if (typeInfo.Type == typeof(BitAiMessageSnapshot))
        {
            Apply(typeInfo, static () => new BitAiMessageSnapshot { MessageId = null! }, MessageMembers);
            return;
        }

        if (typeInfo.Type == typeof(BitAiArtifactSnapshot))
        {
            Apply(typeInfo, static () => new BitAiArtifactSnapshot { ArtifactId = null! }, ArtifactMembers);
            return;
        }

        if (typeInfo.Type == typeof(BitAiAgentRunSnapshot))
        {
            Apply(typeInfo, static () => new BitAiAgentRunSnapshot { RunId = null! }, RunMembers);
            return;
        }

        if (typeInfo.Type == typeof(BitAiAgentStepSnapshot))
        {
            Apply(typeInfo, static () => new BitAiAgentStepSnapshot { StepId = null! }, StepMembers);
            return;
        }

        if (typeInfo.Type == typeof(BitAiAttachment))
        {
            // Only this branch uses Apply's result. The validation hook is added only when the
            // rewiring succeeded, so a failed match leaves attachments with neither the custom
            // factory nor the check.
            if (Apply(typeInfo, static () => CreateAttachment(), AttachmentMembers))
                typeInfo.OnDeserialized = static (value) =>
                {
                    // OnDeserialized runs after the object has been populated. The checks
                    // therefore see final values, including constructor defaults for members the
                    // JSON left out.
                    var attachment = (BitAiAttachment)value;
                    // A null id throws ArgumentNullException; an empty or whitespace-only id such
                    // as " " throws ArgumentException. Both report attachmentId as the parameter
                    // name.
                    ArgumentException.ThrowIfNullOrWhiteSpace(attachment.AttachmentId, "attachmentId");
                    // Only null is rejected here, with ArgumentNullException naming name; an empty
                    // or whitespace name passes.
                    ArgumentNullException.ThrowIfNull(attachment.Name, "name");
                };
        }
    }

    /// <summary>
    /// Returns true, and changes typeInfo, only when every settable generated property has a Member
    /// entry. Otherwise it returns false with typeInfo untouched, because setters are gathered in a
    /// first pass and installed only in a second. Table entries with no matching JSON property are
    /// simply never used.
    /// </summary>
    private static bool Apply(
        System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo,
        Func<object> create,
        Member[] members)
    {
        // The options' naming policy, or null when names are used as declared. property.Name is
        // already the JSON name, so table names are converted the same way before they are
        // compared.
        var naming = typeInfo.Options.PropertyNamingPolicy;
        // One slot per generated property, indexed like typeInfo.Properties. A null slot means
        // that property keeps whatever Set it was generated with.
        var setters = new Action<object, object?>?[typeInfo.Properties.Count];

        for (var index = 0; index < setters.Length; index++)
        {
            var property = typeInfo.Properties[index];
            // A property with neither accessor has nothing to replace, so it is skipped and its
            // slot stays null.
            if (property.Get is null && property.Set is null)
                continue;

            // This is an ordinal, case-sensitive comparison. With a camelCase policy,
            // ConvertName("ConversationId") gives "conversationId", which matches a generated
            // property named "conversationId". With no policy, the raw "ConversationId" is
            // compared. A JSON name that differs from the converted CLR name matches no entry.
            var member = Array.Find(members, m => string.Equals(naming?.ConvertName(m.Name) ?? m.Name, property.Name, StringComparison.Ordinal));
            // A settable property without an entry aborts the whole type before any setter is
            // installed. A getter-only property without an entry is tolerated and keeps a null
            // slot.
            if (member is null && property.Set is not null)
                return false;

            // An entry that is found is recorded even when the generated property had no setter.
            // Such a property becomes writable during deserialization through the accessor.
            setters[index] = member?.Set;
        }

        // This pass runs only after every property has been checked, which makes the change
        // all-or-nothing.
        for (var index = 0; index < setters.Length; index++)
        {
            // Null slots leave the generated Set in place, whether that is null or the original
            // delegate.
            if (setters[index] is { } setter)
                typeInfo.Properties[index].Set = setter;
        }

        // The factory replaces the generated way of creating the instance. The deserializer builds
        // the object through create and then writes members using the setters installed above.
        typeInfo.CreateObject = create;
        return true;
    }

    /// <summary>
    /// Name is the CLR property name before any naming policy is applied. Set takes the target and
    /// the boxed value, both typed as object, so one delegate type serves every table and every
    /// property type.
    /// </summary>
    private sealed record Member(string Name, Action<object, object?> Set);
}
