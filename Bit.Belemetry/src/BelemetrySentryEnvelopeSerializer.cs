/*
 * Turns a telemetry batch into Sentry envelopes, one byte array per forwarded event: span
 * exception events come first, then logs. The selection predicates decide what is forwarded, and
 * the same predicates drive both counting and serializing. Each chosen item becomes a Source
 * record, and from it a single envelope. The event JSON is written into its own buffer first, so
 * its byte length is known before the item header is written. While frames are written, the debug
 * images they refer to are collected into one list per event, and that list becomes debug_meta
 * once all exceptions are written.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Builds Sentry envelopes (https://develop.sentry.dev/sdk/envelopes/) from a batch. A span's exception event becomes an error event; a log
/// that carries an exception or a plain message becomes an event at its own level. Each envelope holds one event item.
/// </summary>
internal static class BelemetrySentryEnvelopeSerializer
{
    /// <summary>
    /// Forwarding settings shared by every decision and envelope in one call. A null
    /// MinimumSeverity lets every severity through. Sends is checked by the span-event path so that
    /// an exception already forwarded through its log is not sent twice.
    /// </summary>
    public sealed record Context(BelemetrySentryDsn Dsn, string? Release, BelemetrySeverity? MinimumSeverity, bool IncludeUnhandled, bool MaskIp)
    {
        /// <summary>Whether an event at this severity is forwarded.</summary>
        public bool Passes(BelemetrySeverity severity) => MinimumSeverity is not { } minimum || severity >= minimum;

        /// <summary>Whether a logged exception is forwarded: it is not when it was dropped, and its own severity gates it.</summary>
        public bool Sends(BelemetryLoggedException logged) => !logged.IsDropped && Passes(logged.Severity);
    }

    /// <summary>
    /// The common shape of a span event and a log once they reach the writers. Attributes feed the
    /// exception fields and extra, while Ids is read for session and user ids. For a log both point
    /// at the same object; for a span event Ids holds the span's attributes.
    /// </summary>
    private sealed record Source(BelemetryAttributes Attributes, BelemetryAttributes Ids, BelemetrySeverity Severity, string? Body, string Scope,
        long TimeUnixNano, string? TraceId, string? SpanId, string? ParentSpanId, string? Transaction, Exception? Exception);

    /// <summary>
    /// One layer of an exception chain as written to Sentry. Frames is never null: an empty list
    /// means no stacktrace object is written.
    /// </summary>
    private sealed record ExceptionValue(string? Type, string? Value, List<BelemetrySentryStackTrace.Frame> Frames);

    /// <summary>The image type written for each entry of <c>debug_meta.images</c>.</summary>
    private const string DebugImage = "pe_dotnet";

    /// <summary>A log is sent when it carries an exception or a plain message. An exception logged under the unhandled-exceptions scope is
    /// sent only when <c>IncludeUnhandled</c> is set.</summary>
    public static bool IsEvent(BelemetryLogRecord log, Context context)
    {
        // The severity and content test comes first, so the unhandled-scope check below only ever
        // sees logs that would otherwise be sent.
        if (!IsCandidate(log, context.MinimumSeverity))
        {
            return false;
        }

        // A log without an exception passes here whatever its scope. The scope name is compared
        // ordinally and case-sensitively.
        return !log.HasException || context.IncludeUnhandled || log.Scope.Name != "Bit.Belemetry.UnhandledExceptions";
    }

    /// <summary>Whether a log meets the minimum severity and carries an exception or a plain message without an event name.</summary>
    public static bool IsCandidate(BelemetryLogRecord log, BelemetrySeverity? minimum) =>
        (minimum is not { } m || log.Severity >= m) && (log.HasException || (log.EventName == null && !string.IsNullOrEmpty(log.Body)));

    /// <summary>A span's exception event is sent, as an error, unless the log that recorded the same exception is sent already.</summary>
    public static bool IsEvent(BelemetrySpanEvent spanEvent, Context context)
    {
        // Only recorded exception events that carry exception attributes and are not marked
        // Limited qualify. Sends looks only at the logged copy's drop flag and severity, not at
        // its scope or event name.
        if (spanEvent.IsException && spanEvent.Attributes.HasException && !spanEvent.Limited
            && !(spanEvent.LoggedAs is { } logged && context.Sends(logged)))
        {
            // Span exception events are always rated Error, so the minimum severity is checked
            // against Error and not against any level of their own.
            return context.Passes(BelemetrySeverity.Error);
        }
        return false;
    }

    /// <summary>
    /// Applies the same predicates as Serialize, in the same order. Serialize skips any event whose
    /// envelope throws, so it can yield fewer arrays than this returns.
    /// </summary>
    public static int Count(BelemetryBatch batch, Context context)
    {
        int n = 0;

        foreach (BelemetrySpan span in batch.Spans)
        {
            foreach (BelemetrySpanEvent spanEvent in span.Events)
            {
                if (IsEvent(spanEvent, context))
                {
                    n++;
                }
            }
        }

        foreach (BelemetryLogRecord log in batch.Logs)
        {
            if (IsEvent(log, context))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// A lazy iterator: nothing is built until it is enumerated, and each envelope is built only
    /// when it is reached.
    /// </summary>
    public static IEnumerable<byte[]> Serialize(BelemetryBatch batch, Context context)
    {
        BelemetryAttributes resource = batch.Resource.Attributes;

        foreach (BelemetrySpan span in batch.Spans)
        {
            foreach (BelemetrySpanEvent spanEvent in span.Events)
            {
                if (!IsEvent(spanEvent, context))
                {
                    continue;
                }

                // A span event has no body and no live exception. The span's name becomes the
                // transaction, and its attributes supply the session and user ids.
                byte[]? bytes = TryEnvelope(context, resource, new Source(spanEvent.Attributes, span.Attributes, BelemetrySeverity.Error,
                    null, span.Scope.Name, spanEvent.TimeUnixNano, span.TraceId, span.SpanId, span.ParentSpanId, span.Name, null));

                if (bytes != null)
                {
                    yield return bytes;
                }
            }
        }

        foreach (BelemetryLogRecord log in batch.Logs)
        {
            if (!IsEvent(log, context))
            {
                continue;
            }

            // A log has no parent span id and no transaction. ObjectOf supplies the live exception
            // only while the recorded stack text is unchanged.
            byte[]? bytes = TryEnvelope(context, resource, new Source(log.Attributes, log.Attributes, log.Severity, log.Body, log.Scope.Name,
                log.TimeUnixNano, log.TraceId, log.SpanId, null, null, ObjectOf(log)));

            if (bytes != null)
            {
                yield return bytes;
            }
        }
    }

    /// <summary>The live exception, but only while the log's stack trace attribute is still the text it was recorded with; otherwise the
    /// exception is rebuilt from the attributes alone.</summary>
    private static Exception? ObjectOf(BelemetryLogRecord log) =>
        log.Exception is { } exception
            && log.ExceptionStacktrace is { } stack
            && log.Attributes.GetString("exception.stacktrace") is { } kept
            && (ReferenceEquals(kept, stack) || string.Equals(kept, stack, StringComparison.Ordinal))
                ? exception
                : null;

    private static byte[]? TryEnvelope(Context context, BelemetryAttributes resource, Source source)
    {
        // Any exception, including one thrown from the attribute or stack-trace helpers, yields
        // null so the caller skips just this event.
        try
        {
            return Envelope(context, resource, source);
        }
        catch (Exception)
        {
            // One event that fails to serialize must not take the whole batch down with it.
            return null;
        }
    }

    private static byte[] Envelope(Context context, BelemetryAttributes resource, Source source)
    {
        // The same id goes into the envelope header and the event body. The "N" format gives 32
        // hex digits without dashes.
        string eventId = Guid.NewGuid().ToString("N");
        // The resource decides the SDK name; the platform is chosen per event in WriteEvent from
        // the stack text.
        bool browser = resource.GetString("telemetry.sdk.language") == "webjs";
        string sdkName = browser ? "bit.belemetry.javascript" : "bit.belemetry.dotnet";
        string sdkVersion = resource.GetString("telemetry.sdk.version") ?? BelemetrySettings.SdkVersion;

        // The event is written into its own buffer before the envelope, because the item header
        // needs its byte length.
        ArrayBufferWriter<byte> itemBuffer = new(2048);

        // Disposing the writer flushes it into itemBuffer, so WrittenCount and WrittenSpan below
        // are only complete after this block.
        using (Utf8JsonWriter w = new(itemBuffer))
        {
            WriteEvent(w, context, resource, source, eventId, browser, sdkName, sdkVersion);
        }

        // A separate writer is used for each JSON line. Each must be disposed, which flushes it,
        // before the newline is appended, or the newline would land before that writer's output.
        ArrayBufferWriter<byte> envelope = new(itemBuffer.WrittenCount + 256);

        using (var w = new Utf8JsonWriter(envelope))
        {
            w.WriteStartObject();
            w.WriteString("event_id"u8, eventId);
            w.WriteString("dsn"u8, context.Dsn.PublicDsn);
            w.WriteStartObject("sdk");
            w.WriteString("name"u8, sdkName);
            w.WriteString("version"u8, sdkVersion);
            w.WriteEndObject();
            w.WriteEndObject();
        }

        envelope.Write("\n"u8);

        using (var w = new Utf8JsonWriter(envelope))
        {
            w.WriteStartObject();
            w.WriteString("type"u8, "event"u8);
            // The length is the UTF-8 byte count of the event payload, not a character count.
            w.WriteNumber("length"u8, itemBuffer.WrittenCount);
            w.WriteEndObject();
        }

        envelope.Write("\n"u8);
        envelope.Write(itemBuffer.WrittenSpan);
        // The envelope is three newline-terminated lines: header, item header, and event payload.
        envelope.Write("\n"u8);

        return envelope.WrittenSpan.ToArray();
    }

    private static void WriteEvent(Utf8JsonWriter w, Context context, BelemetryAttributes resource, Source source, string eventId,
        bool browser, string sdkName, string sdkVersion)
    {
        BelemetryAttributes attributes = source.Attributes;
        string? exceptionMessage = attributes.GetString("exception.message");
        bool javascript = browser && !BelemetrySentryStackTrace.IsDotnet(attributes.GetString("exception.stacktrace"));

        w.WriteStartObject();
        w.WriteString("event_id"u8, eventId);
        // Integer division first truncates to whole milliseconds, and then a floating division
        // gives seconds. For example, 1_700_000_000_123_456_789 ns becomes 1_700_000_000_123 ms,
        // which becomes 1700000000.123.
        w.WriteNumber("timestamp"u8, source.TimeUnixNano / 1_000_000 / 1_000d);
        w.WriteString("platform"u8, javascript ? "javascript"u8 : "csharp"u8);
        w.WriteString("level"u8, Level(source.Severity));

        // Scope is never null for either source, but it can be empty, in which case no logger is
        // written.
        if (!string.IsNullOrEmpty(source.Scope))
        {
            w.WriteString("logger"u8, source.Scope);
        }

        if (source.Transaction is { Length: > 0 } transaction)
        {
            w.WriteString("transaction"u8, transaction);
        }

        if (ReleaseOf(context, resource) is { } release)
        {
            w.WriteString("release"u8, release);
        }

        if (resource.GetString("deployment.environment.name") is { Length: > 0 } environment)
        {
            w.WriteString("environment"u8, environment);
        }

        if (resource.GetString("host.name") is { Length: > 0 } serverName)
        {
            w.WriteString("server_name"u8, serverName);
        }

        // Only write the message when it says something the exception's message does not.
        if (!string.IsNullOrEmpty(source.Body) && source.Body != exceptionMessage)
        {
            w.WriteStartObject("message");
            w.WriteString("formatted"u8, source.Body);
            w.WriteEndObject();
        }

        // Filled by WriteFrame while exceptions are written. An image's index in this list is the
        // rel: number in each frame's addr_mode.
        List<BelemetrySentryDebugImage> images = [];

        if (attributes.HasException)
        {
            WriteExceptions(w, attributes, source, javascript, images);
        }

        // Contexts are written for every event, even when no trace or resource data exists, so the
        // event always has a contexts object.
        WriteContexts(w, resource, source);

        // For a log this reads the log's own attributes; for a span event it reads the span's
        // attributes.
        if (source.Ids.GetString("session.id") is { Length: > 0 } session)
        {
            w.WriteStartObject("tags");
            w.WriteString("session.id"u8, session);
            w.WriteEndObject();
        }

        string? userId = source.Ids.GetString("user.id");
        string? pseudoId = source.Ids.GetString("enduser.pseudo.id");

        if (!string.IsNullOrEmpty(userId) || !string.IsNullOrEmpty(pseudoId))
        {
            w.WriteStartObject("user");
            // user.id wins whenever it is non-empty. Otherwise the pseudo id is used; for example,
            // user.id "" with enduser.pseudo.id "p1" writes "p1".
            w.WriteString("id"u8, string.IsNullOrEmpty(userId) ? pseudoId : userId);
            w.WriteEndObject();
        }

        // The user agent is written as a request header.
        if (resource.GetString("user_agent.original") is { Length: > 0 } userAgent)
        {
            w.WriteStartObject("request");
            w.WriteStartObject("headers");
            w.WriteString("User-Agent"u8, userAgent);
            w.WriteEndObject();
            w.WriteEndObject();
        }

        // Receives both ids so it can leave out exactly the attribute that became user.id above.
        WriteExtra(w, attributes, source, userId, pseudoId);

        w.WriteStartObject("sdk");
        w.WriteString("name"u8, sdkName);
        w.WriteString("version"u8, sdkVersion);
        w.WriteStartObject("settings");
        // With MaskIp set, the SDK settings ask Sentry never to infer the client IP.
        w.WriteString("infer_ip"u8, context.MaskIp ? "never"u8 : "auto"u8);
        w.WriteEndObject();
        w.WriteEndObject();

        // One entry per image that a written frame's instruction address refers to.
        if (images.Count > 0)
        {
            w.WriteStartObject("debug_meta");
            w.WriteStartArray("images");

            foreach (BelemetrySentryDebugImage image in images)
            {
                w.WriteStartObject();
                w.WriteString("type"u8, DebugImage);
                w.WriteString("code_file"u8, image.CodeFile);

                if (image.CodeId != null)
                {
                    w.WriteString("code_id"u8, image.CodeId);
                }

                w.WriteString("debug_id"u8, image.DebugId);

                if (image.DebugFile != null)
                {
                    w.WriteString("debug_file"u8, image.DebugFile);
                }

                if (image.DebugChecksum != null)
                {
                    w.WriteString("debug_checksum"u8, image.DebugChecksum);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndObject();
    }

    /// <summary>
    /// The arms are tested top down, so each severity maps to the highest band it reaches. For
    /// example, Warn maps to "warning", and any value below Info maps to "debug".
    /// </summary>
    internal static string Level(BelemetrySeverity severity) => severity switch
    {
        >= BelemetrySeverity.Fatal => "fatal",
        >= BelemetrySeverity.Error => "error",
        >= BelemetrySeverity.Warn => "warning",
        >= BelemetrySeverity.Info => "info",
        _ => "debug",
    };

    /// <summary>The configured release, else <c>service.name@service.version</c>, else the bare version.</summary>
    internal static string? ReleaseOf(Context context, BelemetryAttributes resource)
    {
        // A configured release always wins, even when the resource carries its own service
        // version.
        if (!string.IsNullOrEmpty(context.Release))
        {
            return context.Release;
        }

        if (resource.GetString("service.version") is not { Length: > 0 } version)
        {
            return null;
        }

        // For example, service.name "shop" and service.version "7" give "shop@7". Without a
        // service name the result is just "7", and without a version no release is written.
        return resource.GetString("service.name") is { Length: > 0 } service ? $"{service}@{version}" : version;
    }

    /// <summary>
    /// Scope "bit.belemetry.errors" always counts as unhandled; otherwise the decision is left to
    /// OriginOf with the scope and exception type.
    /// </summary>
    internal static bool IsUnhandled(string scope, string? type) =>
        scope == "bit.belemetry.errors" || BelemetryDiagnosticEventFactory.OriginOf(scope, type) == "unhandled";

    /// <summary>Writes the exception chain innermost first; only the outermost exception carries the mechanism that says whether it was
    /// handled.</summary>
    private static void WriteExceptions(Utf8JsonWriter w, BelemetryAttributes a, Source source, bool javascript, List<BelemetrySentryDebugImage> images)
    {
        string? type = a.GetString("exception.type");
        string? message = a.GetString("exception.message");
        string? stack = a.GetString("exception.stacktrace");

        List<ExceptionValue> chain = [];

        // The chain is built outermost first, at index 0, and is then written in reverse.
        if (stack == null)
        {
            // No stack, no frames.
            chain.Add(new ExceptionValue(type, message, []));
        }
        else if (javascript)
        {
            // JavaScript stacks yield one layer only; inner exceptions are not split out.
            chain.Add(new ExceptionValue(type, message, BelemetrySentryStackTrace.ParseJavaScript(stack)));
        }
        else
        {
            List<BelemetrySentryStackTrace.TextException> parsed = BelemetrySentryStackTrace.ParseDotnet(stack);

            if (source.Exception is { } exception)
            {
                AddFromObject(chain, exception, type, message, stack, parsed);
            }
            else
            {
                // The recorded type wins. The first parsed layer's type fills in only when no
                // exception.type attribute exists, and the first layer always takes the recorded
                // message, not the parsed one.
                chain.Add(new ExceptionValue(type ?? (parsed.Count > 0 ? parsed[0].Type : null), message,
                    parsed.Count > 0 ? parsed[0].Frames : []));

                for (int i = 1; i < parsed.Count; i++)
                {
                    chain.Add(new ExceptionValue(parsed[i].Type, parsed[i].Message, parsed[i].Frames));
                }
            }
        }

        // Computed from the outermost type, and written once, on the outermost entry.
        bool handled = !IsUnhandled(source.Scope, type);

        w.WriteStartObject("exception");
        w.WriteStartArray("values");

        // Walks backwards, so the innermost exception is written first and the outermost, index 0,
        // is written last.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            ExceptionValue entry = chain[i];

            w.WriteStartObject();

            if (!string.IsNullOrEmpty(entry.Type))
            {
                w.WriteString("type"u8, entry.Type);
            }

            if (!string.IsNullOrEmpty(entry.Value))
            {
                w.WriteString("value"u8, entry.Value);
            }

            if (entry.Frames.Count > 0)
            {
                w.WriteStartObject("stacktrace");
                w.WriteStartArray("frames");

                foreach (BelemetrySentryStackTrace.Frame frame in entry.Frames)
                {
                    WriteFrame(w, frame, images);
                }

                w.WriteEndArray();
                w.WriteEndObject();
            }

            if (i == 0)
            {
                // Only the outermost exception carries the mechanism.
                w.WriteStartObject("mechanism");
                w.WriteString("type"u8, "generic"u8);
                w.WriteBoolean("handled"u8, handled);
                w.WriteEndObject();
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>Walks the live exception chain, at most 16 deep. Each layer's frames come from the object, completed with the file info of the
    /// matching parsed layer. The outermost entry takes the recorded type and message; an inner one keeps its message only where the stack
    /// text contains it.</summary>
    private static void AddFromObject(List<ExceptionValue> chain, Exception exception, string? type, string? message, string stack,
        List<BelemetrySentryStackTrace.TextException> parsed)
    {
        // The 16-entry cap counts chain entries; deeper inner exceptions are dropped. The stack is
        // non-null here because this is reached only from the .NET branch.
        for (Exception? current = exception; current != null && chain.Count < 16; current = current.InnerException)
        {
            // Live layer N is paired with parsed layer N by position. When the text holds fewer
            // layers, frames is null, and FromException is then asked for file info itself.
            List<BelemetrySentryStackTrace.Frame>? frames = chain.Count < parsed.Count ? parsed[chain.Count].Frames : null;
            (List<BelemetrySentryStackTrace.Frame> mine, bool own) = BelemetrySentryStackTrace.FromException(current, frames == null);

            if (frames != null)
            {
                // When FromException reports the frames as not its own, the parsed text frames are
                // used as they are.
                if (!own)
                {
                    mine = frames;
                }
                else if (!BelemetrySentryStackTrace.TryAddFileInfo(mine, frames))
                {
                    // If the parsed file info cannot be merged, the frames are rebuilt from the
                    // live exception with file info requested.
                    mine = BelemetrySentryStackTrace.FromException(current, fileInfo: true).Frames;
                }
            }

            if (chain.Count == 0)
            {
                // The outermost entry keeps the recorded type and message even when they differ
                // from the live object's.
                chain.Add(new ExceptionValue(type ?? current.GetType().FullName, message, mine));
            }
            else
            {
                // An inner message is kept only when it is non-empty and appears in the recorded
                // stack text. For example, "timeout" is kept only if the stack text contains
                // "timeout".
                string? value = current.Message.Length > 0 && stack.Contains(current.Message, StringComparison.Ordinal) ? current.Message : null;
                chain.Add(new ExceptionValue(current.GetType().FullName, value, mine));
            }
        }
    }

    private static void WriteFrame(Utf8JsonWriter w, BelemetrySentryStackTrace.Frame frame, List<BelemetrySentryDebugImage> images)
    {
        w.WriteStartObject();

        if (frame.Function != null)
        {
            w.WriteString("function"u8, frame.Function);
        }

        if (frame.Module != null)
        {
            w.WriteString("module"u8, frame.Module);
        }

        if (frame.FileName != null)
        {
            w.WriteString("filename"u8, frame.FileName);
        }

        if (frame.AbsolutePath != null)
        {
            w.WriteString("abs_path"u8, frame.AbsolutePath);
        }

        if (frame.Line is { } line)
        {
            w.WriteNumber("lineno"u8, line);
        }

        if (frame.Column is { } column)
        {
            w.WriteNumber("colno"u8, column);
        }

        w.WriteBoolean("in_app"u8, frame.InApp);

        // Address fields are written only when a frame has both a function id and a debug image. A
        // frame with only one of them gets none.
        if (frame.FunctionId is { } functionId && frame.DebugImage is { } image)
        {
            // IndexOf uses the image type's equality, so frames that share an image reuse its
            // index. For example, the first new image becomes "rel:0", and a later frame with the
            // same image also gets "rel:0".
            int index = images.IndexOf(image);

            if (index < 0)
            {
                index = images.Count;
                images.Add(image);
            }

            w.WriteString("instruction_addr"u8, frame.InstructionAddress);
            w.WriteString("function_id"u8, functionId);
            w.WriteString("addr_mode"u8, "rel:" + index.ToString(CultureInfo.InvariantCulture));
        }

        w.WriteEndObject();
    }

    private static void WriteContexts(Utf8JsonWriter w, BelemetryAttributes resource, Source source)
    {
        w.WriteStartObject("contexts");

        // Only valid ids are written: an invalid one would get the whole envelope rejected.
        if (BelemetryHex.IsValidId(source.TraceId, 16) && BelemetryHex.IsValidId(source.SpanId, 8))
        {
            w.WriteStartObject("trace");
            w.WriteString("trace_id"u8, source.TraceId);
            w.WriteString("span_id"u8, source.SpanId);

            if (BelemetryHex.IsValidId(source.ParentSpanId, 8))
            {
                w.WriteString("parent_span_id"u8, source.ParentSpanId);
            }

            w.WriteString("type"u8, "trace"u8);
            w.WriteEndObject();
        }

        string? runtimeName = resource.GetString("process.runtime.name");
        string? runtimeVersion = resource.GetString("process.runtime.version");
        string? runtimeDescription = resource.GetString("process.runtime.description");
        // Each runtime field is written only when present; the whole object is left out only when
        // all three are missing.
        if (runtimeName != null || runtimeVersion != null || runtimeDescription != null)
        {
            w.WriteStartObject("runtime");

            if (runtimeName != null)
            {
                w.WriteString("name"u8, runtimeName);
            }

            if (runtimeVersion != null)
            {
                w.WriteString("version"u8, runtimeVersion);
            }

            if (runtimeDescription != null)
            {
                w.WriteString("raw_description"u8, runtimeDescription);
            }

            w.WriteString("type"u8, "runtime"u8);
            w.WriteEndObject();
        }

        string? osName = resource.GetString("os.type");
        string? osDescription = resource.GetString("os.description");
        if (osName != null || osDescription != null)
        {
            w.WriteStartObject("os");

            if (osName != null)
            {
                w.WriteString("name"u8, osName);
            }

            if (osDescription != null)
            {
                w.WriteString("raw_description"u8, osDescription);
            }

            w.WriteString("type"u8, "os"u8);
            w.WriteEndObject();
        }

        if (resource.GetString("browser.language") is { Length: > 0 } language)
        {
            w.WriteStartObject("culture");
            w.WriteString("locale"u8, language);
            w.WriteString("type"u8, "culture"u8);
            w.WriteEndObject();
        }

        // Every resource attribute is copied under otel.resource, including those already mapped
        // to dedicated fields above.
        if (resource.Count > 0)
        {
            w.WriteStartObject("otel");
            w.WriteStartObject("resource");

            foreach (KeyValuePair<string, object?> pair in resource)
            {
                (string key, object? value) = pair;
                WriteValue(w, key, value);
            }

            w.WriteEndObject();
            w.WriteString("type"u8, "otel"u8);
            w.WriteEndObject();
        }

        w.WriteEndObject();
    }

    /// <summary>Writes the remaining attributes as <c>extra</c>. The exception attributes are skipped, and, where the attributes are the ids
    /// source, so are the session id and whichever user id became <c>user.id</c>.</summary>
    private static void WriteExtra(Utf8JsonWriter w, BelemetryAttributes a, Source source, string? userId, string? pseudoId)
    {
        // The extra object is opened lazily, so an event whose attributes are all skipped gets no
        // empty extra.
        bool opened = false;

        foreach (KeyValuePair<string, object?> pair in a)
        {
            (string key, object? value) = pair;

            if (key is "exception.type" or "exception.message" or "exception.stacktrace")
            {
                continue;
            }

            // True for logs, whose Attributes and Ids are the same object, and false for span
            // events. So only logs drop the id keys below; a span event's attributes keep any such
            // keys.
            bool fromResource = ReferenceEquals(a, source.Ids);

            // For a log, session.id always goes to tags and is skipped here. user.id is skipped
            // only when it became the Sentry user id, and enduser.pseudo.id only when it did
            // instead.
            if (fromResource && (key == "session.id" || key == "user.id" && !string.IsNullOrEmpty(userId)
                || key == "enduser.pseudo.id" && string.IsNullOrEmpty(userId)))
            {
                continue;
            }

            if (!opened)
            {
                w.WriteStartObject("extra");
                opened = true;
            }

            WriteValue(w, key, value);
        }

        if (opened)
        {
            w.WriteEndObject();
        }
    }

    /// <summary>Writes an attribute under its own key. A non-finite number is written as invariant text; inside an array it becomes null.</summary>
    private static void WriteValue(Utf8JsonWriter w, string key, object? value)
    {
        switch (value)
        {
            case string s: w.WriteString(key, s); break;
            case bool b: w.WriteBoolean(key, b); break;
            case long n: w.WriteNumber(key, n); break;
            // A NaN or infinite scalar fails this guard and falls through to the default case,
            // which writes it as invariant text.
            case double d when double.IsFinite(d): w.WriteNumber(key, d); break;
            case string[] strings:
                w.WriteStartArray(key);

                foreach (string s in strings)
                {
                    w.WriteStringValue(s);
                }

                w.WriteEndArray();

                break;

            case long[] ints:
                w.WriteStartArray(key);

                foreach (long n in ints)
                {
                    w.WriteNumberValue(n);
                }

                w.WriteEndArray();

                break;

            case double[] doubles:
                w.WriteStartArray(key);

                foreach (double d in doubles)
                {
                    if (double.IsFinite(d))
                    {
                        w.WriteNumberValue(d);
                    }
                    else
                    {
                        // Inside an array a NaN or infinite element is written as null, keeping
                        // the array's length and positions.
                        w.WriteNullValue();
                    }
                }

                w.WriteEndArray();

                break;

            case bool[] bools:
                w.WriteStartArray(key);

                foreach (bool b in bools)
                {
                    w.WriteBooleanValue(b);
                }

                w.WriteEndArray();

                break;

            // Catches null, non-finite doubles, and any type without its own case, all written as
            // the string that ToInvariantString returns.
            default: w.WriteString(key, BelemetryAttributes.ToInvariantString(value)); break;
        }
    }
}
