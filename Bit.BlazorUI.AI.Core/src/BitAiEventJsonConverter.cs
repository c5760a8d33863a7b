/*
 * Converts BitAi events to and from a flat JSON object whose "type" string selects the event kind.
 * Writing opens the object with the type, the timestamp and the shared ids. A type switch then
 * adds each event's own fields, leaving out null optional values. Reading parses the whole object
 * into a JsonElement, dispatches on "type" and looks each field up by name, so property order does
 * not matter to it. Nested payloads such as errors, citations and usage go through JsonSerializer
 * with metadata from the options that Wire picks, so both directions resolve types the same way.
 * Malformed fields surface as JsonException, while an unrecognized "type" reads as a null event.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Bit.BlazorUI;

/// <summary>
/// Serializes a <see cref="BitAiEvent"/>. The event base type is what application data rides on
/// (<see cref="BitAiCustomEvent"/> carries any <c>object</c>), so this writes the <c>type</c> discriminator
/// by hand - with <c>"type"</c> always the first property - and reads it back by member name, without
/// ever asking <see cref="JsonSerializer"/> to resolve the abstract type.
/// </summary>
public sealed class BitAiEventJsonConverter : JsonConverter<BitAiEvent>
{
    /// <inheritdoc />
    public override BitAiEvent? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null reads as a null event, and any token other than the start of an object is
        // rejected before parsing begins.
        if (reader.TokenType == JsonTokenType.Null) return null;
        if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("A BitAiEvent is a JSON object.");
        // ParseValue consumes the entire object and leaves the reader on its closing brace, which
        // is where Read must stop. The element is then read by property name, so "type" may appear
        // anywhere in the object.
        return ReadEvent(JsonElement.ParseValue(ref reader), Wire(options));
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, BitAiEvent value, JsonSerializerOptions options)
    {
        // Both arguments are checked before anything is written, so a null argument leaves the
        // writer untouched.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        // Wire supplies options whose resolver knows the nested payload types. Caller options
        // without the snapshot resolver are replaced as a whole, so their own settings do not
        // reach the payloads.
        WriteEvent(writer, value, Wire(options));
    }

    // Options that already carry the snapshot resolver are used as they are; any other options are
    // swapped for the conversation serializer's, so the payload types of the events always resolve.
    internal static JsonSerializerOptions Wire(JsonSerializerOptions options) =>
        options.TypeInfoResolverChain.Contains(BitAiSnapshotJson.Resolver)
            ? options
            : BitAiConversationSerializerOptions.Default.Json;

    // ---------------------------------------------------------------- read

    private static BitAiEvent? ReadEvent(JsonElement json, JsonSerializerOptions options)
    {
        // Without a string "type" there is nothing to dispatch on. A non-string "type" already
        // throws inside String, with a message that names the property.
        if (String(json, "type") is not { } type) throw new JsonException("A BitAiEvent has no 'type'.");
        // The current UTC time is used when the timestamp is missing, not a string, or not a
        // parseable date, so every event read here has one. Reading the same timestamp-less input
        // twice gives two different times.
        var timestamp = json.TryGetProperty("timestamp", out var enumeratedValue) &&
                        enumeratedValue.ValueKind == JsonValueKind.String &&
                        enumeratedValue.TryGetDateTimeOffset(out var value) ? value : DateTimeOffset.UtcNow;
        // messageId is read once here for every type. partId is read here too, but only the
        // part-scoped arms below assign it.
        var messageId = String(json, "messageId");
        var partId = String(json, "partId");
        try
        {
            // Each arm builds its event from constructor arguments and init properties. Required
            // and RequiredObject throw on missing fields, while String, Object, Boolean and Int32
            // leave optional ones null. The ?? and Value fallbacks fill defaults, such as Stop,
            // Completed, isTerminal true and isPartial false.
            BitAiEvent? result = type switch
            {
                "message.started" => new BitAiMessageStartedEvent(String(json, "role") is { Length: > 0 } roleName ? new BitAiRole(roleName) : null),
                "message.completed" => new BitAiMessageCompletedEvent(Value(json, "finishReason", options, BitAiFinishReason.Stop)),
                "part.started" => new BitAiPartStartedEvent(Required(json, "kind")) { PartId = partId, Attributes = Object<IReadOnlyDictionary<string, object?>>(json, "attributes", options) },
                "part.completed" => new BitAiPartCompletedEvent { PartId = partId },
                "text.delta" => new BitAiTextDeltaEvent(Required(json, "delta")) { PartId = partId },
                "reasoning.delta" => new BitAiReasoningDeltaEvent(Required(json, "delta")) { PartId = partId, Signature = String(json, "signature") },
                "status" => new BitAiStatusEvent(String(json, "status")),
                "usage.updated" => new BitAiUsageUpdatedEvent(Value(json, "usage", options, default(BitAiTokenUsage))),
                "metadata" => new BitAiMetadataEvent(RequiredObject<BitAiGenerationMetadata>(json, "metadata", options)),
                "error" => new BitAiErrorEvent(RequiredObject<BitAiError>(json, "error", options), Boolean(json, "isTerminal") ?? true),
                "custom" => new BitAiCustomEvent(Required(json, "name"), Element(json, "data")),
                "citation" => new BitAiCitationEvent(RequiredObject<BitAiCitation>(json, "citation", options)),
                "follow_ups" => new BitAiFollowUpsEvent(Object<IReadOnlyList<string>>(json, "followUps", options) ?? Array.Empty<string>()),
                "image" => new BitAiImageEvent(Required(json, "url")) { PartId = partId, Alt = String(json, "alt"), Width = Int32(json, "width"), Height = Int32(json, "height") },
                "file" => new BitAiFileEvent(RequiredObject<BitAiAttachment>(json, "attachment", options)) { PartId = partId },
                "artifact.created" => new BitAiArtifactCreatedEvent(Required(json, "artifactId"), (BitAiArtifactKind)Required(json, "kind"), String(json, "title") ?? "") { Language = String(json, "language"), Content = String(json, "content"), Url = String(json, "url"), Metadata = Object<IReadOnlyDictionary<string, object?>>(json, "metadata", options) },
                "artifact.delta" => new BitAiArtifactDeltaEvent(Required(json, "artifactId"), Required(json, "delta")),
                "artifact.completed" => new BitAiArtifactCompletedEvent(Required(json, "artifactId")) { Summary = String(json, "summary") },
                "agent.run.started" => new BitAiAgentRunStartedEvent(Required(json, "runId")) { AgentName = String(json, "agentName"), Goal = String(json, "goal") },
                "agent.plan" => new BitAiAgentPlanEvent(Required(json, "runId"), ReadPlan(json)),
                "agent.step.started" => new BitAiAgentStepStartedEvent(Required(json, "runId"), Required(json, "stepId"), String(json, "title")),
                "agent.step.completed" => new BitAiAgentStepCompletedEvent(Required(json, "runId"), Required(json, "stepId"), Value(json, "status", options, BitAiAgentStepStatus.Completed)) { Summary = String(json, "summary"), Error = Object<BitAiError>(json, "error", options) },
                "agent.run.completed" => new BitAiAgentRunCompletedEvent(Required(json, "runId"), Value(json, "status", options, BitAiAgentRunStatus.Completed)),
                "agent.input_requested" => new BitAiAgentInputRequestedEvent(Required(json, "runId"), Required(json, "prompt")) { Suggestions = Object<IReadOnlyList<string>>(json, "suggestions", options) },
                "structured.delta" => new BitAiStructuredDataDeltaEvent(Required(json, "jsonDelta")) { PartId = partId, SchemaName = String(json, "schemaName") },
                "structured" => new BitAiStructuredDataEvent(RequiredElement(json, "value")) { PartId = partId, SchemaName = String(json, "schemaName") },
                "generative_ui" => new BitAiGenerativeUiEvent(Required(json, "componentName"), RequiredElement(json, "props")) { PartId = partId, IsPartial = Boolean(json, "isPartial") ?? false },
                "generative_ui.delta" => new BitAiGenerativeUiDeltaEvent(Required(json, "componentName"), Required(json, "propsDelta")) { PartId = partId },
                "tool_call.started" => new BitAiToolCallStartedEvent(Required(json, "toolCallId"), Required(json, "toolName")) { Arguments = Element(json, "arguments"), Definition = Object<BitAiToolDefinition>(json, "definition", options) },
                "tool_call.delta" => new BitAiToolCallDeltaEvent(Required(json, "toolCallId"), Required(json, "argumentsDelta")),
                "tool_call.completed" => new BitAiToolCallCompletedEvent(Required(json, "toolCallId"), Element(json, "arguments")),
                "tool_call.progress" => new BitAiToolProgressEvent(Required(json, "toolCallId"), ReadProgress(json)),
                "tool_call.result" => new BitAiToolResultEvent(Required(json, "toolCallId"), ReadOutcome(json, options)),
                "tool_call.approval_requested" => new BitAiToolApprovalRequestedEvent(Required(json, "toolCallId")) { Reason = String(json, "reason"), AllowApproveAlways = Boolean(json, "allowApproveAlways") ?? true },
                _ => null // an event type this version does not know
            };
            // The shared timestamp and messageId are applied afterwards through a with-expression,
            // so no arm has to set them. An unmatched type skips this and returns null.
            return result is null ? null : result with { Timestamp = timestamp, MessageId = messageId };
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            // Exceptions from event constructors and value parsing are rewrapped so the message
            // names the event type, for example "The 'image' event is not valid: ...". The
            // JsonException thrown by the field helpers is not one of the filtered types, so it
            // passes through unwrapped.
            throw new JsonException($"The '{type}' event is not valid: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// A missing or non-array "steps" reads as an empty plan rather than failing. Each step needs a
    /// string stepId; a missing title becomes "", and detail stays optional. For example,
    /// {"steps":[{"stepId":"a"}]} gives one step with id "a", title "" and no detail.
    /// </summary>
    private static IReadOnlyList<BitAiAgentPlanStep> ReadPlan(JsonElement json)
    {
        if (!json.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array) return Array.Empty<BitAiAgentPlanStep>();
        var list = new List<BitAiAgentPlanStep>(steps.GetArrayLength());
        foreach (var step in steps.EnumerateArray()) list.Add(new BitAiAgentPlanStep(Required(step, "stepId"), String(step, "title") ?? "", String(step, "detail")));
        return list;
    }

    /// <summary>
    /// A missing or non-object "progress" gives the default progress value. fraction is kept only
    /// when it is a JSON number that parses to a finite double, and null otherwise. message follows
    /// the String rules, so a non-string message throws.
    /// </summary>
    private static BitAiToolProgress ReadProgress(JsonElement json)
    {
        if (!json.TryGetProperty("progress", out var progress) || progress.ValueKind != JsonValueKind.Object) return default;
        return new BitAiToolProgress(
            progress.TryGetProperty("fraction", out var fraction) && fraction.ValueKind == JsonValueKind.Number && fraction.TryGetDouble(out var value) && double.IsFinite(value) ? value : null,
            String(progress, "message"));
    }

    // --------------------------------------------------------------- write

    private static void WriteEvent(Utf8JsonWriter writer, BitAiEvent evt, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // type, timestamp and messageId open every event in that order. The timestamp is always
        // written, so on a round trip ReadEvent's fallback to the current time never applies.
        writer.WriteString("type", evt.Type);
        writer.WriteString("timestamp", evt.Timestamp);
        WriteString(writer, "messageId", evt.MessageId);
        // partId is written only for part-scoped events whose PartId is set, and it is read back
        // only by the arms that assign PartId.
        if (evt is BitAiPartScopedEvent { PartId: { } partId }) writer.WriteString("partId", partId);

        // Each case writes the fields that the matching ReadEvent arm reads, under the same names.
        // Renaming or adding a field on one side needs the same change on the other.
        switch (evt)
        {
            case BitAiMessageStartedEvent messageStarted:
                // The role goes out as its Value string, and the reader turns a missing or empty
                // role into a null role.
                writer.WriteString("role", messageStarted.Role.Value);
                break;
            case BitAiMessageCompletedEvent messageCompleted:
                WriteValue(writer, "finishReason", messageCompleted.FinishReason, options);
                break;
            case BitAiPartStartedEvent partStarted:
                writer.WriteString("kind", partStarted.Kind);
                // Attributes go through the serializer as a dictionary and are left out entirely
                // when null.
                WriteValue(writer, "attributes", partStarted.Attributes, options);
                break;
            case BitAiPartCompletedEvent:
                break;
            case BitAiTextDeltaEvent textDelta:
                writer.WriteString("delta", textDelta.Delta);
                break;
            case BitAiReasoningDeltaEvent reasoningDelta:
                writer.WriteString("delta", reasoningDelta.Delta);
                WriteString(writer, "signature", reasoningDelta.Signature);
                break;
            case BitAiStatusEvent status:
                WriteString(writer, "status", status.Status);
                break;
            case BitAiUsageUpdatedEvent usageUpdated:
                WriteValue(writer, "usage", usageUpdated.Usage, options);
                break;
            case BitAiMetadataEvent metadata:
                WriteValue(writer, "metadata", metadata.Metadata, options);
                break;
            case BitAiErrorEvent error:
                WriteValue(writer, "error", error.Error, options);
                // isTerminal is always written, so the reader's default of true only covers input
                // that lacks the property.
                writer.WriteBoolean("isTerminal", error.IsTerminal);
                break;
            case BitAiCustomEvent custom:
                writer.WriteString("name", custom.Name);
                // T is fixed to object, so Data is serialized with the object type info from these
                // options. On read, data comes back through Element as a raw JsonElement, not as
                // the type that was written.
                WriteValue<object?>(writer, "data", custom.Data, options);
                break;
            case BitAiCitationEvent citation:
                WriteValue(writer, "citation", citation.Citation, options);
                break;
            case BitAiFollowUpsEvent followUps:
                WriteValue(writer, "followUps", followUps.FollowUps, options);
                break;
            case BitAiImageEvent image:
                writer.WriteString("url", image.Url);
                WriteString(writer, "alt", image.Alt);
                // Width and height are written only when set. On read, Int32 yields null for
                // non-integers or values outside the int range, so those read back as absent
                // instead of failing.
                if (image.Width is { } width) writer.WriteNumber("width", width);
                if (image.Height is { } height) writer.WriteNumber("height", height);
                break;
            case BitAiFileEvent file:
                WriteValue(writer, "attachment", file.Attachment, options);
                break;
            case BitAiArtifactCreatedEvent artifactCreated:
                writer.WriteString("artifactId", artifactCreated.ArtifactId);
                // The artifact kind is written as its Value string, and ReadEvent converts that
                // string back with an explicit cast.
                writer.WriteString("kind", artifactCreated.Kind.Value);
                writer.WriteString("title", artifactCreated.Title);
                WriteString(writer, "language", artifactCreated.Language);
                WriteString(writer, "content", artifactCreated.Content);
                WriteString(writer, "url", artifactCreated.Url);
                WriteValue(writer, "metadata", artifactCreated.Metadata, options);
                break;
            case BitAiArtifactDeltaEvent artifactDelta:
                writer.WriteString("artifactId", artifactDelta.ArtifactId);
                writer.WriteString("delta", artifactDelta.Delta);
                break;
            case BitAiArtifactCompletedEvent artifactCompleted:
                writer.WriteString("artifactId", artifactCompleted.ArtifactId);
                WriteString(writer, "summary", artifactCompleted.Summary);
                break;
            case BitAiAgentRunStartedEvent runStarted:
                writer.WriteString("runId", runStarted.RunId);
                WriteString(writer, "agentName", runStarted.AgentName);
                WriteString(writer, "goal", runStarted.Goal);
                break;
            case BitAiAgentPlanEvent plan:
                writer.WriteString("runId", plan.RunId);
                // stepId and title are always written for each step and detail only when present,
                // which matches what ReadPlan requires and defaults.
                writer.WriteStartArray("steps");
                foreach (var step in plan.Steps)
                {
                    writer.WriteStartObject();
                    writer.WriteString("stepId", step.StepId);
                    writer.WriteString("title", step.Title);
                    WriteString(writer, "detail", step.Detail);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                break;
            case BitAiAgentStepStartedEvent stepStarted:
                writer.WriteString("runId", stepStarted.RunId);
                writer.WriteString("stepId", stepStarted.StepId);
                WriteString(writer, "title", stepStarted.Title);
                break;
            case BitAiAgentStepCompletedEvent stepCompleted:
                writer.WriteString("runId", stepCompleted.RunId);
                writer.WriteString("stepId", stepCompleted.StepId);
                // Status is a value type, so WriteValue always writes it, and the reader's
                // Completed fallback only applies to input without it.
                WriteValue(writer, "status", stepCompleted.Status, options);
                WriteString(writer, "summary", stepCompleted.Summary);
                WriteValue(writer, "error", stepCompleted.Error, options);
                break;
            case BitAiAgentRunCompletedEvent runCompleted:
                writer.WriteString("runId", runCompleted.RunId);
                WriteValue(writer, "status", runCompleted.Status, options);
                break;
            case BitAiAgentInputRequestedEvent inputRequested:
                writer.WriteString("runId", inputRequested.RunId);
                writer.WriteString("prompt", inputRequested.Prompt);
                WriteValue(writer, "suggestions", inputRequested.Suggestions, options);
                break;
            case BitAiStructuredDataDeltaEvent structuredDelta:
                writer.WriteString("jsonDelta", structuredDelta.JsonDelta);
                WriteString(writer, "schemaName", structuredDelta.SchemaName);
                break;
            case BitAiStructuredDataEvent structured:
                WriteElement(writer, "value", structured.Value);
                WriteString(writer, "schemaName", structured.SchemaName);
                break;
            case BitAiGenerativeUiEvent generativeUi:
                writer.WriteString("componentName", generativeUi.ComponentName);
                WriteElement(writer, "props", generativeUi.Props);
                writer.WriteBoolean("isPartial", generativeUi.IsPartial);
                break;
            case BitAiGenerativeUiDeltaEvent generativeUiDelta:
                writer.WriteString("componentName", generativeUiDelta.ComponentName);
                writer.WriteString("propsDelta", generativeUiDelta.PropsDelta);
                break;
            case BitAiToolCallStartedEvent toolCallStarted:
                writer.WriteString("toolCallId", toolCallStarted.ToolCallId);
                writer.WriteString("toolName", toolCallStarted.ToolName);
                // Arguments are written only when present. Element on the read side also treats a
                // JSON null as absent, so both forms read back as no arguments.
                if (toolCallStarted.Arguments is { } startedArguments) WriteElement(writer, "arguments", startedArguments);
                WriteValue(writer, "definition", toolCallStarted.Definition, options);
                break;
            case BitAiToolCallDeltaEvent toolCallDelta:
                writer.WriteString("toolCallId", toolCallDelta.ToolCallId);
                writer.WriteString("argumentsDelta", toolCallDelta.ArgumentsDelta);
                break;
            case BitAiToolCallCompletedEvent toolCallCompleted:
                writer.WriteString("toolCallId", toolCallCompleted.ToolCallId);
                if (toolCallCompleted.Arguments is { } completedArguments) WriteElement(writer, "arguments", completedArguments);
                break;
            case BitAiToolProgressEvent toolProgress:
                writer.WriteString("toolCallId", toolProgress.ToolCallId);
                // The progress object is written even when it is empty, so ReadProgress finds an
                // object, and a missing fraction reads back as null.
                writer.WriteStartObject("progress");
                if (toolProgress.Progress.Fraction is { } fraction) writer.WriteNumber("fraction", fraction);
                WriteString(writer, "message", toolProgress.Progress.Message);
                writer.WriteEndObject();
                break;
            case BitAiToolResultEvent toolResult:
                writer.WriteString("toolCallId", toolResult.ToolCallId);
                WriteOutcome(writer, toolResult.Outcome, options);
                break;
            case BitAiToolApprovalRequestedEvent approvalRequested:
                writer.WriteString("toolCallId", approvalRequested.ToolCallId);
                WriteString(writer, "reason", approvalRequested.Reason);
                writer.WriteBoolean("allowApproveAlways", approvalRequested.AllowApproveAlways);
                break;
            default:
                // Any event type not matched above throws here, with the writer left inside the
                // object opened at the start, rather than writing something ReadEvent could not
                // map back.
                throw new NotSupportedException($"'{evt.GetType().FullName}' ('{evt.Type}') is not an event of the BitAiEvent wire format. Send an application's own data as a {nameof(BitAiCustomEvent)}.");
        }

        // Closes the object that the event's first property was written into.
        writer.WriteEndObject();
    }

    private static void WriteOutcome(Utf8JsonWriter writer, BitAiToolOutcome outcome, JsonSerializerOptions options)
    {
        // isSuccess is always written, so ReadOutcome's failure branch for a missing flag is
        // reached only by other input. The remaining members are written only when present.
        writer.WriteStartObject("outcome");
        writer.WriteBoolean("isSuccess", outcome.IsSuccess);
        if (outcome.Value is { } value) WriteElement(writer, "value", value);
        WriteString(writer, "text", outcome.Text);
        WriteValue(writer, "error", outcome.Error, options);
        WriteValue(writer, "citations", outcome.Citations, options);
        // Duration is serialized as TimeSpan?, the same type ReadOutcome asks for when reading it
        // back.
        WriteValue(writer, "duration", outcome.Duration, options);
        WriteValue(writer, "metadata", outcome.Metadata, options);
        writer.WriteEndObject();
    }

    private static BitAiToolOutcome ReadOutcome(JsonElement json, JsonSerializerOptions options)
    {
        // Unlike the other nested objects, the outcome is mandatory, and a missing or non-object
        // value throws.
        if (!json.TryGetProperty("outcome", out var outcome) || outcome.ValueKind != JsonValueKind.Object)
            throw new JsonException("The 'tool_call.result' event has no 'outcome'.");
        var text = String(outcome, "text");
        // Anything other than isSuccess being literally true counts as a failure: false, a missing
        // flag, or a non-boolean value. A failure uses the stored error, or a tool-kind error with
        // a generic message. On success, a non-null value gives Success(value, text); otherwise
        // FromText(text ?? "") is used. For example, {"isSuccess":true,"text":"ok"} takes
        // FromText("ok").
        var result = Boolean(outcome, "isSuccess") is not true
            ? BitAiToolOutcome.Failure(Object<BitAiError>(outcome, "error", options) ?? new BitAiError("The tool failed.") { Kind = BitAiErrorKind.Tool })
            : Element(outcome, "value") is { } value ? BitAiToolOutcome.Success(value, text) : BitAiToolOutcome.FromText(text ?? "");
        // Text from the JSON overrides whatever the factory set, but the factory's text is kept
        // when the JSON has none. Citations, duration and metadata are replaced with the JSON's
        // values and are null when absent.
        return result with
        {
            Text = text ?? result.Text,
            Citations = Object<IReadOnlyList<BitAiCitation>>(outcome, "citations", options),
            Duration = Object<TimeSpan?>(outcome, "duration", options),
            Metadata = Object<IReadOnlyDictionary<string, object?>>(outcome, "metadata", options)
        };
    }

    // ----------------------------------------------------------- primitives

    private static string? String(JsonElement json, string name) => json.TryGetProperty(name, out var value)
        ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw new JsonException($"'{name}' is not a string.")
        }
        : null;

    /// <summary>
    /// A missing property and a JSON null both throw, while an empty string is accepted.
    /// </summary>
    private static string Required(JsonElement json, string name) => String(json, name) ?? throw new JsonException($"'{name}' is missing.");

    /// <summary>
    /// This helper is lenient: a non-boolean value yields null instead of throwing, so the callers'
    /// ?? defaults apply. For example, "isTerminal":"false" reads as true.
    /// </summary>
    private static bool? Boolean(JsonElement json, string name) => json.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

    /// <summary>
    /// A non-number, a fractional number or a value outside the int range all yield null.
    /// </summary>
    private static int? Int32(JsonElement json, string name) => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Only a JSON null is treated as absent. Any other kind, such as a string or an array, is
    /// returned unchecked.
    /// </summary>
    private static JsonElement? Element(JsonElement json, string name) => json.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    /// <summary>
    /// Only the property has to exist. Unlike Element, a JSON null is accepted and returned as a
    /// Null-kind element.
    /// </summary>
    private static JsonElement RequiredElement(JsonElement json, string name) => json.TryGetProperty(name, out var value) ? value : throw new JsonException($"'{name}' is missing.");

    /// <summary>
    /// A missing or null property gives default(T). Otherwise the value is deserialized with
    /// metadata from the options, so T must be known to that resolver.
    /// </summary>
    private static T? Object<T>(JsonElement json, string name, JsonSerializerOptions options) => json.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
        ? JsonSerializer.Deserialize(value, TypeInfo<T>(options))
        : default;

    /// <summary>
    /// This throws both when the property is absent and when its JSON deserializes to null.
    /// </summary>
    private static T RequiredObject<T>(JsonElement json, string name, JsonSerializerOptions options) where T : class => Object<T>(json, name, options) ?? throw new JsonException($"'{name}' is missing.");

    /// <summary>
    /// The fallback covers a missing or null property only. A present value of the wrong shape
    /// fails inside the deserializer.
    /// </summary>
    private static T Value<T>(JsonElement json, string name, JsonSerializerOptions options, T fallback) where T : struct => json.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
        ? JsonSerializer.Deserialize(value, TypeInfo<T>(options))
        : fallback;

    private static void WriteString(Utf8JsonWriter writer, string name, string? value)
    {
        // A null value leaves the property out entirely, and String maps the missing property back
        // to null on read.
        if (value is not null) writer.WriteString(name, value);
    }

    private static void WriteElement(Utf8JsonWriter writer, string name, JsonElement value)
    {
        writer.WritePropertyName(name);
        // A default JsonElement has no document behind it, so it is written as JSON null instead
        // of being passed to WriteTo.
        if (value.ValueKind == JsonValueKind.Undefined) writer.WriteNullValue();
        else value.WriteTo(writer);
    }

    private static void WriteValue<T>(Utf8JsonWriter writer, string name, T value, JsonSerializerOptions options)
    {
        // Null references and empty Nullables are skipped, while non-nullable value types are
        // always written.
        if (value is null) return;
        writer.WritePropertyName(name);
        JsonSerializer.Serialize(writer, value, TypeInfo<T>(options));
    }

    /// <summary>
    /// GetTypeInfo for typeof(T) returns metadata typed to T, so the cast holds, and Serialize and
    /// Deserialize then use only the metadata from these options.
    /// </summary>
    private static JsonTypeInfo<T> TypeInfo<T>(JsonSerializerOptions options) => (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
}
