using System.Buffers;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bit.BevTools;

/// <summary>
/// Reads HTTP bodies for the request trace (redacted, and within the configured byte budget) without
/// consuming what the client handler streams and without changing what the app reads.
/// </summary>
internal static partial class BevToolsHttpBodies
{
    /// <summary>
    /// A body is collected only when the session captures HTTP bodies, reads values in full, and allows
    /// forced collection.
    /// </summary>
    internal static bool Allowed(BevToolsSession session)
        => session.Options.CaptureHttpBodies
           && session.ValueAccess == BevToolsValueAccess.Full
           && session.AllowsForcedCollection;

    /// <summary>
    /// Buffers the request body in memory (redacted), within the configured byte budget - never to disk.
    /// Only byte-array and JSON content, whose bytes can be produced again, are read; streams and async
    /// sequences are noted, not read.
    /// </summary>
    public static async Task<(string? Body, string? Note)> ReadRequestAsync(BevToolsSession session, HttpContent? content)
    {
        // With no content there is nothing to trace and nothing to note, so both parts are null.
        if (content is null)
        {
            return (null, null);
        }

        // This check comes before the content-kind check, so a non-text stream is reported as "not
        // text" rather than as a stream.
        if (!IsText(content.Headers.ContentType))
        {
            return (null, $"not text ({content.Headers.ContentType?.MediaType ?? "no content type"})");
        }

        // A negative budget is treated as zero. For example, a budget of -5 gives 0, so any
        // non-empty body overflows and gets the size note.
        var max = Math.Max(0, session.Options.MaxHttpBodyBytes);

        // Only these kinds can produce their bytes again when the handler sends them. Reading any
        // other kind here would use up what goes on the wire.
        if (content is not (ByteArrayContent or System.Net.Http.Json.JsonContent))
        {
            return (null, "a stream is read once, as it is sent: not read");
        }

        // JsonContent over an IAsyncEnumerable would enumerate the sequence twice: once here and
        // once when it is sent.
        if (content is System.Net.Http.Json.JsonContent { Value: { } jsonValue }
            && IsAsyncSequence(jsonValue.GetType()))
        {
            return (null, "an async sequence is enumerated once, as it is sent: not read");
        }

        // The copy is bounded by the byte budget; a body past it ends the copy with an exception.
        var copy = new BoundedBuffer(max);
        try
        {
            // The copy goes into memory only. If the copy passes the budget, BoundedBuffer throws,
            // and the first catch below handles it.
            await content.CopyToAsync(copy);

            // The copied bytes are wrapped with the original content type, so ReadAsStringAsync
            // decodes them using the declared charset.
            using var buffered = new ByteArrayContent(copy.ToArray()) { Headers = { ContentType = content.Headers.ContentType } };
            var text = await buffered.ReadAsStringAsync();
            return (Redact(session, text, content.Headers.ContentType?.MediaType, max), null);
        }
        catch (Exception) when (copy.Overflowed)
        {
            // This filter is checked first, so an overflow gets the size note even if the
            // exception reaches here wrapped in another type.
            return (null, $"larger than {BevToolsHttpMessageHandler.FormatBytes(max)}: not read");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The reader is whatever the kind produces its bytes with; a body that cannot be buffered only
            // loses its trace, the request is still sent with what the app passed to it.
            return (null, $"could not be read: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Buffers the response body in memory (redacted), within the configured byte budget - never to disk,
    /// via <c>LoadIntoBufferAsync</c>, after which the client's <c>ReadAsStreamAsync</c> serves the
    /// buffered bytes so the original content stays readable. Oversized / chunked / non-text bodies are
    /// noted, not read.
    /// </summary>
    public static async Task<(string? Body, string? Note)> ReadResponseAsync(
        BevToolsSession session,
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var content = response.Content;
        if (content is null)
        {
            return (null, null);
        }

        var type = content.Headers.ContentType?.MediaType;
        // Checked before IsText because text/event-stream starts with "text/" and would otherwise
        // be buffered as an open stream.
        if (type is not null && type.StartsWith("text/event-stream", StringComparison.OrdinalIgnoreCase))
        {
            return (null, "a stream of server-sent events: not read");
        }

        if (!IsText(content.Headers.ContentType))
        {
            return (null, $"not text ({type ?? "no content type"})");
        }

        var max = Math.Max(0, session.Options.MaxHttpBodyBytes);
        var declared = content.Headers.ContentLength;
        if (declared is null)
        {
            return (null, "no length (chunked): reading it would change how the app reads it, so it is not read");
        }

        // A declared length over the budget is rejected before any buffering starts.
        if (declared > max)
        {
            return (null, $"{BevToolsHttpMessageHandler.FormatBytes(declared.Value)}, larger than {BevToolsHttpMessageHandler.FormatBytes(max)}: not read");
        }

        try
        {
            // Passes the same budget to LoadIntoBufferAsync, which throws if more bytes arrive
            // than the limit allows.
            await content.LoadIntoBufferAsync(max, cancellationToken);
            var text = await content.ReadAsStringAsync(cancellationToken);
            return (Redact(session, text, type, max), null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The client's own read takes over, as before; only the trace's copy is lost.
            return (null, $"could not be read: {exception.GetType().Name}");
        }
    }

    private static bool IsText(MediaTypeHeaderValue? contentType)
    {
        var media = contentType?.MediaType;
        if (media is null)
        {
            return false;
        }

        // Matching uses the media type's suffix and ignores case, so "+json", "+xml" and vendor
        // types count as text.
        return media.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
               || media.EndsWith("json", StringComparison.OrdinalIgnoreCase)
               || media.EndsWith("+json", StringComparison.OrdinalIgnoreCase)
               || media.EndsWith("xml", StringComparison.OrdinalIgnoreCase)
               || media.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
               || media.Equals("application/graphql", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The structure-aware passes run first and the generic text pass runs on every result. The
    /// result is then cut to max characters, not bytes; for example, max 4 turns "abcdefg" into
    /// "abcd…".
    /// </summary>
    internal static string Redact(BevToolsSession session, string body, string? mediaType, int max)
    {
        string redacted;
        if (mediaType is not null && mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase))
        {
            // Structure-aware: parse and walk the document, replacing the value of every field whose key
            // is sensitive (token, password, secret, authorization, ...), then rewrite it. Values that
            // are objects or arrays are recursed into, so nested secrets are caught too. Unparseable text
            // falls back to the key-value heuristic.
            redacted = TryRedactJson(session, body, out var structured) ? structured : JsonPairs().Replace(body,
                match => session.Redactor.IsSensitiveName(match.Groups["name"].Value)
                             ? match.Groups["key"].Value + "\"«redacted»\""
                             : match.Value);
        }
        else if (mediaType is not null && mediaType.EndsWith("xml", StringComparison.OrdinalIgnoreCase))
        {
            // XML: element character data is replaced by the redaction marker when the element's name is
            // sensitive (the closing tag has to match, and CDATA is kept apart while scanning).
            redacted = XmlElements().Replace(body,
                match => session.Redactor.IsSensitiveName(match.Groups["name"].Value)
                             ? match.Groups["open"].Value + "«redacted»" + match.Groups["close"].Value
                             : match.Value);
        }
        else if (string.Equals(mediaType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            // Form bodies are pairs delimited by & and =, with percent-encoded names; a pair whose decoded
            // name is sensitive keeps its name and loses its value.
            redacted = string.Join("&", body.Split('&').Select(pair =>
            {
                var cut = pair.IndexOf('=');
                var name = cut < 0 ? pair : pair[..cut];
                // A pair without '=' is kept as it is. '+' becomes a space before
                // percent-decoding, as form encoding requires.
                return cut >= 0 && session.Redactor.IsSensitiveName(Uri.UnescapeDataString(name.Replace('+', ' ')))
                    ? name + "=«redacted»"
                    : pair;
            }));
        }
        else
        {
            redacted = body;
        }

        redacted = BevToolsRedactor.RedactText(redacted);
        return redacted.Length <= max ? redacted : redacted[..max] + "…";
    }

    /// <summary>
    /// Fallback for JSON that does not parse. It keeps the quoted key and colon and replaces a
    /// string or bare scalar value with a quoted marker. Object and array values are left alone.
    /// </summary>
    [GeneratedRegex("(?<key>\"(?<name>(?:[^\"\\\\\\r\\n]|\\\\.)*)\"\\s*:\\s*)(?:\"(?:[^\"\\\\]|\\\\.)*\"|[^\\s,{}\\[\\]\"]+)", RegexOptions.CultureInvariant)]
    private static partial Regex JsonPairs();

    /// <summary>
    /// Only leaf elements match, meaning elements whose content is text or CDATA. A parent element
    /// is left as it is, and each leaf child inside it is matched on its own.
    /// </summary>
    [GeneratedRegex(
        "(?<open><(?<name>[A-Za-z_][\\w.:-]*)(?:\\s[^<>]*)?>)(?:[^<]|<!\\[CDATA\\[[\\s\\S]*?\\]\\]>)*(?<close></\\k<name>\\s*>)",
        RegexOptions.CultureInvariant)]
    private static partial Regex XmlElements();

    private static bool IsAsyncSequence(Type type)
    {
        return type.GetInterfaces().Any(
            i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>));
    }

    private static bool TryRedactJson(BevToolsSession session, string body, out string redacted)
    {
        redacted = body;
        try
        {
            // A document nested deeper than 64 levels throws JsonException here and falls back to
            // the key-value regex.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 64 });
            // The starting capacity is only a size hint; the buffer grows as needed.
            var buffer = new ArrayBufferWriter<byte>(body.Length + 64);
            using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            Write(session, writer, document.RootElement);
            writer.Flush();
            redacted = Encoding.UTF8.GetString(buffer.WrittenSpan);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void Write(BevToolsSession session, Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    // A sensitive property's whole value is replaced, even when that value is an
                    // object or an array. Duplicate names are each checked.
                    if (session.Redactor.IsSensitiveName(property.Name))
                    {
                        writer.WriteStringValue("«redacted»");
                    }
                    else
                    {
                        Write(session, writer, property.Value);
                    }
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    Write(session, writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// A GraphQL query's operation name, taken from a structured body's operationName member. A body that cannot be parsed has no
    /// operation name, so this returns null.
    /// </summary>
    internal static string? GraphQlOperation(string? body)
    {
        if (body is null)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // A root that is not an object, a missing member, or a non-string member (including
            // JSON null) all give null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("operationName", out var name)
                   && name.ValueKind == JsonValueKind.String
                       ? name.GetString()
                       : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The protocol a request and its response are layered on over HTTP, when the endpoints name one in
    /// their content types. REST carries no marker of a protocol: a request is REST when nothing above
    /// marks it otherwise.
    /// </summary>
    internal static string? Protocol(HttpRequestMessage request, HttpResponseMessage? response)
    {
        var requestType = request.Content?.Headers.ContentType;
        var responseType = response?.Content?.Headers.ContentType;

        // gRPC is recognised from either side. Server-sent events are recognised only from the
        // response type.
        if (MediaTypeStartsWith(requestType, "application/grpc") || MediaTypeStartsWith(responseType, "application/grpc"))
        {
            return "gRPC";
        }

        if (MediaTypeStartsWith(responseType, "text/event-stream"))
        {
            return "server-sent events";
        }

        // GraphQL is named by the request content type (application/graphql), or by a conventional
        // /graphql endpoint that carries a JSON query and variables instead.
        var path = request.RequestUri?.AbsolutePath ?? "";
        // A path check alone also marks /graphql requests that carry no GraphQL content type.
        return MediaTypeStartsWith(requestType, "application/graphql") || path.EndsWith("/graphql", StringComparison.OrdinalIgnoreCase)
            ? "GraphQL"
            : null;
    }

    internal static bool MediaTypeStartsWith(MediaTypeHeaderValue? type, string prefix)
        => type?.MediaType?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The request body handed to the network, buffered within a byte budget as the copy is written out,
    /// without writing to disk. Overflow ends the copy with an exception rather than with a truncated
    /// copy, which would be mistaken for the whole body.
    /// </summary>
    private sealed class BoundedBuffer(int max) : Stream
    {
        private int _remaining = max;
        private readonly MemoryStream _bytes = new();

        public bool Overflowed { get; private set; }

        public byte[] ToArray() => _bytes.ToArray();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _bytes.Length;

        public override long Position
        {
            get => _bytes.Position;
            set => throw new NotSupportedException();
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The limit is on the total held so far. For example, with max 10 and 8 bytes held, a
            // 3-byte write throws and none of the 3 bytes are kept.
            if (_bytes.Length + buffer.Length > _remaining)
            {
                // Set before throwing so the caller's exception filter sees the overflow.
                Overflowed = true;
                throw new IOException($"The body is larger than {_remaining} bytes.");
            }

            _bytes.Write(buffer);
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        /// <summary>
        /// Every write overload goes through the span Write, so the limit applies whichever one the
        /// copier calls.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer.AsSpan(offset, count));
            return Task.CompletedTask;
        }

        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
