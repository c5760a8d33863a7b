/*
 * Tells System.Text.Json how to create, read and write four configuration types through this
 * context. The Create_ methods either take the type info returned by
 * TryGetTypeInfoForRuntimeCustomConverter or build object metadata with JsonMetadataServices. That
 * metadata combines a parameterless creator, a lazy property initializer and a serialize handler,
 * and is then stamped with this context as its originating resolver. Each PropInit method returns
 * one JsonPropertyInfo per property, with getter and setter lambdas that cast the boxed instance.
 * Each SerializeHandler writes an instance member by member to a Utf8JsonWriter, using
 * property-name fields and list handlers from the same partial class.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Bit.Belemetry
{
    internal sealed partial class BelemetryJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        #region InteractionsConfig
        /// <summary>
        /// Builds the metadata for the four InteractionsConfig properties in the order Events,
        /// CaptureText, MaxTextLength, RageClicks. The serializer works from these entries whenever
        /// it does not use the serialize handler, for example when deserializing.
        /// </summary>
        private static JsonPropertyInfo[] InteractionsConfigPropInit(JsonSerializerOptions options)
        {
            // The array size must equal the number of info blocks filled below, so adding a
            // property means raising this count and filling the next index.
            var propInfo = new JsonPropertyInfo[4];

            // PropertyName holds the CLR name and JsonPropertyName is null, so on this metadata
            // path the JSON name is "Events" after any naming policy set on the options. A null
            // Converter means the converter for List<string> is resolved from the options.
            var info0 = new JsonPropertyInfoValues<List<string>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).Events,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).Events = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Events",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig).GetProperty("Events", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(List<string>), System.Array.Empty<Type>(), null),
            };

            // CreatePropertyInfo binds these values to the given options. The nullable type
            // argument only matters for the two annotations set next.
            propInfo[0] = JsonMetadataServices.CreatePropertyInfo<List<string>?>(options, info0);
            // These flags declare that the getter should not return null and the setter should not
            // receive it. The serializer enforces them when the options ask it to respect nullable
            // annotations; in that case a null Events list fails on write and a JSON null fails on
            // read.
            propInfo[0].IsGetNullable = false;
            propInfo[0].IsSetNullable = false;

            // CaptureText is a bool, so when its member is absent from the input, the value set by
            // the parameterless constructor stays in place.
            var info1 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).CaptureText,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).CaptureText = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CaptureText",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig).GetProperty("CaptureText", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null),
            };

            // No nullability flags are set here, since a bool can never be null.
            propInfo[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            // NumberHandling is null, so MaxTextLength follows whatever number handling the
            // options specify, with no per-property override.
            var info2 = new JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).MaxTextLength,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).MaxTextLength = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxTextLength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig).GetProperty("MaxTextLength", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<Type>(), null),
            };

            propInfo[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).RageClicks,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig)obj).RageClicks = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RageClicks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig).GetProperty("RageClicks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null),
            };

            propInfo[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            return propInfo;
        }

        /// <summary>
        /// Writes an InteractionsConfig directly to the writer without consulting the property
        /// metadata above. A change to a property's name, order or inclusion must therefore be made
        /// here as well as in InteractionsConfigPropInit. Example: Events null, CaptureText true,
        /// MaxTextLength 200 and RageClicks false produce an object with exactly three members:
        /// true, 200 and false, in that order.
        /// </summary>
        private void InteractionsConfigSerializeHandler(Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryBrowserConfig.InteractionsConfig? value)
        {
            // A null instance becomes a JSON null token rather than an empty object. The return
            // keeps the object start and end from being written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every write below must sit between this call and WriteEndObject. By default the
            // writer validates nesting and throws if a property is written outside an object.
            writer.WriteStartObject();

            // Reading the getter once into a local means the null check and the write use the same
            // reference.
            var __value_Events = value.Events;
            // A null Events list is left out entirely rather than written as null, so the output
            // then has no member for it at all.
            if (__value_Events != null)
            {
                // The property name must be written before ListStringSerializeHandler writes the
                // array, because the writer expects a name before each value inside an object.
                writer.WritePropertyName(PropName_events);
                ListStringSerializeHandler(writer, __value_Events);
            }
            // These three value-typed members are always written, including false and zero,
            // because they can never be null.
            writer.WriteBoolean(PropName_captureText, value.CaptureText);
            writer.WriteNumber(PropName_maxTextLength, value.MaxTextLength);
            writer.WriteBoolean(PropName_rageClicks, value.RageClicks);

            writer.WriteEndObject();
        }
        #endregion

        #region LogsConfig
        /// <summary>
        /// Returns the LogsConfig type info for the given options. The property list is not built
        /// here; the initializer lambda captures the options and runs LogsConfigPropInit when the
        /// serializer first needs the properties.
        /// </summary>
        private JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig> Create_LogsConfig(JsonSerializerOptions options)
        {
            // When the helper yields a type info, that info is used unchanged and none of the
            // object metadata below is built. Only the resolver assignment at the end applies to
            // both paths.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig> jsonTypeInfo))
            {
                // The values below describe how to construct, populate and write a LogsConfig.
                var objectInfo = new JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig>()
                {
                    // Deserialization can only use the parameterless constructor, because the
                    // parameterized creator and the constructor parameter metadata are null.
                    // SerializeHandler supplies the direct write path, and the empty
                    // JsonPolymorphismOptions declare no derived types.
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LogsConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, System.Array.Empty<Type>(), null),
                    SerializeHandler = LogsConfigSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // CreateObjectInfo combines these values with the options into the type info
                // returned below.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig>(options, objectInfo);
                // Null means there is no type-level number handling, so the options' setting
                // applies to LogsConfig.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver that produced the info, on both branches of the
            // check above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds metadata for the two LogsConfig properties, with CaptureConsole at index 0 and
        /// ConsoleLevels at index 1. The indices must stay within the array size of 2.
        /// </summary>
        private static JsonPropertyInfo[] LogsConfigPropInit(JsonSerializerOptions options)
        {
            var propInfo = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig)obj).CaptureConsole,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig)obj).CaptureConsole = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CaptureConsole",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig).GetProperty("CaptureConsole", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null),
            };

            // CaptureConsole is a bool with no converter or number handling of its own, so the
            // options decide how it is read and written.
            propInfo[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            // ConsoleLevels is described only by its CLR name, so any naming policy on the options
            // decides its JSON name on this path.
            var info1 = new JsonPropertyInfoValues<List<string>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig)obj).ConsoleLevels,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig)obj).ConsoleLevels = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConsoleLevels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig).GetProperty("ConsoleLevels", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(List<string>), System.Array.Empty<Type>(), null),
            };

            // The nullable type argument matches the property's declared List<string>? type.
            propInfo[1] = JsonMetadataServices.CreatePropertyInfo<List<string>?>(options, info1);
            // ConsoleLevels is marked non-nullable for both get and set. When the options respect
            // nullable annotations, a null list fails serialization and a JSON null fails
            // deserialization.
            propInfo[1].IsGetNullable = false;
            propInfo[1].IsSetNullable = false;

            return propInfo;
        }

        /// <summary>
        /// Writes CaptureConsole first and then ConsoleLevels only when the list is non-null.
        /// Example: CaptureConsole true with ConsoleLevels null gives an object with a single
        /// boolean member.
        /// </summary>
        private void LogsConfigSerializeHandler(Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryBrowserConfig.LogsConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The boolean is always present in the output, even when false.
            writer.WriteBoolean(PropName_captureConsole, value.CaptureConsole);
            // Reading the getter once means the null check and the write see the same list.
            var __value_ConsoleLevels = value.ConsoleLevels;
            if (__value_ConsoleLevels != null)
            {
                // The member name goes first and ListStringSerializeHandler then writes the
                // strings as a JSON array.
                writer.WritePropertyName(PropName_consoleLevels);
                ListStringSerializeHandler(writer, __value_ConsoleLevels);
            }

            writer.WriteEndObject();
        }
        #endregion

        #region PageViewsConfig
        /// <summary>
        /// Follows the same steps as Create_LogsConfig, wiring in PageViewsConfigPropInit and
        /// PageViewsConfigSerializeHandler instead.
        /// </summary>
        private JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig> Create_PageViewsConfig(JsonSerializerOptions options)
        {
            // If the helper supplies a type info, it replaces all of the object metadata built
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig>()
                {
                    // Instances are created only through the parameterless constructor; the static
                    // lambda captures no state.
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PageViewsConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, System.Array.Empty<Type>(), null),
                    SerializeHandler = PageViewsConfigSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // The result carries the options given to this method.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig>(options, objectInfo);
                // No type-level number handling is set, so the options' setting applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so either type info reports this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds metadata for the three PageViewsConfig properties in the order TrackHashChanges,
        /// TrackVisitTime, Routes. The array length of 3 must match the entries filled.
        /// </summary>
        private static JsonPropertyInfo[] PageViewsConfigPropInit(JsonSerializerOptions options)
        {
            // Index 2, the last slot, is filled by Routes.
            var propInfo = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig)obj).TrackHashChanges,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig)obj).TrackHashChanges = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackHashChanges",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig).GetProperty("TrackHashChanges", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null),
            };

            propInfo[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig)obj).TrackVisitTime,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig)obj).TrackVisitTime = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TrackVisitTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig).GetProperty("TrackVisitTime", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<Type>(), null),
            };

            propInfo[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            // Routes is declared as the interface IReadOnlyList<string>, unlike the List<string>
            // properties of the other types. When reading, System.Text.Json therefore creates a
            // concrete List<string> to fill it.
            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>()
            {
                // The getter and setter cast the boxed object to PageViewsConfig, so they must
                // only be given instances of that type.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig),
                Converter = null,
                Getter = static obj => ((global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig)obj).Routes,
                Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig)obj).Routes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Routes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig).GetProperty("Routes", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), System.Array.Empty<Type>(), null),
            };

            // This entry is created with the same options as the other two, so all three share one
            // naming policy.
            propInfo[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info2);

            return propInfo;
        }

        /// <summary>
        /// Writes TrackHashChanges, TrackVisitTime and then Routes, the last only when it is
        /// non-null. Routes goes through IReadOnlyListStringSerializeHandler because its declared
        /// type differs from the List&lt;string&gt; used elsewhere. Example: false, true and two
        /// routes produce an object with two booleans followed by a two-element array.
        /// </summary>
        private void PageViewsConfigSerializeHandler(Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryBrowserConfig.PageViewsConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Both booleans are always written, in this order, before the optional Routes member.
            writer.WriteBoolean(PropName_trackHashChanges, value.TrackHashChanges);
            writer.WriteBoolean(PropName_trackVisitTime, value.TrackVisitTime);
            // Reading the getter once means the null check and the write use the same reference.
            var __value_Routes = value.Routes;
            if (__value_Routes != null)
            {
                writer.WritePropertyName(PropName_routes);
                // The property name must already be written before the handler writes the array
                // value.
                IReadOnlyListStringSerializeHandler(writer, __value_Routes);
            }

            writer.WriteEndObject();
        }
        #endregion

        #region PerformanceConfig
        /// <summary>
        /// Follows the same steps as the other Create_ methods for PerformanceConfig. Its
        /// properties come from PerformanceConfigPropInit when first needed, and
        /// PerformanceConfigSerializeHandler serves as its direct write path.
        /// </summary>
        private JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig> Create_PerformanceConfig(JsonSerializerOptions options)
        {
            // A type info supplied by the helper is returned as is, apart from the resolver
            // assignment.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig>(options, out JsonTypeInfo<global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig>()
                {
                    // Only the parameterless constructor is used to create instances, and no
                    // derived types are declared.
                    ObjectCreator = static () => new global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PerformanceConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, System.Array.Empty<Type>(), null),
                    SerializeHandler = PerformanceConfigSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // Builds the object type info from the values and the options given to this
                // method.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryBrowserConfig.PerformanceConfig>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Stamps this context on the result whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion
    }
}
