/*
 * Supplies System.Text.Json metadata and direct writers for BelemetryHttpRequest and
 * BelemetryJsContext, as part of the BelemetryJsonContext resolver, together with cached typed
 * accessors for BelemetryJsContext and BelemetryRelayBatch. For each type, a property initializer
 * builds JsonPropertyInfo entries holding getters, setters and required or nullability flags. The
 * serializer uses these entries for reading and for metadata-driven writing. A serialize handler
 * writes the same object straight to a Utf8JsonWriter. Create_BelemetryJsContext joins these
 * pieces: it defers the property initializer behind a lambda, registers the handler and the
 * parameterless constructor, and records this context as the originating resolver. Each accessor
 * property caches its type info on first use by asking Options.GetTypeInfo and casting the result.
 */
namespace Bit.Belemetry;

#pragma warning disable

internal sealed partial class BelemetryJsonContext
    : global::System.Text.Json.Serialization.JsonSerializerContext
    , global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the ten property descriptors for BelemetryHttpRequest against the given options. The
    /// four entries marked required must line up by name and type with the four parameters in
    /// BelemetryHttpRequestCtorParamInit. Adding or removing a property therefore means changing
    /// the array size, the indices and, for required members, that parameter list too.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BelemetryHttpRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The size must equal the number of descriptors filled below: a larger size leaves null
        // slots, and a smaller one throws IndexOutOfRangeException when a later index is assigned.
        var props = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

        // Id has no converter of its own, so its string converter comes from the options. The
        // setter's null-forgiving operator only silences the nullable warning and does not stop a
        // null from being stored.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            // These flags describe a public, non-virtual property rather than a field. A null
            // IgnoreCondition leaves the ignore policy to the options. AttributeProviderFactory
            // looks up the property by name, type and no index parameters only when its attributes
            // are asked for.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Id,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        // CreatePropertyInfo turns the plain values into a property descriptor bound to these
        // options.
        props[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Both flags false mark Id as non-nullable for getting and setting. The serializer
        // enforces this only when the options turn on nullable-annotation checks.
        props[0].IsGetNullable = false;
        props[0].IsSetNullable = false;

        // Exporter is the first of four required members, which are the only ones registered with
        // IsRequired in this method.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Exporter,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Exporter = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Exporter",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Exporter", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // IsRequired makes deserialization throw a JsonException when the incoming object has no
        // Exporter property at all. An explicit null is a separate case, handled by the
        // nullability flags that follow.
        props[1].IsRequired = true;
        // Under nullable-annotation checks, a JSON null for Exporter is rejected on read, and a
        // null property value is rejected on write.
        props[1].IsGetNullable = false;
        props[1].IsSetNullable = false;

        // Url has the same shape as Exporter: a required, non-nullable string.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Url,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Url = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Url",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Url", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        // Url is required in the same way as Exporter and matches constructor parameter position
        // 1.
        props[2].IsRequired = true;
        props[2].IsGetNullable = false;
        props[2].IsSetNullable = false;

        // ContentType is the third required string and matches constructor parameter position 2.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).ContentType,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).ContentType = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ContentType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("ContentType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        props[3].IsRequired = true;
        props[3].IsGetNullable = false;
        props[3].IsSetNullable = false;

        // ContentEncoding is optional. props[4] gets no IsRequired and no nullability flags, so
        // when the JSON lacks it, its setter is simply not called.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).ContentEncoding,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).ContentEncoding = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "ContentEncoding",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("ContentEncoding", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        // Headers is a string-to-string dictionary whose converter is resolved from the options.
        // The reflection lookup for its attributes uses the closed Dictionary<string, string>
        // type.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Headers,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Headers = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Headers",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Headers", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.Dictionary<string, string>), global::System.Type.EmptyTypes, null)
        };

        // Like ContentEncoding, Headers is left optional, with no extra flags.
        props[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

        // Body is a byte array. System.Text.Json's default converter reads and writes it as a
        // Base64 string unless the options supply another converter.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Body,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Body = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Body",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Body", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(byte[]), global::System.Type.EmptyTypes, null)
        };

        props[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
        // Body is the fourth required member and matches constructor parameter position 3.
        props[6].IsRequired = true;
        props[6].IsGetNullable = false;
        props[6].IsSetNullable = false;

        // Time is a long value type, so it always holds a number on the object. It is not
        // required, so JSON without it still deserializes and the setter just isn't called.
        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Time,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Time = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Time",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Time", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Type.EmptyTypes, null)
        };

        props[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

        // Count is an int that is optional on read, like Time.
        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Count,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Count = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Count",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Count", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Type.EmptyTypes, null)
        };

        props[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

        // Features is a nullable BelemetryFeatures, so a JSON null sets it to null rather than
        // failing.
        var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::Bit.Belemetry.BelemetryFeatures>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryHttpRequest),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Features,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryHttpRequest)obj).Features = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Features",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryHttpRequest).GetProperty("Features", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::Bit.Belemetry.BelemetryFeatures>), global::System.Type.EmptyTypes, null)
        };

        props[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

        // All slots from 0 through 9 have been filled by this point.
        return props;
    }

    /// <summary>
    /// Writes a BelemetryHttpRequest directly to the writer without using the property metadata.
    /// Reference-typed members are written only when non-null, Time and Count always, and Features
    /// only when it has a value. For example, a request whose Id, Headers and Features are null
    /// produces just the Exporter, Url, ContentType, ContentEncoding, Body, Time and Count entries,
    /// in that order.
    /// </summary>
    private void BelemetryHttpRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryHttpRequest? value)
    {
        // A null request becomes a JSON null literal rather than an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every member below is written between this start and the matching WriteEndObject, so the
        // two calls must stay paired on this path.
        writer.WriteStartObject();

        {
            // Reading the property once into a local means the getter runs a single time for both
            // the null check and the write.
            var typedValue = value.Id;
            // A null Id is skipped entirely, so the output has no entry for it rather than an
            // explicit null.
            if (typedValue != null)
            {
                writer.WriteString(PropName_id,
                    typedValue);
            }
        }

        {
            // Required only governs reading. On writing, a null Exporter is left out in the same
            // way as Id.
            var typedValue = value.Exporter;
            if (typedValue != null)
            {
                writer.WriteString(PropName_exporter,
                    typedValue);
            }
        }

        {
            var typedValue = value.Url;
            if (typedValue != null)
            {
                writer.WriteString(PropName_url,
                    typedValue);
            }
        }

        {
            var typedValue = value.ContentType;
            if (typedValue != null)
            {
                writer.WriteString(PropName_contentType,
                    typedValue);
            }
        }

        {
            var typedValue = value.ContentEncoding;
            if (typedValue != null)
            {
                writer.WriteString(PropName_contentEncoding,
                    typedValue);
            }
        }

        {
            // Headers is written as a property name followed by a value from
            // DictionaryStringStringSerializeHandler. When Headers is null, neither the name nor
            // the value is written.
            var typedValue = value.Headers;
            if (typedValue != null)
            {
                writer.WritePropertyName(PropName_headers);
                DictionaryStringStringSerializeHandler(writer, typedValue);
            }
        }

        {
            // Body follows the same pattern, with WriteByteArrayValue writing the value after the
            // name.
            var typedValue = value.Body;
            if (typedValue != null)
            {
                writer.WritePropertyName(PropName_body);
                WriteByteArrayValue(writer, typedValue);
            }
        }

        // Time is written every time, so a zero time still appears as 0.
        writer.WriteNumber(PropName_time, value.Time);

        // Count is likewise always written, even when it is 0.
        writer.WriteNumber(PropName_count, value.Count);

        {
            // Features is a nullable value type, so HasValue, not a null comparison, decides
            // whether it is written.
            var typedValue = value.Features;
            if (typedValue.HasValue)
            {
                writer.WritePropertyName(PropName_features);
                // The unwrapped value is passed with the generic argument set to the nullable
                // type, so it is converted back to a nullable and written through the
                // NullableBelemetryFeatures type info.
                global::System.Text.Json.JsonSerializer.Serialize<global::System.Nullable<global::Bit.Belemetry.BelemetryFeatures>>(writer, typedValue.Value, NullableBelemetryFeatures);
            }
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the four constructor parameters used when reading BelemetryHttpRequest: Exporter,
    /// Url, ContentType and Body at positions 0 to 3. Each is non-nullable and flagged
    /// IsMemberInitializer, meaning the value is applied as a member initializer when the object is
    /// created rather than passed to a real constructor. Names and types must match the required
    /// descriptors in BelemetryHttpRequestPropInit.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BelemetryHttpRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Name is matched against the property of the same name, so renaming that property
            // means renaming this entry too.
            Name = "Exporter",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Url",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "ContentType",
            ParameterType = typeof(string),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new()
        {
            Name = "Body",
            ParameterType = typeof(byte[]),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true
        }
    };

    /// <inheritdoc/>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryJsContext> BelemetryJsContext
        => _BelemetryJsContext ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryJsContext>)Options.GetTypeInfo(typeof(global::Bit.Belemetry.BelemetryJsContext));
    /// <summary>
    /// Builds the type info for BelemetryJsContext under the given options. If
    /// TryGetTypeInfoForRuntimeCustomConverter succeeds, its result is used as it stands. Otherwise
    /// an object info is assembled from the parameterless constructor, the deferred property
    /// initializer and BelemetryJsContextSerializeHandler. Either way the result is stamped with
    /// this context before it is returned.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryJsContext> Create_BelemetryJsContext(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The out value matters only when the call returns true; on false it is replaced by the
        // object info built inside the branch.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Bit.Belemetry.BelemetryJsContext>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryJsContext> jsonTypeInfo))
        {
            // ConstructorAttributeProviderFactory reflects on the public or non-public
            // parameterless constructor only when its attributes are needed. The fresh
            // JsonPolymorphismOptions lists no derived types.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Bit.Belemetry.BelemetryJsContext>
            {
                // PropertyMetadataInitializer is not static because it captures options. It
                // postpones building the five descriptors until the serializer asks for them.
                ObjectCreator = static () => new global::Bit.Belemetry.BelemetryJsContext(),
                PropertyMetadataInitializer = _ => BelemetryJsContextPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryJsContext).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Type.EmptyTypes, null),
                SerializeHandler = BelemetryJsContextSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions()
            };

            // CreateObjectInfo combines these values with the options into the typed metadata.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Bit.Belemetry.BelemetryJsContext>(options, objectInfo);
            // Setting NumberHandling to null leaves number handling for this type to the options.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }

        // This is set on both paths, so even info from the custom-converter branch records this
        // context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Builds the five property descriptors for BelemetryJsContext: Consent as an int, Decided as a
    /// bool, and the optional strings SessionId, PseudoId and UserId. None is marked required or
    /// given nullability flags, so any of them may be absent from incoming JSON.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BelemetryJsContextPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Size five matches the descriptors filled at indices 0 through 4.
        var props = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        // Consent uses default number handling, so it is read and written as a plain JSON number
        // unless the options say otherwise.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryJsContext),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryJsContext)obj).Consent,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryJsContext)obj).Consent = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Consent",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryJsContext).GetProperty("Consent", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Type.EmptyTypes, null)
        };

        props[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

        // Decided is a bool, read and written as a JSON true or false literal.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryJsContext),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryJsContext)obj).Decided,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryJsContext)obj).Decided = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Decided",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryJsContext).GetProperty("Decided", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Type.EmptyTypes, null)
        };

        props[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        // SessionId, PseudoId and UserId share one shape: nullable strings with no converter of
        // their own.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryJsContext),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryJsContext)obj).SessionId,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryJsContext)obj).SessionId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "SessionId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryJsContext).GetProperty("SessionId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryJsContext),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryJsContext)obj).PseudoId,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryJsContext)obj).PseudoId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "PseudoId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryJsContext).GetProperty("PseudoId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Bit.Belemetry.BelemetryJsContext),
            Converter = null,
            Getter = static obj => ((global::Bit.Belemetry.BelemetryJsContext)obj).UserId,
            Setter = static (obj, value) => ((global::Bit.Belemetry.BelemetryJsContext)obj).UserId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "UserId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Bit.Belemetry.BelemetryJsContext).GetProperty("UserId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null)
        };

        props[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        return props;
    }

    /// <summary>
    /// Writes a BelemetryJsContext straight to the writer. Consent and Decided are written every
    /// time because they are value types, while the three identifier strings appear only when
    /// non-null. For example, Consent 1, Decided true, SessionId set and the other two null produce
    /// an object with only the Consent, Decided and SessionId entries.
    /// </summary>
    private void BelemetryJsContextSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Bit.Belemetry.BelemetryJsContext? value)
    {
        // A null context is written as a JSON null literal.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // A zero Consent is still written as 0.
        writer.WriteNumber(PropName_consent, value.Consent);

        // A false Decided is still written, so readers always see the flag.
        writer.WriteBoolean(PropName_decided, value.Decided);

        {
            // Each identifier is read once and skipped when null, leaving no entry at all instead
            // of an explicit null.
            var typedValue = value.SessionId;
            if (typedValue != null)
            {
                writer.WriteString(PropName_sessionId,
                    typedValue);
            }
        }

        {
            var typedValue = value.PseudoId;
            if (typedValue != null)
            {
                writer.WriteString(PropName_pseudoId,
                    typedValue);
            }
        }

        {
            var typedValue = value.UserId;
            if (typedValue != null)
            {
                writer.WriteString(PropName_userId,
                    typedValue);
            }
        }

        // Closes the object opened by WriteStartObject; the two calls must stay paired.
        writer.WriteEndObject();
    }

    /// <inheritdoc/>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryRelayBatch> BelemetryRelayBatch
        => _BelemetryRelayBatch ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Bit.Belemetry.BelemetryRelayBatch>)Options.GetTypeInfo(typeof(global::Bit.Belemetry.BelemetryRelayBatch));
}
