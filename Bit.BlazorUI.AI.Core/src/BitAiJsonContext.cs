/*
 * Supplies System.Text.Json contract metadata so that BitAiError, its enum companions and
 * BitAiGenerationMetadata can be serialized without runtime reflection over members. For
 * BitAiError, a property table describes all seven properties, a constructor parameter list
 * describes how Message is supplied, and a direct write handler emits six of them in a fixed
 * order. Each Create_ method first checks whether the options carry a runtime converter for its
 * type and otherwise builds its own contract: an enum value converter, a custom converter or an
 * object contract. The public typed properties fetch these contracts once through
 * Options.GetTypeInfo and cache them, and the write handler uses those cached contracts for nested
 * values.
 */
namespace Bit.BlazorUI;
using global::System;
using global::System.Collections.Generic;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Text.Json;
using global::System.Text.Json.Nodes;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;

internal sealed partial class BitAiJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
#pragma warning disable CS0618 // Suppress warnings about obsolete properties, if any

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for
    /// the <see cref="global::Bit.BlazorUI.BitAiError"/> type.
    /// </summary>
    /// <param name="options">
    /// The JSON serializer options applied to the current context.
    /// </param>
    private static JsonPropertyInfo[] BitAiErrorPropInit(JsonSerializerOptions options)
    {
        // The array holds seven entries, info0 to info6, in the order declared. Exception sits at
        // index 6 so that its ignore rule is recorded, even though it is never read or written.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[7];

        // Message has a getter but no setter, so deserialization cannot assign it afterwards; the
        // constructor parameter list below names a single parameter, "message", which is the only
        // route for its value.
        JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = static (obj) => ((global::Bit.BlazorUI.BitAiError)obj).Message,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Message",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiError).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Only Message is flagged as having a non-nullable getter; the other reference-typed
        // properties keep the default and may come back as null.
        properties[0].IsGetNullable = false;

        // Code, Kind, IsRetryable, RetryAfter and Detail are all assigned through
        // __set_BitAiError_ helpers instead of direct property assignment; the null-forgiving
        // operator here only silences the nullable warning and does not reject a JSON null.
        JsonPropertyInfoValues<string> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = static (obj) => ((global::Bit.BlazorUI.BitAiError)obj).Code,
            Setter = static (obj, value) => __set_BitAiError_Code((global::Bit.BlazorUI.BitAiError)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Code",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiError).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        // Converter is null, so the value converter comes from the BitAiErrorKind contract that
        // the options resolve.
        JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiErrorKind> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = static (obj) => ((global::Bit.BlazorUI.BitAiError)obj).Kind,
            Setter = static (obj, value) => __set_BitAiError_Kind((global::Bit.BlazorUI.BitAiError)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiError).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiErrorKind), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        JsonPropertyInfoValues<bool> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = static (obj) => ((global::Bit.BlazorUI.BitAiError)obj).IsRetryable,
            Setter = static (obj, value) => __set_BitAiError_IsRetryable((global::Bit.BlazorUI.BitAiError)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsRetryable",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiError).GetProperty("IsRetryable", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        // The nullable TimeSpan keeps the absence of a retry delay distinguishable from a zero
        // delay: null stays null on the wire instead of becoming 00:00:00.
        JsonPropertyInfoValues<global::System.TimeSpan?> info4 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = static (obj) => ((global::Bit.BlazorUI.BitAiError)obj).RetryAfter,
            Setter = static (obj, value) => __set_BitAiError_RetryAfter((global::Bit.BlazorUI.BitAiError)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RetryAfter",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiError).GetProperty("RetryAfter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.TimeSpan?), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

        JsonPropertyInfoValues<string> info5 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = static (obj) => ((global::Bit.BlazorUI.BitAiError)obj).Detail,
            Setter = static (obj, value) => __set_BitAiError_Detail((global::Bit.BlazorUI.BitAiError)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Detail",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiError).GetProperty("Detail", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

        // Exception has no getter, no setter and the Always ignore condition, so it never appears
        // in output and any "Exception" member in input is skipped. It is typed as object and its
        // attribute factory returns null, so none of its own metadata is looked up.
        JsonPropertyInfoValues<object?> info6 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.BlazorUI.BitAiError),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Exception",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => null,
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

        return properties;
    }
    /// <summary>
    /// Writes a BitAiError in one pass, bypassing the per-property metadata. The order is Message,
    /// Code, Kind, IsRetryable, RetryAfter, Detail, and Exception is left out. For example, an
    /// error with Message "x", null Code and Detail, Kind at its default, IsRetryable false and no
    /// RetryAfter yields
    /// {"Message":"x","Code":null,"Kind":…,"IsRetryable":false,"RetryAfter":null,"Detail":null}.
    /// </summary>
    private void BitAiErrorSerializeHandler(Utf8JsonWriter writer, global::Bit.BlazorUI.BitAiError? value)
    {
        // A null error becomes the JSON literal null rather than an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        writer.WriteString(PropName_Message, value.Message);

        // WriteString emits a JSON null when the string is null, so Code and Detail are always
        // present as keys.
        writer.WriteString(PropName_Code, value.Code);

        writer.WritePropertyName(PropName_Kind);
        // Kind goes through the cached enum contract, so whatever enum converter the options
        // choose decides whether it appears as a number or a name.
        JsonSerializer.Serialize(writer, value.Kind, this.BitAiErrorKind);

        writer.WriteBoolean(PropName_IsRetryable, value.IsRetryable);

        writer.WritePropertyName(PropName_RetryAfter);
        // The nullable TimeSpan contract writes null when no delay is set and a TimeSpan string
        // otherwise.
        JsonSerializer.Serialize(writer, value.RetryAfter, NullableTimeSpan);

        writer.WriteString(PropName_Detail, value.Detail);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for
    /// the <see cref="global::Bit.BlazorUI.BitAiError"/> type.
    /// </summary>
    private static JsonParameterInfoValues[] BitAiErrorCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            // The name must match the Message property for the parameter to be bound during
            // deserialization; IsNullable false marks the parameter as not accepting null.
            Name = "message",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };
    /// <summary>
    /// The first read asks the options for the contract and stores it in the backing field; later
    /// reads return the stored instance. The cast assumes the options return a contract typed for
    /// BitAiErrorKind.
    /// </summary>
    public JsonTypeInfo<global::Bit.BlazorUI.BitAiErrorKind> BitAiErrorKind
    {
        get => _BitAiErrorKind ??= (JsonTypeInfo<global::Bit.BlazorUI.BitAiErrorKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiErrorKind))!;
    }

    private JsonTypeInfo<global::Bit.BlazorUI.BitAiErrorKind> Create_BitAiErrorKind(JsonSerializerOptions options)
    {
        // A converter registered on the options at runtime takes priority over the one built
        // below; in either case the resolver is stamped afterwards.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiErrorKind>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiErrorKind>? jsonTypeInfo))
        {
            // With no runtime converter, the built-in enum converter is used and wrapped as a
            // plain value contract with no property metadata.
            JsonConverter converter = JsonMetadataServices.GetEnumConverter<global::Bit.BlazorUI.BitAiErrorKind>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Bit.BlazorUI.BitAiErrorKind>(options, converter);
        }

        // Recording this context as the originating resolver lets the options tell which resolver
        // produced the contract.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private JsonTypeInfo<global::Bit.BlazorUI.BitAiEvent> Create_BitAiEvent(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiEvent>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiEvent>? jsonTypeInfo))
        {
            // BitAiEventJsonConverter handles the whole event shape. ExpandConverter turns a
            // converter factory into a concrete converter, and the true argument checks that the
            // result can convert BitAiEvent, failing early if not.
            JsonConverter converter = ExpandConverter(typeof(global::Bit.BlazorUI.BitAiEvent), new global::Bit.BlazorUI.BitAiEventJsonConverter(), options, true);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Bit.BlazorUI.BitAiEvent>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// This is the same lazy cached lookup as BitAiErrorKind, applied to BitAiFeedbackKind.
    /// </summary>
    public JsonTypeInfo<global::Bit.BlazorUI.BitAiFeedbackKind> BitAiFeedbackKind
    {
        get => _BitAiFeedbackKind ??= (JsonTypeInfo<global::Bit.BlazorUI.BitAiFeedbackKind>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiFeedbackKind))!;
    }

    /// <summary>
    /// The same runtime-converter check and enum fallback as Create_BitAiErrorKind apply here.
    /// </summary>
    private JsonTypeInfo<global::Bit.BlazorUI.BitAiFeedbackKind> Create_BitAiFeedbackKind(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiFeedbackKind>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiFeedbackKind>? jsonTypeInfo))
        {
            JsonConverter converter = JsonMetadataServices.GetEnumConverter<global::Bit.BlazorUI.BitAiFeedbackKind>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Bit.BlazorUI.BitAiFeedbackKind>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// This is the same lazy cached lookup, applied to BitAiFinishReason.
    /// </summary>
    public JsonTypeInfo<global::Bit.BlazorUI.BitAiFinishReason> BitAiFinishReason
    {
        get => _BitAiFinishReason ??= (JsonTypeInfo<global::Bit.BlazorUI.BitAiFinishReason>)Options.GetTypeInfo(typeof(global::Bit.BlazorUI.BitAiFinishReason))!;
    }

    /// <summary>
    /// The same runtime-converter check and enum fallback apply to BitAiFinishReason.
    /// </summary>
    private JsonTypeInfo<global::Bit.BlazorUI.BitAiFinishReason> Create_BitAiFinishReason(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiFinishReason>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiFinishReason>? jsonTypeInfo))
        {
            JsonConverter converter = JsonMetadataServices.GetEnumConverter<global::Bit.BlazorUI.BitAiFinishReason>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Bit.BlazorUI.BitAiFinishReason>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// BitAiGenerationMetadata is built as a full object contract: instances come from the
    /// parameterless constructor, properties come from BitAiGenerationMetadataPropInit, and writing
    /// goes through BitAiGenerationMetadataSerializeHandler. The empty polymorphism options mean no
    /// type discriminator is written or expected.
    /// </summary>
    private JsonTypeInfo<global::Bit.BlazorUI.BitAiGenerationMetadata> Create_BitAiGenerationMetadata(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiGenerationMetadata>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiGenerationMetadata>? jsonTypeInfo))
        {
            JsonObjectInfoValues<global::Bit.BlazorUI.BitAiGenerationMetadata> objectInfo = new()
            {
                ObjectCreator = static () => new global::Bit.BlazorUI.BitAiGenerationMetadata(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = (_) => BitAiGenerationMetadataPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiGenerationMetadata).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = BitAiGenerationMetadataSerializeHandler,
                PolymorphismOptions = new()
                {
                },
                TypeClassifierFactory = null,
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Bit.BlazorUI.BitAiGenerationMetadata>(options, objectInfo);
            // A null number handling leaves numeric properties under whatever number handling the
            // options define.
            jsonTypeInfo.NumberHandling = null;
        }

        // This stamping runs on both paths, so a contract taken from a runtime converter is also
        // attributed to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
#pragma warning restore CS0618
}
