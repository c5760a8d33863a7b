/*
 * Converts a live conversation (its messages, artifacts, agent runs and extension bags) into a
 * tree of snapshot records and back, and turns that snapshot into JSON and back. ToSnapshot walks
 * the live objects, and ToConversation rebuilds them in a fixed order: artifacts, then runs, then
 * messages, then title and timestamps, so that a message's RunId can be found among the runs
 * already attached. Every JSON call gets its type info through Resolve, which adds the package
 * resolver to options that have none and caches the result per options instance. The SnapshotPart
 * and RestorePart hooks on the options can take over the conversion of any single part. Anything
 * still in flight when it was captured is restored as Cancelled.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Bit.BlazorUI;

/// <summary>Converts between a live conversation and its portable snapshot.</summary>
public static class BitAiConversationSerializer
{
    /// <summary>Creates a portable snapshot of a conversation and its artifacts and runs.</summary>
    public static BitAiConversationSnapshot ToSnapshot(BitAiConversation conversation, BitAiConversationSerializerOptions? options = null)
    {
        // A null conversation throws at once; null options fall back to the shared Default
        // instance.
        ArgumentNullException.ThrowIfNull(conversation);
        options ??= BitAiConversationSerializerOptions.Default;

        // Messages keep their list order, while artifacts and runs come from the Values of their
        // dictionaries. Extensions go through ToJsonDictionary, so an empty bag is written as null
        // rather than as an empty object.
        return new()
        {
            ConversationId = conversation.ConversationId,
            Title = conversation.Title,
            CreatedAt = conversation.CreatedAt,
            UpdatedAt = conversation.UpdatedAt,
            Messages = conversation.Messages.Select(m => ToSnapshot(m, options)).ToArray(),
            Artifacts = conversation.Artifacts.Values.Select(a => ToSnapshot(a, options.Json)).ToArray(),
            Runs = conversation.Runs.Values.Select(ToSnapshot).ToArray(),
            Extensions = ToJsonDictionary(conversation.Extensions, options.Json)
        };
    }

    /// <summary>Rehydrates a conversation from a snapshot.</summary>
    public static BitAiConversation ToConversation(BitAiConversationSnapshot snapshot, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        options ??= BitAiConversationSerializerOptions.Default;

        // Only the id is passed to the constructor; the title and timestamps are applied at the
        // end of this method.
        var conversation = new BitAiConversation(snapshot.ConversationId);

        // Artifacts and runs are attached first so message parts can reference them.
        foreach (var artifactSnapshot in snapshot.Artifacts)
        {
            // Metadata comes back with JsonElement values, not the .NET types it held before
            // capture.
            var artifact = new BitAiArtifact(artifactSnapshot.ArtifactId, artifactSnapshot.Kind, artifactSnapshot.Title)
            {
                Language = artifactSnapshot.Language,
                Url = artifactSnapshot.Url,
                Metadata = FromJsonDictionary(artifactSnapshot.Metadata)
            };
            // IsStreaming is restored exactly as stored; it is not turned into a cancelled state
            // the way message and tool-call statuses are.
            artifact.RestoreState(artifactSnapshot.Content, artifactSnapshot.Version, artifactSnapshot.IsStreaming,
                artifactSnapshot.CreatedAt, artifactSnapshot.UpdatedAt, artifactSnapshot.Versions);
            conversation.AttachArtifact(artifact);
        }

        foreach (var runSnapshot in snapshot.Runs)
        {
            var run = new BitAiAgentRun(runSnapshot.RunId, runSnapshot.AgentName);
            // The steps are passed as a lazy Select, so each step is built with its id and title,
            // given its Detail, and restored with its status, times and tool-call ids only when
            // RestoreState enumerates them.
            run.RestoreState(runSnapshot.Status, runSnapshot.Goal, runSnapshot.PendingPrompt, runSnapshot.PendingSuggestions,
                runSnapshot.StartedAt, runSnapshot.CompletedAt, runSnapshot.Usage, runSnapshot.Error,
                runSnapshot.Steps.Select(s =>
                {
                    var step = new BitAiAgentStep(s.StepId, s.Title) { Detail = s.Detail };
                    step.RestoreState(s.Status, s.Summary, s.Error, s.StartedAt, s.CompletedAt, s.ToolCallIds);
                    return step;
                }));
            conversation.AttachRun(run);
        }

        foreach (var messageSnapshot in snapshot.Messages)
        {
            // Passing the conversation lets ToMessage look up the message's RunId among the runs
            // attached above.
            conversation.AddMessage(ToMessage(messageSnapshot, options, conversation));
        }

        // Extension values stay JsonElement, and a key that is already present is overwritten.
        if (snapshot.Extensions is not null)
        {
            foreach (var (key, value) in snapshot.Extensions)
            {
                conversation.Extensions[key] = value;
            }
        }

        // These run after every add, so the stored title and times are the final values, whatever
        // the earlier calls did to them.
        conversation.SetTitle(snapshot.Title);
        conversation.RestoreTimestamps(snapshot.CreatedAt, snapshot.UpdatedAt);

        return conversation;
    }

    /// <summary>Serializes a conversation to the portable JSON wire shape.</summary>
    public static string ToJson(BitAiConversationSnapshot snapshot, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Null options use Default.Json; the snapshot type info comes from Resolve, so options
        // without a resolver still work.
        return JsonSerializer.Serialize(snapshot, TypeInfo<BitAiConversationSnapshot>((options ?? BitAiConversationSerializerOptions.Default).Json));
    }

    /// <summary>Parses the portable JSON wire shape.</summary>
    public static BitAiConversationSnapshot SnapshotFromJson(string json, BitAiConversationSerializerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Input that parses to null, such as the literal null, is reported as a JsonException
        // instead of being returned.
        return JsonSerializer.Deserialize(json,
            TypeInfo<BitAiConversationSnapshot>((options ?? BitAiConversationSerializerOptions.Default).Json))
            ?? throw new JsonException("The JSON did not contain a conversation snapshot.");
    }

    /// <summary>Rehydrates a conversation from the portable JSON wire shape.</summary>
    public static BitAiConversation FromJson(string json, BitAiConversationSerializerOptions? options = null)
        => ToConversation(SnapshotFromJson(json, options), options);

    /// <summary>
    /// Captures a single message. The core's <see cref="BitAiMessage"/> always takes the rich
    /// overload; other <see cref="IBitAiMessage"/> implementations are captured as text only.
    /// </summary>
    internal static BitAiMessageSnapshot ToMessageSnapshot(IBitAiMessage message, BitAiConversationSerializerOptions options)
        => message is BitAiMessage m
            ? ToSnapshot(m, options)
            : new BitAiMessageSnapshot
            {
                MessageId = message.MessageId,
                Role = message.Role,
                CreatedAt = message.CreatedAt,
                Status = message.Status,
                Metadata = message.Metadata,
                Parts = message.Parts.Select(p => p is BitAiMessagePart mp
                    ? ToSnapshot(mp, options)
                    : new BitAiPartSnapshot { PartId = p.PartId, Kind = p.Kind, Text = (p as IBitAiTextualPart)?.Text }).ToArray(),
                Attachments = message.Attachments
            };

    /// <summary>
    /// The conversation may be null; then a stored RunId is not resolved and the message is
    /// restored with no run.
    /// </summary>
    internal static BitAiMessage ToMessage(BitAiMessageSnapshot messageSnapshot, BitAiConversationSerializerOptions options, BitAiConversation? conversation)
    {
        // Only the role, id and creation time are set here; every other piece of state is applied
        // after the parts below.
        var message = new BitAiMessage(messageSnapshot.Role, messageSnapshot.MessageId) { CreatedAt = messageSnapshot.CreatedAt };

        foreach (var partSnapshot in messageSnapshot.Parts)
        {
            // The caller's resolver decides first, so it can replace a built-in part as well as add a new kind.
            var part = options.RestorePart?.Invoke(partSnapshot) ?? RestoreBuiltIn(partSnapshot, options);
            // Parts that come back null are dropped instead of being added to the message.
            if (part is not null) message.AddPart<BitAiMessagePart>(part);
        }

        // Attachments, citations and extensions are added in snapshot order. Follow-ups are set
        // only when the list has at least one entry, so a null or empty list leaves the message's
        // default.
        foreach (var attachment in messageSnapshot.Attachments) message.AddAttachment(attachment);
        foreach (var citation in messageSnapshot.Citations) message.AddCitation(citation);
        if (messageSnapshot.Extensions is not null)
        {
            foreach (var (key, value) in messageSnapshot.Extensions) message.Extensions[key] = value;
        }
        if (messageSnapshot.FollowUps is { Count: > 0 } followUps) message.SetFollowUps(followUps);

        // A snapshot taken mid-generation must not claim the stream is still running.
        var status = messageSnapshot.Status is BitAiMessageStatus.Pending or BitAiMessageStatus.Streaming
            ? BitAiMessageStatus.Cancelled
            : messageSnapshot.Status;

        // The status here is the adjusted one. For example, a message captured as Streaming is
        // restored as Cancelled, while Completed or Failed stays as it was.
        message.Restore(status, messageSnapshot.Metadata, messageSnapshot.Error, messageSnapshot.Feedback,
            messageSnapshot.FeedbackComment, messageSnapshot.RunId is { } runId ? conversation?.FindRun(runId) : null);

        return message;
    }

    /// <summary>
    /// Each part goes through the part overload below, so the SnapshotPart hook sees every part of
    /// a core message.
    /// </summary>
    private static BitAiMessageSnapshot ToSnapshot(BitAiMessage message, BitAiConversationSerializerOptions options) => new()
    {
        MessageId = message.MessageId,
        Role = message.Role,
        CreatedAt = message.CreatedAt,
        Status = message.Status,
        Metadata = message.Metadata,
        Error = message.Error,
        Feedback = message.Feedback,
        FeedbackComment = message.FeedbackComment,
        FollowUps = message.FollowUps,
        RunId = message.Run?.RunId,
        Parts = message.Parts.Select(p => ToSnapshot(p, options)).ToArray(),
        Attachments = message.Attachments,
        Citations = message.Citations,
        Extensions = ToJsonDictionary(message.Extensions, options.Json)
    };

    /// <summary>
    /// When the hook returns null, the built-in mapping below is used.
    /// </summary>
    private static BitAiPartSnapshot ToSnapshot(BitAiMessagePart part, BitAiConversationSerializerOptions options)
    {
        // A host may replace how any part is written, built-in or its own.
        if (options.SnapshotPart?.Invoke(part) is { } snapshot)
        {
            return snapshot;
        }

        // s holds the fields every part shares; each case copies it with a with-expression and
        // fills in only its own fields.
        var s = new BitAiPartSnapshot { PartId = part.PartId, Kind = part.Kind };

        // Cases are tested in order, so a part that matches several types takes the first arm that
        // fits. The IBitAiTextualPart arm catches any remaining type that exposes text, and any
        // other type keeps only its id and kind.
        return part switch
        {
            BitAiReasoningPart reasoning => s with { Text = reasoning.Text, Signature = reasoning.Signature, StartedAt = reasoning.StartedAt, CompletedAt = reasoning.CompletedAt },
            BitAiCodePart code => s with { Text = code.Text, Language = code.Language, FileName = code.FileName },
            BitAiTextPart text => s with { Text = text.Text },
            BitAiImagePart image => s with { Url = image.Url, Alt = image.Alt, Caption = image.Caption, Width = image.Width, Height = image.Height },
            BitAiFilePart file => s with { Attachment = file.Attachment },
            BitAiCitationPart citation => s with { Citation = citation.Citation },
            BitAiSourcesPart sources => s with { CitationIds = sources.CitationIds },
            BitAiToolCallPart toolCall => s with
            {
                ToolCallId = toolCall.ToolCallId,
                ToolName = toolCall.ToolName,
                Definition = toolCall.Definition,
                Arguments = toolCall.Arguments,
                // What the model actually produced, kept verbatim when `Arguments` could not parse it.
                RawArguments = toolCall.Arguments is null ? toolCall.RawArguments : null,
                ToolStatus = toolCall.Status,
                Approval = toolCall.Approval,
                ApprovalReason = toolCall.ApprovalReason,
                ToolStartedAt = toolCall.StartedAt,
                CompletedAt = toolCall.CompletedAt,
                Outcome = toolCall.Result is { } outcome ? BitAiToolOutcomeSnapshot.From(outcome) : null
            },
            BitAiToolResultPart result => s with { ToolCallId = result.ToolCallId, ToolName = result.ToolName, Outcome = BitAiToolOutcomeSnapshot.From(result.Outcome) },
            BitAiArtifactPart artifact => s with { ArtifactId = artifact.ArtifactId, ArtifactVersion = artifact.ArtifactVersion },
            BitAiStructuredDataPart structured => s with { SchemaName = structured.SchemaName, Data = structured.Value, Text = structured.Value is null ? structured.RawJson : null },
            BitAiGenerativeUiPart generativeUi => s with { ComponentName = generativeUi.ComponentName, Data = generativeUi.Props },
            BitAiErrorPart error => s with { Error = error.Error },
            BitAiCustomJsonPart custom => s with { Data = custom.Data, Text = custom.Text },
            IBitAiTextualPart textual => s with { Text = textual.Text },
            _ => s
        };
    }

    /// <summary>
    /// Dispatches on the Kind string. A case with a when-guard that fails drops through to default.
    /// For example, an "image" with an empty Url becomes a custom JSON part instead of an image.
    /// </summary>
    private static BitAiMessagePart? RestoreBuiltIn(BitAiPartSnapshot snapshot, BitAiConversationSerializerOptions options)
    {
        switch (snapshot.Kind)
        {
            case "text":
                // A missing Text becomes an empty string here and in the markdown, reasoning and
                // code cases.
                return new BitAiTextPart(snapshot.Text ?? string.Empty, snapshot.PartId);

            case "markdown":
                return new BitAiMarkdownPart(snapshot.Text ?? string.Empty, snapshot.PartId);

            case "reasoning":
                var reasoning = new BitAiReasoningPart(snapshot.Text ?? string.Empty, snapshot.PartId)
                {
                    Signature = snapshot.Signature
                };
                // When no start time was stored, the value set by the constructor is kept.
                reasoning.RestoreTimings(snapshot.StartedAt ?? reasoning.StartedAt, snapshot.CompletedAt);
                return reasoning;

            case "code":
                return new BitAiCodePart(snapshot.Text ?? string.Empty, snapshot.Language, snapshot.PartId)
                {
                    FileName = snapshot.FileName
                };

            case "image" when !string.IsNullOrEmpty(snapshot.Url):
                return new BitAiImagePart(snapshot.Url!, snapshot.PartId) { Alt = snapshot.Alt, Caption = snapshot.Caption, Width = snapshot.Width, Height = snapshot.Height };

            case "file" when snapshot.Attachment is { } attachment:
                return new BitAiFilePart(attachment, snapshot.PartId);

            case "citation" when snapshot.Citation is { } citation:
                return new BitAiCitationPart(citation, snapshot.PartId);

            case "sources":
                return new BitAiSourcesPart(snapshot.PartId) { CitationIds = snapshot.CitationIds };

            // Both the call id and the tool name are required; if either is missing, the part is
            // restored through default.
            case "tool-call" when snapshot.ToolCallId is { } toolCallId && snapshot.ToolName is { } toolName:
                var toolCall = new BitAiToolCallPart(toolCallId, toolName, snapshot.PartId)
                {
                    Definition = snapshot.Definition,
                    ApprovalReason = snapshot.ApprovalReason
                };
                // A missing status counts as Pending. Every in-flight state (Pending, Streaming,
                // AwaitingApproval, Running) becomes Cancelled, so no call looks as if it could
                // still finish.
                var status = snapshot.ToolStatus ?? BitAiToolCallStatus.Pending;
                if (status is BitAiToolCallStatus.Pending or BitAiToolCallStatus.Streaming or BitAiToolCallStatus.AwaitingApproval or BitAiToolCallStatus.Running)
                {
                    status = BitAiToolCallStatus.Cancelled;
                }
                // A missing Approval becomes the enum's default value, and the outcome is
                // converted back only when one was stored.
                toolCall.RestoreState(snapshot.Arguments, snapshot.RawArguments, status, snapshot.Approval.GetValueOrDefault(),
                    snapshot.Outcome?.ToOutcome(), snapshot.ToolStartedAt, snapshot.CompletedAt);
                return toolCall;

            // A tool result needs both a call id and an outcome; otherwise it goes through
            // default.
            case "tool-result" when snapshot.ToolCallId is { } toolResultCallId && snapshot.Outcome is { } toolOutcome:
                return new BitAiToolResultPart(toolResultCallId, toolOutcome.ToOutcome(), snapshot.PartId) { ToolName = snapshot.ToolName };

            case "artifact" when snapshot.ArtifactId is { } artifactId:
                return new BitAiArtifactPart(artifactId, snapshot.PartId) { ArtifactVersion = snapshot.ArtifactVersion };

            // When parsed Data is present it is used directly. Otherwise the next case handles the
            // raw text that the writer stored when Value was null.
            case "structured-data" when snapshot.Data is { } structuredData:
                return new BitAiStructuredDataPart(structuredData, snapshot.SchemaName, snapshot.PartId);

            case "structured-data":
                var unparsed = new BitAiStructuredDataPart(snapshot.SchemaName, snapshot.PartId);
                // The raw text is fed in as a single chunk, and Complete closes the part so it is
                // not left mid-stream.
                unparsed.Append(snapshot.Text);
                unparsed.Complete();
                return unparsed;

            case "generative-ui" when snapshot.ComponentName is { } componentName:
                var ui = new BitAiGenerativeUiPart(componentName, snapshot.PartId);
                // Props are optional; the part is completed in either case.
                if (snapshot.Data is { } props) ui.SetProps(props);
                ui.Complete();
                return ui;

            case "error" when snapshot.Error is { } error:
                return new BitAiErrorPart(error, snapshot.PartId);

            default:
                // Covers unknown kinds and known kinds that lack a required field. Stored Data is
                // used when present; otherwise the whole part snapshot is serialized, so none of
                // its fields are lost.
                var data = snapshot.Data ?? JsonSerializer.SerializeToElement(snapshot, TypeInfo<BitAiPartSnapshot>(options.Json));
                return new BitAiCustomJsonPart(snapshot.Kind, data, snapshot.PartId) { Text = snapshot.Text };
        }
    }

    /// <summary>
    /// Versions is copied into an array, and metadata is converted to JsonElement values with the
    /// given options.
    /// </summary>
    private static BitAiArtifactSnapshot ToSnapshot(BitAiArtifact artifact, JsonSerializerOptions json) => new()
    {
        ArtifactId = artifact.ArtifactId,
        Kind = artifact.Kind,
        Title = artifact.Title,
        Content = artifact.Content,
        Language = artifact.Language,
        Url = artifact.Url,
        Version = artifact.Version,
        IsStreaming = artifact.IsStreaming,
        CreatedAt = artifact.CreatedAt,
        UpdatedAt = artifact.UpdatedAt,
        Versions = artifact.Versions.ToArray(),
        Metadata = ToJsonDictionary(artifact.Metadata, json)
    };

    /// <summary>
    /// Takes no options because no field of a run or step goes through JSON conversion; each step's
    /// ToolCallIds are copied into an array.
    /// </summary>
    private static BitAiAgentRunSnapshot ToSnapshot(BitAiAgentRun run) => new()
    {
        RunId = run.RunId,
        AgentName = run.AgentName,
        Goal = run.Goal,
        Status = run.Status,
        PendingPrompt = run.PendingPrompt,
        PendingSuggestions = run.PendingSuggestions,
        StartedAt = run.StartedAt,
        CompletedAt = run.CompletedAt,
        Usage = run.Usage,
        Error = run.Error,
        Steps = run.Steps.Select(s => new BitAiAgentStepSnapshot
        {
            StepId = s.StepId,
            Title = s.Title,
            Detail = s.Detail,
            Status = s.Status,
            Summary = s.Summary,
            Error = s.Error,
            StartedAt = s.StartedAt,
            CompletedAt = s.CompletedAt,
            ToolCallIds = s.ToolCallIds.ToArray()
        }).ToArray()
    };

    /// <summary>
    /// Null or empty input gives null. JsonElement values are kept as they are; any other value is
    /// serialized through the object type info, and keys are compared ordinally.
    /// </summary>
    internal static IReadOnlyDictionary<string, JsonElement>? ToJsonDictionary(IReadOnlyDictionary<string, object?>? values, JsonSerializerOptions json)
    {
        if (values is null || values.Count == 0) return null;

        // The options are resolved once and the object type info is fetched once, before the loop,
        // instead of once for each entry.
        var settings = Resolve(json);
        var objectInfo = settings.GetTypeInfo(typeof(object));
        var fallsBackToReflection = FallsBackToReflection(settings);
        var result = new Dictionary<string, JsonElement>(values.Count, StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            try
            {
                // A later duplicate key cannot occur in a dictionary source, so each key is
                // written exactly once.
                result[key] = value is JsonElement element ? element : JsonSerializer.SerializeToElement(value, objectInfo);
            }
            catch (NotSupportedException) when (fallsBackToReflection)
            {
                // A value the reflection fallback cannot serialize is skipped so the rest of the snapshot survives.
            }
        }

        return result;
    }

    /// <summary>
    /// Reports whether any resolver in the options' chain is a DefaultJsonTypeInfoResolver, which
    /// is the reflection-based resolver.
    /// </summary>
    private static bool FallsBackToReflection(JsonSerializerOptions settings)
    {
        foreach (var resolver in settings.TypeInfoResolverChain)
        {
            if (resolver is DefaultJsonTypeInfoResolver) return true;
        }
        return false;
    }

    /// <summary>
    /// Null stays null. Every value becomes a boxed JsonElement under an ordinal key comparer; no
    /// value is converted back to its original type.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?>? FromJsonDictionary(IReadOnlyDictionary<string, JsonElement>? values)
        => values is null ? null : values.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal);

    /// <summary>
    /// Keyed by the caller's options instance, so a cached copy lives only as long as the options
    /// it was made from.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> WithPackageMetadata = new();

    /// <summary>
    /// A caller's options, with the package's metadata added when they pinned no resolver.
    /// Options that already carry a resolver are used as they are. Cached per options instance.
    /// </summary>
    internal static JsonSerializerOptions Resolve(JsonSerializerOptions json) => json.TypeInfoResolver is null
        ? WithPackageMetadata.GetValue(json, static settings => new(settings) { TypeInfoResolver = BitAiSnapshotJson.Resolver })
        : json;

    /// <summary>
    /// The cast relies on the resolved options returning type info for exactly T.
    /// </summary>
    internal static JsonTypeInfo<T> TypeInfo<T>(JsonSerializerOptions json)
        => (JsonTypeInfo<T>)Resolve(json).GetTypeInfo(typeof(T));
}
