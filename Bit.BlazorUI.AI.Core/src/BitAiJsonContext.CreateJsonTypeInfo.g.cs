namespace Bit.BlazorUI
{
    internal sealed partial class BitAiJsonContext
    {

        private void BitAiRequestOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.BlazorUI.BitAiRequestOptions? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_ModelId, value.ModelId);
            writer.WriteString(PropName_ProviderId, value.ProviderId);
            writer.WritePropertyName(PropName_Temperature);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Temperature, NullableDouble);
            writer.WritePropertyName(PropName_TopP);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.TopP, NullableDouble);
            writer.WritePropertyName(PropName_MaxOutputTokens);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MaxOutputTokens, NullableInt64);
            writer.WritePropertyName(PropName_StopSequences);
            this.IReadOnlyListStringSerializeHandler(writer, value.StopSequences);
            writer.WritePropertyName(PropName_Seed);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Seed, NullableInt64);
            writer.WritePropertyName(PropName_ResponseFormat);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ResponseFormat, NullableBitAiResponseFormat);
            writer.WritePropertyName(PropName_ToolChoice);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ToolChoice, NullableBitAiToolChoice);
            writer.WriteString(PropName_SystemPrompt, value.SystemPrompt);
            writer.WritePropertyName(PropName_Extra);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Extra, IReadOnlyDictionaryStringObject);
            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiRequestSnapshot> Create_BitAiRequestSnapshot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiRequestSnapshot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiRequestSnapshot> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.BlazorUI.BitAiRequestSnapshot>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Bit.BlazorUI.BitAiRequestSnapshot(){Messages = ((global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiMessageSnapshot>)args[0])},
                    PropertyMetadataInitializer = _ => BitAiRequestSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = BitAiRequestSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiRequestSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = this.BitAiRequestSnapshotSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                }
            ;
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.BlazorUI.BitAiRequestSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BitAiRequestSnapshotPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiRequestSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiRequestSnapshot)obj).ConversationId,
                Setter = static (obj, value) => __set_BitAiRequestSnapshot_ConversationId((global::Bit.BlazorUI.BitAiRequestSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConversationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiRequestSnapshot).GetProperty("ConversationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiMessageSnapshot>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiRequestSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiRequestSnapshot)obj).Messages,
                Setter = static (obj, value) => __set_BitAiRequestSnapshot_Messages((global::Bit.BlazorUI.BitAiRequestSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Messages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiRequestSnapshot).GetProperty("Messages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiMessageSnapshot>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiMessageSnapshot>>(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiRequestOptions>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiRequestSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiRequestSnapshot)obj).Options,
                Setter = static (obj, value) => __set_BitAiRequestSnapshot_Options((global::Bit.BlazorUI.BitAiRequestSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Options",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiRequestSnapshot).GetProperty("Options", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Bit.BlazorUI.BitAiRequestOptions), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiRequestOptions>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiToolDefinition>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiRequestSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiRequestSnapshot)obj).Tools,
                Setter = static (obj, value) => __set_BitAiRequestSnapshot_Tools((global::Bit.BlazorUI.BitAiRequestSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tools",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiRequestSnapshot).GetProperty("Tools", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiToolDefinition>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiToolDefinition>>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiRequestSnapshot),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiRequestSnapshot)obj).Context,
                Setter = static (obj, value) => __set_BitAiRequestSnapshot_Context((global::Bit.BlazorUI.BitAiRequestSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Context",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiRequestSnapshot).GetProperty("Context", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Text.Json.JsonElement>>(options, info4);

            return properties;
        }

        private void BitAiRequestSnapshotSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.BlazorUI.BitAiRequestSnapshot? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_ConversationId, value.ConversationId);
            writer.WritePropertyName(PropName_Messages);
            this.IReadOnlyListBitAiMessageSnapshotSerializeHandler(writer, value.Messages);
            writer.WritePropertyName(PropName_Options);
            this.BitAiRequestOptionsSerializeHandler(writer, value.Options);
            writer.WritePropertyName(PropName_Tools);
            this.IReadOnlyListBitAiToolDefinitionSerializeHandler(writer, value.Tools);
            writer.WritePropertyName(PropName_Context);
            this.IReadOnlyDictionaryStringJsonElementSerializeHandler(writer, value.Context);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BitAiRequestSnapshotCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Messages",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Bit.BlazorUI.BitAiMessageSnapshot>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiResponseFormat> Create_BitAiResponseFormat(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiResponseFormat>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiResponseFormat> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.BlazorUI.BitAiResponseFormat>()
                {
                    ObjectCreator = static () => default,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BitAiResponseFormatPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiResponseFormat).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = this.BitAiResponseFormatSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                }
            ;
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.BlazorUI.BitAiResponseFormat>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BitAiResponseFormatPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiResponseFormatKind>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiResponseFormat),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiResponseFormat)obj).Kind,
                Setter = static (obj, value) => { __set_BitAiResponseFormat_Kind(ref global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Bit.BlazorUI.BitAiResponseFormat>(obj), value); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiResponseFormat).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Bit.BlazorUI.BitAiResponseFormatKind), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiResponseFormatKind>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiResponseFormat),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiResponseFormat)obj).Schema,
                Setter = static (obj, value) => { __set_BitAiResponseFormat_Schema(ref global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Bit.BlazorUI.BitAiResponseFormat>(obj), value); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Schema",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiResponseFormat).GetProperty("Schema", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.BlazorUI.BitAiResponseFormat),
                Converter = null,
                Getter = static obj => ((global::Bit.BlazorUI.BitAiResponseFormat)obj).Name,
                Setter = static (obj, value) => { __set_BitAiResponseFormat_Name(ref global::System.Runtime.CompilerServices.Unsafe.Unbox<global::Bit.BlazorUI.BitAiResponseFormat>(obj), value); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiResponseFormat).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            }
        ;
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        private void BitAiResponseFormatSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.BlazorUI.BitAiResponseFormat value)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Kind);
#nullable disable
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, this.BitAiResponseFormatKind);
#nullable restore
            writer.WritePropertyName(PropName_Schema);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Schema, NullableJsonElement);
#nullable disable
            writer.WriteString(PropName_Name, value.Name);
#nullable restore
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>> NullableBitAiResponseFormat
        {
            get => _NullableBitAiResponseFormat ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>> Create_NullableBitAiResponseFormat(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>> jsonTypeInfo))
            {
                var converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Bit.BlazorUI.BitAiResponseFormat>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Bit.BlazorUI.BitAiResponseFormat>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiResponseFormatKind> BitAiResponseFormatKind
        {
            get => _BitAiResponseFormatKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiResponseFormatKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiResponseFormatKind));
        }
    }
}
