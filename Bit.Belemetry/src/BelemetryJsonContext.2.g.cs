namespace Bit.Belemetry
{
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class BelemetryJsonContext : JsonSerializerContext
    {
        private static JsonPropertyInfo[] ExporterConfigPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[13];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Type,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Type = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Endpoint,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Endpoint = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Endpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Endpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).TracesEndpoint,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).TracesEndpoint = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TracesEndpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("TracesEndpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).LogsEndpoint,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).LogsEndpoint = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LogsEndpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("LogsEndpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Protocol,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Protocol = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Protocol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Protocol", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            var info5 = new JsonPropertyInfoValues<Dictionary<string, string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Headers,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Headers = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Headers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Headers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Dictionary<string, string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Dictionary<string, string>>(options, info5);

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Compression,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Compression = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Compression",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Compression", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);

            var info7 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Signals,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Signals = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Signals",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Signals", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info7);

            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).ConnectionString,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).ConnectionString = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConnectionString",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("ConnectionString", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            var info9 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).MaskIp,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).MaskIp = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaskIp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("MaskIp", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info9);

            var info10 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Dsn,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Dsn = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Dsn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Dsn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);

            var info11 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).Release,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).Release = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Release",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("Release", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info11);

            var info12 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelemetryBrowserConfig.ExporterConfig),
                Converter = null,
                Getter = static obj => ((BelemetryBrowserConfig.ExporterConfig)obj).MinimumSeverity,
                Setter = static (obj, value) => ((BelemetryBrowserConfig.ExporterConfig)obj).MinimumSeverity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinimumSeverity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.ExporterConfig).GetProperty("MinimumSeverity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info12);

            return properties;
        }
        private void ExporterConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, BelemetryBrowserConfig.ExporterConfig value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? typeValue = value.Type;
            if (typeValue != null)
            {
                writer.WriteString(PropName_type, typeValue);
            }

            string? endpointValue = value.Endpoint;
            if (endpointValue != null)
            {
                writer.WriteString(PropName_endpoint, endpointValue);
            }

            string? tracesEndpointValue = value.TracesEndpoint;
            if (tracesEndpointValue != null)
            {
                writer.WriteString(PropName_tracesEndpoint, tracesEndpointValue);
            }

            string? logsEndpointValue = value.LogsEndpoint;
            if (logsEndpointValue != null)
            {
                writer.WriteString(PropName_logsEndpoint, logsEndpointValue);
            }

            string? protocolValue = value.Protocol;
            if (protocolValue != null)
            {
                writer.WriteString(PropName_protocol, protocolValue);
            }

            Dictionary<string, string>? headersValue = value.Headers;
            if (headersValue != null)
            {
                writer.WritePropertyName(PropName_headers);
                DictionaryStringStringSerializeHandler(writer, headersValue);
            }

            string? compressionValue = value.Compression;
            if (compressionValue != null)
            {
                writer.WriteString(PropName_compression, compressionValue);
            }

            int? signalsValue = value.Signals;
            if (signalsValue != null)
            {
                writer.WritePropertyName(PropName_signals);
                global::System.Text.Json.JsonSerializer.Serialize(writer, signalsValue, NullableInt32);
            }

            string? connectionStringValue = value.ConnectionString;
            if (connectionStringValue != null)
            {
                writer.WriteString(PropName_connectionString, connectionStringValue);
            }

            bool? maskIpValue = value.MaskIp;
            if (maskIpValue != null)
            {
                writer.WritePropertyName(PropName_maskIp);
                global::System.Text.Json.JsonSerializer.Serialize(writer, maskIpValue, NullableBoolean);
            }

            string? dsnValue = value.Dsn;
            if (dsnValue != null)
            {
                writer.WriteString(PropName_dsn, dsnValue);
            }

            string? releaseValue = value.Release;
            if (releaseValue != null)
            {
                writer.WriteString(PropName_release, releaseValue);
            }

            int? minimumSeverityValue = value.MinimumSeverity;
            if (minimumSeverityValue != null)
            {
                writer.WritePropertyName(PropName_minimumSeverity);
                global::System.Text.Json.JsonSerializer.Serialize(writer, minimumSeverityValue, NullableInt32);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExporterConfigCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Type",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        private JsonTypeInfo<BelemetryBrowserConfig.InteractionsConfig> Create_InteractionsConfig(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<BelemetryBrowserConfig.InteractionsConfig>(options, out JsonTypeInfo<BelemetryBrowserConfig.InteractionsConfig> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<BelemetryBrowserConfig.InteractionsConfig>
                {
                    ObjectCreator = static () => new BelemetryBrowserConfig.InteractionsConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => InteractionsConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(BelemetryBrowserConfig.InteractionsConfig).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = InteractionsConfigSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<BelemetryBrowserConfig.InteractionsConfig>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
