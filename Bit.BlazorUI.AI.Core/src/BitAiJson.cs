namespace Bit.BlazorUI;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Enum converter that falls back to a given value instead of throwing when a value is unknown.
/// <br />
/// LLM APIs occasionally return enum values the SDK has not adopted yet (a new
/// <c>stop_reason</c>, a new <c>serviceTier</c>...). Throwing on those is worse than degrading to
/// <c>unknown</c> — the response itself is still valid.
/// <br />
/// Registered per field through <see cref="JsonConverterAttribute" /> on the property. · Private
/// implementation detail.
/// </summary>
internal sealed class BitAiLenientEnumConverter<TEnum>(
    TEnum fallback) : JsonConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// Integer values are allowed so numeric tokens reach the inner converter at all. Names are
    /// camelCase, so a member named StopReason reads and writes as "stopReason".
    /// </summary>
    readonly JsonStringEnumConverter<TEnum> _factory = new JsonStringEnumConverter<TEnum>(
        namingPolicy: System.Text.Json.JsonNamingPolicy.CamelCase,
        allowIntegerValues: true);

    // Caches the wrapped converter for the options instance this converter runs under, so the
    // factory is not asked for a new converter on every read and write.
    Cached? _inner;

    public override TEnum Read(
        ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
    {
        // Only the current token type is checked here. Object, array and other tokens keep the
        // inner converter's normal behavior, including its exceptions.
        var tokenType = reader.TokenType;

        // only string and number tokens are made lenient; any other token is left to the inner
        // converter as it is
        if (tokenType is not JsonTokenType.String and not JsonTokenType.Number) return Inner(options).Read(ref reader, typeToConvert, options);

        // an unknown value makes the inner converter throw a JsonException, and an undefined
        // number is answered with the fallback too
        try
        {
            var value = Inner(options).Read(ref reader, typeToConvert, options);
            // Numbers bypass name matching. A token of 42 becomes (TEnum)42 even when no member
            // has that value, so IsDefined turns such numbers into the fallback.
            return Enum.IsDefined(value) ? value : fallback;
        }
        catch (JsonException)
        {
            // Only JsonException is absorbed. Any other exception from the inner read still
            // propagates.
            return fallback;
        }
    }

    public override void Write(global::System.Text.Json.Utf8JsonWriter writer, TEnum value, global::System.Text.Json.JsonSerializerOptions options)
        => Inner(options).Write(writer, value, options);

    /// <summary>
    /// Property names get no leniency. An unknown enum name used as a dictionary key still throws.
    /// </summary>
    public override TEnum ReadAsPropertyName(ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
        => Inner(options).ReadAsPropertyName(ref reader, typeToConvert, options);

    public override void WriteAsPropertyName(global::System.Text.Json.Utf8JsonWriter writer, TEnum value, global::System.Text.Json.JsonSerializerOptions options)
        => Inner(options).WriteAsPropertyName(writer, value, options);

    JsonConverter<TEnum> Inner(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The cache holds a single slot compared by reference. A second options instance, even
        // with identical settings, rebuilds the converter and replaces the cached one.
        if (_inner is { } cached && ReferenceEquals(cached.Options, options)) return cached.Converter;

        // The factory is asked for TEnum itself, so the converter it returns is typed for TEnum.
        var converter = (JsonConverter<TEnum>)_factory.CreateConverter(typeof(TEnum), options)!;
        _inner = new Cached(options, converter);
        return converter;
    }

    // read as one immutable snapshot, so a concurrent reader can never pair an options instance with
    // the converter built for a different one
    sealed record Cached(global::System.Text.Json.JsonSerializerOptions Options, JsonConverter<TEnum> Converter);
}

/// <summary>
/// Open-enum string converter for <see cref="BitAiRole" />: any non-empty value round-trips
/// as the same string. Empty strings fall back to <see cref="BitAiRole.User" />.
/// </summary>
public sealed class BitAiRoleJsonConverter : JsonConverter<BitAiRole>
{
    public override BitAiRole Read(
        ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
    {
        // JSON null yields a null string here. Null, empty and whitespace-only values all become
        // User.
        var raw = reader.GetString();
        return string.IsNullOrWhiteSpace(raw) ? BitAiRole.User : new BitAiRole(raw);
    }

    public override void Write(global::System.Text.Json.Utf8JsonWriter writer, BitAiRole value, global::System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}

/// <summary>
/// Open-enum string converter for <see cref="BitAiArtifactKind" />.
/// </summary>
public sealed class BitAiArtifactKindJsonConverter : JsonConverter<BitAiArtifactKind>
{
    public override BitAiArtifactKind Read(
        ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // Null, empty and whitespace-only values become Document. Any other string is kept as it
        // is.
        return string.IsNullOrWhiteSpace(raw) ? BitAiArtifactKind.Document : new BitAiArtifactKind(raw);
    }

    public override void Write(global::System.Text.Json.Utf8JsonWriter writer, BitAiArtifactKind value, global::System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}

/// <summary>
/// Round-trips <see cref="BitAiToolChoice" /> to its canonical object form
/// (<c>{ "mode": "auto", "toolName": "..." }</c>). Bare strings are accepted on input as a
/// convenience and read as the mode: <c>"none"</c> and <c>"required"</c> map to the predefined
/// modes, <c>"specific"</c> needs a <c>toolName</c>, and any other or missing mode is read as
/// <c>"auto"</c>.
/// </summary>
public sealed class BitAiToolChoiceJsonConverter : JsonConverter<BitAiToolChoice>
{
    public override BitAiToolChoice Read(
        ref global::System.Text.Json.Utf8JsonReader reader, Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
    {
        string? mode = null;
        string? toolName = null;
        // In the bare-string form toolName stays null, so the string "specific" always throws
        // below.
        if (reader.TokenType == JsonTokenType.String)
        {
            mode = reader.GetString();
        }
        else
        {
            // ParseValue consumes the whole value and leaves the reader on its last token, as a
            // converter must.
            var element = System.Text.Json.JsonElement.ParseValue(ref reader);
            if (element.ValueKind is not System.Text.Json.JsonValueKind.Object)
            {
                throw new JsonException("A BitAiToolChoice is a string or an object.");
            }

            // A mode that is missing or not a string is read as null and ends up as Auto.
            mode = element.TryGetProperty("mode", out var modeProp) && modeProp.ValueKind is System.Text.Json.JsonValueKind.String
                ? modeProp.GetString()
                : null;
            toolName = element.TryGetProperty("toolName", out var toolProp) && toolProp.ValueKind is System.Text.Json.JsonValueKind.String
                ? toolProp.GetString()
                : null;
        }

        // Matching is case-sensitive, so "None" or "REQUIRED" reads as Auto.
        return mode switch
        {
            "none" => BitAiToolChoice.None,
            "required" => BitAiToolChoice.Required,
            "specific" when !string.IsNullOrWhiteSpace(toolName) => BitAiToolChoice.Specific(toolName),
            "specific" => throw new JsonException("A specific BitAiToolChoice names its tool in 'toolName'."),
            _ => BitAiToolChoice.Auto
        };
    }

    public override void Write(global::System.Text.Json.Utf8JsonWriter writer, BitAiToolChoice value, global::System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // A null Mode is written as Auto's mode, so the output always has a mode field.
        writer.WriteString("mode", value.Mode ?? BitAiToolChoice.Auto.Mode);
        // toolName is written only when present. This matches Read, which treats a missing
        // toolName as null.
        if (value.ToolName is { } name) writer.WriteString("toolName", name);
        writer.WriteEndObject();
    }
}
