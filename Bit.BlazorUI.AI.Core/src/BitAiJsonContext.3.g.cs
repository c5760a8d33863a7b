using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Bit.BlazorUI
{
    internal sealed partial class BitAiJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BitAiToolOutcomeSnapshotPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj).IsSuccess,
                Setter = static (obj, value) => __set_BitAiToolOutcomeSnapshot_IsSuccess((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj, value),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsSuccess",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetProperty("IsSuccess", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj).Value,
                Setter = static (obj, value) => __set_BitAiToolOutcomeSnapshot_Value((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj, value),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Text.Json.JsonElement?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj).Text,
                Setter = static (obj, value) => __set_BitAiToolOutcomeSnapshot_Text((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj, value),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiError>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj).Error,
                Setter = static (obj, value) => __set_BitAiToolOutcomeSnapshot_Error((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj, value),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiError), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiCitation>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj).Citations,
                Setter = static (obj, value) => __set_BitAiToolOutcomeSnapshot_Citations((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj, value),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Citations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetProperty("Citations", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiCitation>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.TimeSpan?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj).Duration,
                Setter = static (obj, value) => __set_BitAiToolOutcomeSnapshot_Duration((global::Bit.BlazorUI.BitAiToolOutcomeSnapshot)obj, value),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Duration",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetProperty("Duration", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.TimeSpan?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void BitAiToolOutcomeSnapshotSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Bit.BlazorUI.BitAiToolOutcomeSnapshot? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_IsSuccess, value.IsSuccess);
            writer.WritePropertyName(PropName_Value);
            System.Text.Json.JsonSerializer.Serialize(writer, value.Value, NullableJsonElement);
            writer.WriteString(PropName_Text, value.Text);
            writer.WritePropertyName(PropName_Error);
            BitAiErrorSerializeHandler(writer, value.Error);
            writer.WritePropertyName(PropName_Citations);
            IReadOnlyListBitAiCitationSerializeHandler(writer, value.Citations);
            writer.WritePropertyName(PropName_Duration);
            System.Text.Json.JsonSerializer.Serialize(writer, value.Duration, NullableTimeSpan);

            writer.WriteEndObject();
        }

        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolRisk> BitAiToolRisk
        {
            get => _BitAiToolRisk ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolRisk>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiToolRisk));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolRisk> Create_BitAiToolRisk(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiToolRisk>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiToolRisk> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Bit.BlazorUI.BitAiToolRisk>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Bit.BlazorUI.BitAiToolRisk>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>> DictionaryStringObject
        {
            get => _DictionaryStringObject ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, object>));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>> Create_DictionaryStringObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, object>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, object>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, object>(),
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, object>, string, object>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>[]> Create_DictionaryStringObjectArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, object>[]>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, object>[]> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, object>[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = DictionaryStringObjectArraySerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::System.Collections.Generic.Dictionary<string, object>>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringObjectArraySerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, object>[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                System.Text.Json.JsonSerializer.Serialize(writer, value[i], DictionaryStringObject);
            }

            writer.WriteEndArray();
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>> Create_IReadOnlyDictionaryStringJsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>(),
                    SerializeHandler = IReadOnlyDictionaryStringJsonElementSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>, string, global::System.Text.Json.JsonElement>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyDictionaryStringJsonElementSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.JsonElement> element in value)
            {
                writer.WritePropertyName(element.Key);
                System.Text.Json.JsonSerializer.Serialize(writer, element.Value, JsonElement);
            }

            writer.WriteEndObject();
        }

        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> IReadOnlyDictionaryStringObject
        {
            get => _IReadOnlyDictionaryStringObject ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> Create_IReadOnlyDictionaryStringObject(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, object>(),
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>, string, object>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }


        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>> Create_IReadOnlyListBitAiAgentRunSnapshot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListBitAiAgentRunSnapshotSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>, global::Bit.BlazorUI.BitAiAgentRunSnapshot>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void IReadOnlyListBitAiAgentRunSnapshotSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiAgentRunSnapshot>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::Bit.BlazorUI.BitAiAgentRunSnapshot element in value)
            {
                BitAiAgentRunSnapshotSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }
    }
}
