#nullable enable
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS8769 // https://github.com/dotnet/runtime/issues/107036

namespace Bit.Belemetry
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class BelemetryJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void BelemetryBrowserConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryBrowserConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::Bit.Belemetry.BelemetryBrowserConfig.ServiceConfig? valueService = value.Service;
            if (valueService != null)
            {
                writer.WritePropertyName(PropName_service);
                ServiceConfigSerializeHandler(writer, valueService);
            }

            global::System.Collections.Generic.Dictionary<string, object?>? valueResource = value.Resource;
            if (valueResource != null)
            {
                writer.WritePropertyName(PropName_resource);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueResource, DictionaryStringObject);
            }
            string? valueSdkVersion = value.SdkVersion;
            if (valueSdkVersion != null)
            {
                writer.WriteString(PropName_sdkVersion, valueSdkVersion);
            }
            string? valueTransport = value.Transport;
            if (valueTransport != null)
            {
                writer.WriteString(PropName_transport, valueTransport);
            }
            global::System.Collections.Generic.List<global::Bit.Belemetry.BelemetryBrowserConfig.ExporterConfig>? valueExporters = value.Exporters;
            if (valueExporters != null)
            {
                writer.WritePropertyName(PropName_exporters);
                ListExporterConfigSerializeHandler(writer, valueExporters);
            }

            writer.WriteNumber(PropName_features, value.Features);

            global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig? valueConsent = value.Consent;
            if (valueConsent != null)
            {
                writer.WritePropertyName(PropName_consent);
                ConsentConfigSerializeHandler(writer, valueConsent);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig? valuePageViews = value.PageViews;
            if (valuePageViews != null)
            {
                writer.WritePropertyName(PropName_pageViews);
                PageViewsConfigSerializeHandler(writer, valuePageViews);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig? valueInteractions = value.Interactions;
            if (valueInteractions != null)
            {
                writer.WritePropertyName(PropName_interactions);
                InteractionsConfigSerializeHandler(writer, valueInteractions);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig? valuePerformance = value.Performance;
            if (valuePerformance != null)
            {
                writer.WritePropertyName(PropName_performance);
                PerformanceConfigSerializeHandler(writer, valuePerformance);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig? valueDependencies = value.Dependencies;
            if (valueDependencies != null)
            {
                writer.WritePropertyName(PropName_dependencies);
                DependenciesConfigSerializeHandler(writer, valueDependencies);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.ErrorsConfig? valueErrors = value.Errors;
            if (valueErrors != null)
            {
                writer.WritePropertyName(PropName_errors);
                ErrorsConfigSerializeHandler(writer, valueErrors);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig? valueLogs = value.Logs;
            if (valueLogs != null)
            {
                writer.WritePropertyName(PropName_logs);
                LogsConfigSerializeHandler(writer, valueLogs);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.PrivacyConfig? valuePrivacy = value.Privacy;
            if (valuePrivacy != null)
            {
                writer.WritePropertyName(PropName_privacy);
                PrivacyConfigSerializeHandler(writer, valuePrivacy);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.SessionConfig? valueSession = value.Session;
            if (valueSession != null)
            {
                writer.WritePropertyName(PropName_session);
                SessionConfigSerializeHandler(writer, valueSession);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.SamplingConfig? valueSampling = value.Sampling;
            if (valueSampling != null)
            {
                writer.WritePropertyName(PropName_sampling);
                SamplingConfigSerializeHandler(writer, valueSampling);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig? valueBatch = value.Batch;
            if (valueBatch != null)
            {
                writer.WritePropertyName(PropName_batch);
                BatchConfigSerializeHandler(writer, valueBatch);
            }

            global::Bit.Belemetry.BelemetryBrowserConfig.PersistenceConfig? valuePersistence = value.Persistence;
            if (valuePersistence != null)
            {
                writer.WritePropertyName(PropName_persistence);
                PersistenceConfigSerializeHandler(writer, valuePersistence);
            }

            writer.WriteNumber(PropName_maxValueLength, value.MaxValueLength);
            writer.WriteBoolean(PropName_debug, value.Debug);

            global::Bit.Belemetry.BelemetryBrowserConfig.DiagnosticsConfig? valueDiagnostics = value.Diagnostics;
            if (valueDiagnostics != null)
            {
                writer.WritePropertyName(PropName_diagnostics);
                DiagnosticsConfigSerializeHandler(writer, valueDiagnostics);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BelemetryBrowserConfigCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Service",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ServiceConfig),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SdkVersion",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Consent",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PageViews",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Interactions",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Performance",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Dependencies",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Errors",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ErrorsConfig),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Logs",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Privacy",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PrivacyConfig),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Session",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.SessionConfig),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Sampling",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.SamplingConfig),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Batch",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Persistence",
                ParameterType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PersistenceConfig),
                Position = 13,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig> Create_BatchConfig(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig>
                {
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BatchConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig).GetConstructor(global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.CreateInstance | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BatchConfigSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BatchConfigPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig)obj).MaxQueueSize,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig)obj).MaxQueueSize = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxQueueSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig).GetProperty("MaxQueueSize", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig)obj).MaxBatchSize,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig)obj).MaxBatchSize = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxBatchSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig).GetProperty("MaxBatchSize", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig)obj).FlushIntervalMs,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig)obj).FlushIntervalMs = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FlushIntervalMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig).GetProperty("FlushIntervalMs", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void BatchConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryBrowserConfig.BatchConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_maxQueueSize, value.MaxQueueSize);
            writer.WriteNumber(PropName_maxBatchSize, value.MaxBatchSize);
            writer.WriteNumber(PropName_flushIntervalMs, value.FlushIntervalMs);

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig> Create_ConsentConfig(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig>
                {
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ConsentConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig).GetConstructor(global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.CreateInstance | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ConsentConfigSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ConsentConfigPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).Default,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).Default = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Default",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig).GetProperty("Default", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).Persist,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).Persist = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Persist",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig).GetProperty("Persist", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).HonorGlobalPrivacyControl,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).HonorGlobalPrivacyControl = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HonorGlobalPrivacyControl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig).GetProperty("HonorGlobalPrivacyControl", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).PendingLimit,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig)obj).PendingLimit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PendingLimit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig).GetProperty("PendingLimit", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void ConsentConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryBrowserConfig.ConsentConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_default, value.Default);
            writer.WriteBoolean(PropName_persist, value.Persist);
            writer.WriteBoolean(PropName_honorGlobalPrivacyControl, value.HonorGlobalPrivacyControl);
            writer.WriteNumber(PropName_pendingLimit, value.PendingLimit);

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig> Create_DependenciesConfig(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig>
                {
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DependenciesConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig).GetConstructor(global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.CreateInstance | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DependenciesConfigSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryBrowserConfig.DependenciesConfig>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
#pragma warning restore CS8769 // https://github.com/dotnet/runtime/issues/107036
#nullable restore
