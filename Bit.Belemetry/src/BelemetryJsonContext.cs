/*
 * Tells System.Text.Json how to create, read and write several Belemetry types: the service and
 * session settings of the browser config, the consent record, the features enum and its nullable
 * form, and the HTTP request. Each Create_ method first calls
 * TryGetTypeInfoForRuntimeCustomConverter, and only when that returns false does it build object
 * or value metadata from a creator delegate, a property initializer and a serialize handler.
 * Either way the result is tagged with this context as its resolver. The PropInit methods supply
 * per-property getters and setters, while the SerializeHandler methods write JSON directly under
 * the PropName_ names. The public properties cache the type info that Options returns on first
 * read.
 */
using System;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Bit.Belemetry.BrowserConfigController;
using Bit.Belemetry;

#pragma warning disable CA1861 // Avoid constant arrays as arguments
#pragma warning disable ASP0019 // Suggest using IHeaderDictionary.Append or the indexer
#pragma warning disable IDE0049 // Simplify Names

#nullable disable annotations

namespace Bit.Belemetry
{
    internal sealed partial class BelemetryJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a ServiceConfig straight to the writer, skipping per-property metadata; a null
        /// instance becomes a JSON null rather than an empty object.
        /// </summary>
        private void ServiceConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.ServiceConfig? value)
        {
            // Without this early return the member reads below would throw on a null instance.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Each string is written only when non-null, so a null property is left out of the
            // object entirely instead of appearing as null; for example, a config with only Name
            // set produces an object with a single member.
            string __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }
            string __value_Version = value.Version;
            if (__value_Version != null)
            {
                writer.WriteString(PropName_version, __value_Version);
            }
            string __value_Namespace = value.Namespace;
            if (__value_Namespace != null)
            {
                writer.WriteString(PropName_namespace, __value_Namespace);
            }
            string __value_InstanceId = value.InstanceId;
            if (__value_InstanceId != null)
            {
                writer.WriteString(PropName_instanceId, __value_InstanceId);
            }
            string __value_Environment = value.Environment;
            if (__value_Environment != null)
            {
                writer.WriteString(PropName_environment, __value_Environment);
            }
            // Closes the object opened above; every path past the null check writes a matching
            // start and end.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes one constructor-style parameter for ServiceConfig: Name at position 0, bound
        /// as a member initializer rather than a real constructor argument. The Position must match
        /// the slot the creator reads from its argument array.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ServiceConfigCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Name is the CLR member name; IsNullable false marks the parameter as not
                // accepting null, and IsMemberInitializer true means the value is assigned through
                // the property initializer after construction.
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,

            },
        };
        /// <summary>
        /// Builds the metadata for SessionConfig, a type created through its parameterless
        /// constructor whose two numeric properties are settable.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig> Create_SessionConfig(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this call returns true its out value is used as-is, and none of the object
            // metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig>(options, out JsonTypeInfo<global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig> objectInfo = new JsonObjectInfoValues<global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig>
                {
                    // ObjectCreator is set and ConstructorParameterMetadataInitializer is null, so
                    // deserialization creates an empty instance and then assigns properties one by
                    // one through the setters from SessionConfigPropInit.
                    ObjectCreator = static () => new global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig(),
                    PropertyMetadataInitializer = _ => SessionConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SessionConfigSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // Combines the creator, the lazily run property initializer and the fast serialize
                // handler into one type info bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig>(options, objectInfo);
                // A null NumberHandling makes this type follow whatever number handling the
                // options specify instead of overriding it.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both branches, so even a type info from the runtime-converter path records
            // this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one property descriptor per member, in array order; the array length must equal
        /// the number of descriptors assigned, or the remaining slots stay null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SessionConfigPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Two slots: InactivityTimeoutMinutes at index 0 and MaxDurationMinutes at index 1.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig)obj).InactivityTimeoutMinutes,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig)obj).InactivityTimeoutMinutes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InactivityTimeoutMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig).GetProperty("InactivityTimeoutMinutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // CreatePropertyInfo binds the descriptor to these options, which is where the double
            // converter is resolved since Converter is null.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig)obj).MaxDurationMinutes,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig)obj).MaxDurationMinutes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxDurationMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig).GetProperty("MaxDurationMinutes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            return properties;
        }
        /// <summary>
        /// Writes both SessionConfig numbers unconditionally; unlike the string handler, value-type
        /// doubles have no null to skip.
        /// </summary>
        private void SessionConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BrowserConfigController.BelemetryBrowserConfig.SessionConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Doubles go out as JSON numbers, so 30 minutes appears as 30 and 1.5 minutes as 1.5.
            writer.WriteNumber(PropName_inactivityTimeoutMinutes, value.InactivityTimeoutMinutes);
            writer.WriteNumber(PropName_maxDurationMinutes, value.MaxDurationMinutes);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Public entry point for the consent record's type info; the first read asks Options for
        /// it and stores it in the backing field, and later reads return the stored instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryConsentRecord> BelemetryConsentRecord
        {
            // The cast holds because GetTypeInfo returns the info for the exact type requested.
            get => _BelemetryConsentRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryConsentRecord>)Options.GetTypeInfo(typeof(global::Bit.Belemetry.BelemetryConsentRecord));
        }

        /// <summary>
        /// Builds object metadata for BelemetryConsentRecord along the same path as SessionConfig:
        /// parameterless creation followed by property assignment.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryConsentRecord> Create_BelemetryConsentRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryConsentRecord>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryConsentRecord> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Bit.Belemetry.BelemetryConsentRecord> objectInfo = new JsonObjectInfoValues<global::Bit.Belemetry.BelemetryConsentRecord>
                {
                    // A fresh record starts with its default member values, and any property
                    // absent from the JSON keeps that default.
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryConsentRecord(),
                    PropertyMetadataInitializer = _ => BelemetryConsentRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Bit.Belemetry.BelemetryConsentRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BelemetryConsentRecordSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryConsentRecord>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Three descriptors for V, Features and Time, at indices 0, 1 and 2.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BelemetryConsentRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // V is handled as a plain Int32 number.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryConsentRecord),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryConsentRecord)obj).V,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryConsentRecord)obj).V = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "V",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Bit.Belemetry.BelemetryConsentRecord).GetProperty("V", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // Features is described and written as Int32, not as the BelemetryFeatures enum, so
            // the JSON carries the raw integer rather than an enum name.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryConsentRecord),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryConsentRecord)obj).Features,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryConsentRecord)obj).Features = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Features",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Bit.Belemetry.BelemetryConsentRecord).GetProperty("Features", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            // Time is Int64, so values beyond the Int32 range round-trip without truncation.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryConsentRecord),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryConsentRecord)obj).Time,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryConsentRecord)obj).Time = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Time",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Bit.Belemetry.BelemetryConsentRecord).GetProperty("Time", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            return properties;
        }
        /// <summary>
        /// Writes the consent record as an object of three numbers in the order V, Features, Time;
        /// a null record becomes a JSON null.
        /// </summary>
        private void BelemetryConsentRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryConsentRecord? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Each value is written unconditionally, so a default record still produces all three
            // members, each with value 0.
            writer.WriteNumber(PropName_v, value.V);
            writer.WriteNumber(PropName_features, value.Features);
            writer.WriteNumber(PropName_time, value.Time);
            writer.WriteEndObject();
        }
        /// <summary>
        /// The features enum is treated as a single value instead of an object, so its converter,
        /// not property metadata, decides its JSON form.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryFeatures> Create_BelemetryFeatures(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryFeatures>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryFeatures> jsonTypeInfo))
            {
                // GetEnumConverter receives the options, so its enum handling depends on them.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Bit.Belemetry.BelemetryFeatures>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Bit.Belemetry.BelemetryFeatures>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Cached type info for the nullable enum, filled on first read the same way as the other
        /// public properties.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryFeatures?> NullableBelemetryFeatures
        {
            get => _NullableBelemetryFeatures ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryFeatures?>)Options.GetTypeInfo(typeof(global::Bit.Belemetry.BelemetryFeatures?));
        }

        /// <summary>
        /// Handles BelemetryFeatures? by wrapping the enum's converter, so a JSON null maps to a
        /// null value and any other token is read by the enum converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryFeatures?> Create_NullableBelemetryFeatures(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryFeatures?>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryFeatures?> jsonTypeInfo))
            {
                // GetNullableConverter resolves the underlying enum converter from the options, so
                // the nullable form follows the same enum format as the plain type.
                JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::Bit.Belemetry.BelemetryFeatures>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Bit.Belemetry.BelemetryFeatures?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Cached type info for the HTTP request, filled on first read from Options.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryHttpRequest> BelemetryHttpRequest
        {
            get => _BelemetryHttpRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryHttpRequest>)Options.GetTypeInfo(typeof(global::Bit.Belemetry.BelemetryHttpRequest));
        }

        /// <summary>
        /// Builds metadata for BelemetryHttpRequest, whose members are populated at creation
        /// through an argument array rather than through setters after creation.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryHttpRequest> Create_BelemetryHttpRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryHttpRequest>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryHttpRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Bit.Belemetry.BelemetryHttpRequest> objectInfo = new JsonObjectInfoValues<global::Bit.Belemetry.BelemetryHttpRequest>
                {
                    // The creator reads args[0] to args[3] as Exporter, Url, ContentType and Body,
                    // so the positions in BelemetryHttpRequestCtorParamInit must follow this
                    // order. The ! only silences null warnings; a missing value still arrives as
                    // null.
                    ObjectWithParameterizedConstructorCreator = static args => new global::Bit.Belemetry.BelemetryHttpRequest { Exporter = ((global::System.String)args[0]!), Url = ((global::System.String)args[1]!), ContentType = ((global::System.String)args[2]!), Body = ((byte[])args[3]!) },
                    PropertyMetadataInitializer = _ => BelemetryHttpRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = BelemetryHttpRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = BelemetryHttpRequestSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // With ObjectWithParameterizedConstructorCreator set, deserialization gathers the
                // argument values first and builds the request in a single step.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryHttpRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Tagged with this context on both branches, as with the other types.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore ASP0019
#pragma warning restore CA1861
#pragma warning restore IDE0049
