#pragma warning disable CS8669 // Nullable reference type annotations are ignored in source
namespace Bit.BlazorUI
{
    internal sealed partial class BitAiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolChoice?> Create_NullableBitAiToolChoice(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiToolChoice?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolChoice?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Bit.BlazorUI.BitAiToolChoice>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Bit.BlazorUI.BitAiToolChoice?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolDefinition> Create_BitAiToolDefinition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiToolDefinition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolDefinition> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.BlazorUI.BitAiToolDefinition> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.BlazorUI.BitAiToolDefinition>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Bit.BlazorUI.BitAiToolDefinition((global::System.String)args[0]),
                    PropertyMetadataInitializer = _ => BitAiToolDefinitionPropInit(options),
                    ConstructorParameterMetadataInitializer = BitAiToolDefinitionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string)], modifiers: null),
                    SerializeHandler = BitAiToolDefinitionSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                    NumberHandling = default,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BitAiToolDefinitionPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).Name,
                    Setter = null,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Name",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, values);
                properties[0].IsGetNullable = false;
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).Title,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_Title((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Title",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("Title", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).Description,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_Description((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Description",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("Description", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).ParametersSchema,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_ParametersSchema((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ParametersSchema",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("ParametersSchema", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(global::System.Text.Json.JsonElement?), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiToolRisk> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiToolRisk>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).Risk,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_Risk((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Risk",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("Risk", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(global::Bit.BlazorUI.BitAiToolRisk), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiToolRisk>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).RequiresApproval,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_RequiresApproval((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "RequiresApproval",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("RequiresApproval", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(bool?), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).Icon,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_Icon((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Icon",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("Icon", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, object>> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiToolDefinition)obj).Metadata,
                    Setter = static (obj, value) => __set_BitAiToolDefinition_Metadata((global::Bit.BlazorUI.BitAiToolDefinition)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Metadata",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("Metadata", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, object>>(options, values);
            }

            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> values = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiToolDefinition),
                    Converter = null,
                    Getter = null,
                    Setter = null,
                    IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "DisplayName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolDefinition).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                };
                properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, values);
                properties[8].IsGetNullable = false;
            }

            return properties;
        }

        private void BitAiToolDefinitionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.BlazorUI.BitAiToolDefinition? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_Title, value.Title);
            writer.WriteString(PropName_Description, value.Description);
            writer.WritePropertyName(PropName_ParametersSchema);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ParametersSchema, NullableJsonElement);
            writer.WritePropertyName(PropName_Risk);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Risk, this.BitAiToolRisk);
            writer.WritePropertyName(PropName_RequiresApproval);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RequiresApproval, NullableBoolean);
            writer.WriteString(PropName_Icon, value.Icon);
            writer.WritePropertyName(PropName_Metadata);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Metadata, IReadOnlyDictionaryStringObject);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BitAiToolDefinitionCtorParamInit() => [
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        ];

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot> Create_BitAiToolOutcomeSnapshot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot>
                {
                    ObjectCreator = static () => new global::Bit.BlazorUI.BitAiToolOutcomeSnapshot(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BitAiToolOutcomeSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [], modifiers: null),
                    SerializeHandler = BitAiToolOutcomeSnapshotSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                    NumberHandling = default,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8669
