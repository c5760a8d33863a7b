#nullable enable

namespace Bit.BlazorUI
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.3018")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiConversationSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiRequestSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiApprovalResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiError))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiCitation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiAttachment))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiToolDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiTokenUsage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiGenerationMetadata))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiCitation>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<string>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Nullable<global::System.TimeSpan>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiFinishReason))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiAgentRunStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiAgentStepStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiPartSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiRole))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.BlazorUI.BitAiArtifactKind))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, object>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, object>[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<object>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(object[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<string>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonNode))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonArray))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(bool))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(int))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(long))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(float))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(double))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(decimal))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.DateTime))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.DateTimeOffset))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.TimeSpan))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Guid))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Uri))]
    internal sealed partial class BitAiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAgentRunStatus> BitAiAgentRunStatus => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAgentRunStatus>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiAgentRunStatus));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAgentStepStatus> BitAiAgentStepStatus => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAgentStepStatus>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiAgentStepStatus));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiApprovalDecision> BitAiApprovalDecision => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiApprovalDecision>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiApprovalDecision));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiArtifactKind> BitAiArtifactKind => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiArtifactKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiArtifactKind));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAttachmentKind> BitAiAttachmentKind => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAttachmentKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiAttachmentKind));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAttachmentStatus> BitAiAttachmentStatus => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiAttachmentStatus>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiAttachmentStatus));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiErrorKind> BitAiErrorKind => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiErrorKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiErrorKind));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiFeedbackKind> BitAiFeedbackKind => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiFeedbackKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiFeedbackKind));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiFinishReason> BitAiFinishReason => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiFinishReason>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiFinishReason));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiMessageStatus> BitAiMessageStatus => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiMessageStatus>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiMessageStatus));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiResponseFormatKind> BitAiResponseFormatKind => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiResponseFormatKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiResponseFormatKind));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiRole> BitAiRole => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiRole>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiRole));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiSourceKind> BitAiSourceKind => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiSourceKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiSourceKind));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolRisk> BitAiToolRisk => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolRisk>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiToolRisk));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(decimal))
            {
                return Create_Decimal(options);
            }

            if (type == typeof(decimal?))
            {
                return Create_NullableDecimal(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }

            if (type == typeof(float))
            {
                return Create_Single(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAgentRunSnapshot))
            {
                return Create_BitAiAgentRunSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAgentRunStatus))
            {
                return Create_BitAiAgentRunStatus(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAgentStepSnapshot))
            {
                return Create_BitAiAgentStepSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAgentStepStatus))
            {
                return Create_BitAiAgentStepStatus(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiApprovalDecision))
            {
                return Create_BitAiApprovalDecision(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiApprovalDecision?))
            {
                return Create_NullableBitAiApprovalDecision(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiApprovalResponse))
            {
                return Create_BitAiApprovalResponse(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiArtifactKind))
            {
                return Create_BitAiArtifactKind(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiArtifactSnapshot))
            {
                return Create_BitAiArtifactSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiArtifactVersion))
            {
                return Create_BitAiArtifactVersion(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAttachment))
            {
                return Create_BitAiAttachment(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAttachmentKind))
            {
                return Create_BitAiAttachmentKind(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiAttachmentStatus))
            {
                return Create_BitAiAttachmentStatus(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiCitation))
            {
                return Create_BitAiCitation(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiCitationSource))
            {
                return Create_BitAiCitationSource(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiConversationSnapshot))
            {
                return Create_BitAiConversationSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiError))
            {
                return Create_BitAiError(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiErrorKind))
            {
                return Create_BitAiErrorKind(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiEvent))
            {
                return Create_BitAiEvent(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiFeedbackKind))
            {
                return Create_BitAiFeedbackKind(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiFinishReason))
            {
                return Create_BitAiFinishReason(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiGenerationMetadata))
            {
                return Create_BitAiGenerationMetadata(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiMessageSnapshot))
            {
                return Create_BitAiMessageSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiMessageStatus))
            {
                return Create_BitAiMessageStatus(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiPartSnapshot))
            {
                return Create_BitAiPartSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiRequestOptions))
            {
                return Create_BitAiRequestOptions(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiRequestSnapshot))
            {
                return Create_BitAiRequestSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiResponseFormat))
            {
                return Create_BitAiResponseFormat(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiResponseFormat?))
            {
                return Create_NullableBitAiResponseFormat(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiResponseFormatKind))
            {
                return Create_BitAiResponseFormatKind(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiRole))
            {
                return Create_BitAiRole(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiSourceKind))
            {
                return Create_BitAiSourceKind(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiTokenUsage))
            {
                return Create_BitAiTokenUsage(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolCallStatus))
            {
                return Create_BitAiToolCallStatus(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolCallStatus?))
            {
                return Create_NullableBitAiToolCallStatus(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolChoice))
            {
                return Create_BitAiToolChoice(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolChoice?))
            {
                return Create_NullableBitAiToolChoice(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolDefinition))
            {
                return Create_BitAiToolDefinition(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot))
            {
                return Create_BitAiToolOutcomeSnapshot(options);
            }

            if (type == typeof(global::Bit.BlazorUI.BitAiToolRisk))
            {
                return Create_BitAiToolRisk(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<string, object>))
            {
                return Create_DictionaryStringObject(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<string, object>[]))
            {
                return Create_DictionaryStringObjectArray(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>))
            {
                return Create_IReadOnlyDictionaryStringJsonElement(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>))
            {
                return Create_IReadOnlyDictionaryStringObject(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>))
            {
                return Create_IReadOnlyListBitAiAgentRunSnapshot(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentStepSnapshot>))
            {
                return Create_IReadOnlyListBitAiAgentStepSnapshot(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiArtifactSnapshot>))
            {
                return Create_IReadOnlyListBitAiArtifactSnapshot(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiArtifactVersion>))
            {
                return Create_IReadOnlyListBitAiArtifactVersion(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAttachment>))
            {
                return Create_IReadOnlyListBitAiAttachment(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiCitation>))
            {
                return Create_IReadOnlyListBitAiCitation(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiMessageSnapshot>))
            {
                return Create_IReadOnlyListBitAiMessageSnapshot(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiPartSnapshot>))
            {
                return Create_IReadOnlyListBitAiPartSnapshot(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiToolDefinition>))
            {
                return Create_IReadOnlyListBitAiToolDefinition(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<object>))
            {
                return Create_ListObject(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }

            if (type == typeof(global::System.ReadOnlyMemory<byte>))
            {
                return Create_ReadOnlyMemoryByte(options);
            }

            if (type == typeof(global::System.ReadOnlyMemory<byte>?))
            {
                return Create_NullableReadOnlyMemoryByte(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement))
            {
                return Create_JsonElement(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement?))
            {
                return Create_NullableJsonElement(options);
            }

            if (type == typeof(global::System.Text.Json.Nodes.JsonArray))
            {
                return Create_JsonArray(options);
            }

            if (type == typeof(global::System.Text.Json.Nodes.JsonNode))
            {
                return Create_JsonNode(options);
            }

            if (type == typeof(global::System.Text.Json.Nodes.JsonObject))
            {
                return Create_JsonObject(options);
            }

            if (type == typeof(global::System.TimeSpan))
            {
                return Create_TimeSpan(options);
            }

            if (type == typeof(global::System.TimeSpan?))
            {
                return Create_NullableTimeSpan(options);
            }

            if (type == typeof(global::System.Uri))
            {
                return Create_Uri(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }

            if (type == typeof(object))
            {
                return Create_Object(options);
            }

            if (type == typeof(object[]))
            {
                return Create_ObjectArray(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            if (type == typeof(string[]))
            {
                return Create_StringArray(options);
            }

            return null;
        }
    }
}
