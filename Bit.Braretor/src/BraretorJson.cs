/*
 * Writes a document as a JSON object tagged with a format name and version, and reads one back
 * after checking those tags. Writing wraps a Utf8JsonWriter in a BraretorJsonWriter that uses the
 * options' codecs, and writes layers and annotations as arrays in document order. Reading parses
 * the text with a depth limit and checks format and version in Root. It rejects a non-positive
 * source size, then rebuilds the document from the pipeline, each layer in array order, and
 * finally the annotations.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Bit.Braretor;

/// <summary>
/// Reads and writes a whole document: its source size, its layers, its annotations and its pipeline.
/// </summary>
public static class BraretorJson
{
    public static string Serialize(BraretorImageDocument document, BraretorJsonOptions? options = null) =>
        WriteToString(writer => Write(writer, document, options), options);

    public static void Write(Utf8JsonWriter writer, BraretorImageDocument document, BraretorJsonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(document);

        // Null options fall back to the shared, frozen Default, so its built-in codecs are used.
        var output = new BraretorJsonWriter(writer, options ?? BraretorJsonOptions.Default);

        writer.WriteStartObject();
        writer.WriteString("format", "braretor-document");
        writer.WriteNumber("version", 1);

        output.Write("sourceSize", document.SourceSize);
        output.Write("pipeline", document.Pipeline);

        writer.WriteStartArray("layers");
        foreach (var layer in document.Layers)
        {
            output.WriteValue(layer);
        }
        writer.WriteEndArray();

        writer.WriteStartArray("annotations");
        foreach (var annotation in document.Annotations)
        {
            output.WriteValue(annotation);
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    public static BraretorImageDocument DeserializeDocument(string json, BraretorJsonOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The parsed JsonDocument is disposed when this method returns, so all reading of its
        // elements has to finish inside ReadDocument.
        using var parsed = Parse(json);
        return ReadDocument(parsed.RootElement, options);
    }

    public static BraretorImageDocument ReadDocument(JsonElement element, BraretorJsonOptions? options = null)
    {
        var input = Root(element, "braretor-document", options);

        var sourceSize = input.GetSize("sourceSize");
        // For example, a size of 0x300 fails here with "$.sourceSize must be positive, not 0x300."
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0)
        {
            throw new BraretorImageDocumentFormatException($"$.sourceSize must be positive, not {sourceSize.Width}x{sourceSize.Height}.");
        }

        var document = BraretorImageDocument.Create(sourceSize).WithPipeline(input.GetPipeline("pipeline"));

        // Layers are added one by one in array order, and the result of each AddLayer is carried
        // into the next.
        foreach (var layer in input.GetArray<BraretorLayer>("layers"))
        {
            document = document.AddLayer(layer);
        }

        return document.AddAnnotations(input.GetArray<BraretorAnnotation>("annotations"));
    }

    // Checks the format name and the version, and hands over a reader positioned at the root.
    private static BraretorJsonReader Root(JsonElement element, string format, BraretorJsonOptions? options)
    {
        if (element.ValueKind is not JsonValueKind.Object)
        {
            throw new BraretorImageDocumentFormatException("The JSON is not an object.");
        }

        var reader = new BraretorJsonReader(element, options ?? BraretorJsonOptions.Default, "$");

        // A missing "format" reads as null, which selects the "has no format" message instead of
        // the mismatch message.
        var found = reader.GetString("format", null);
        if (found != format)
        {
            throw new BraretorImageDocumentFormatException(
                found is null ? $"The JSON has no \"format\"; expected \"{format}\"." : $"The JSON is a \"{found}\", not a \"{format}\".");
        }

        // A missing version defaults to 0 and is rejected like any value other than 1; for
        // example, version 2 gives "version 2 of the format".
        var version = reader.GetInt32("version", 0);
        if (version is < 1 or > 1)
        {
            throw new BraretorImageDocumentFormatException(
                $"The JSON is version {version} of the format; this version of Braretor reads versions 1 to 1.");
        }

        return reader;
    }

    private static JsonDocument Parse(string json)
    {
        try
        {
            // Nesting deeper than 128 makes the parser throw JsonException, which the catch below
            // turns into a format exception.
            return JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 128 });
        }
        catch (JsonException exception)
        {
            throw new BraretorImageDocumentFormatException("The text is not valid JSON: " + exception.Message, exception);
        }
    }

    private static string WriteToString(Action<Utf8JsonWriter> write, BraretorJsonOptions? options)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The using block disposes and flushes the writer before the buffer is read; without that,
        // WrittenSpan could lack bytes the writer has not yet committed.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = options?.Indented ?? false }))
        {
            write(writer);
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}
