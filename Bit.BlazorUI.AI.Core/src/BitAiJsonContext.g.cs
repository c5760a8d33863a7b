#pragma warning disable
namespace Bit.BlazorUI
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    internal sealed partial class BitAiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }
        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private JsonTypeInfo<decimal> Create_Decimal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal>(options, out JsonTypeInfo<decimal> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<decimal>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DecimalConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<decimal?> NullableDecimal
        {
            get => _NullableDecimal ??= (JsonTypeInfo<decimal?>)Options.GetTypeInfo(typeof(decimal?));
        }
        private JsonTypeInfo<decimal?> Create_NullableDecimal(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal?>(options, out JsonTypeInfo<decimal?> jsonTypeInfo))
            {
                JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<decimal>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<decimal?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<double?> NullableDouble
        {
            get => _NullableDouble ??= (JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        }
        private JsonTypeInfo<double?> Create_NullableDouble(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out JsonTypeInfo<double?> jsonTypeInfo))
            {
                JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private JsonTypeInfo<float> Create_Single(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<float>(options, out JsonTypeInfo<float> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<float>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.SingleConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private JsonTypeInfo<global::Bit.BlazorUI.BitAiAgentRunSnapshot> Create_BitAiAgentRunSnapshot(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.BlazorUI.BitAiAgentRunSnapshot>(options, out JsonTypeInfo<global::Bit.BlazorUI.BitAiAgentRunSnapshot> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Bit.BlazorUI.BitAiAgentRunSnapshot> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Bit.BlazorUI.BitAiAgentRunSnapshot() { RunId = (string)args[0] },
                    PropertyMetadataInitializer = _ => BitAiAgentRunSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = BitAiAgentRunSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiAgentRunSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = BitAiAgentRunSnapshotSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Bit.BlazorUI.BitAiAgentRunSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
