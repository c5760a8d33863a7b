using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

public static partial class BevToolsSessionExporter
{
    /// <summary>
    /// The logs section: counts per level (of every entry seen, kept or not), the entries kept, oldest first,
    /// and the database commands among them grouped by statement.
    /// </summary>
    private static void WriteLogs(Utf8JsonWriter w, BevToolsSession session)
    {
        var logs = session.Logs.Snapshot();
        w.WriteStartObject("logs");
        w.WriteNumber("total", session.Logs.Total);
        w.WriteNumber("kept", logs.Length);
        w.WriteStartObject("levels");
        for (var level = LogLevel.Trace; level <= LogLevel.Critical; level++)
        {
            w.WriteNumber(level.ToString(), session.Logs.CountOf(level));
        }

        w.WriteEndObject();

        w.WriteStartArray("entries");
        foreach (var log in logs)
        {
            w.WriteStartObject();
            w.WriteNumber("id", log.Id);
            w.WriteString("at", log.At);
            w.WriteString("level", log.Level.ToString());
            w.WriteString("category", log.Category);
            if (log.EventId != 0 || log.EventName is not null)
            {
                w.WriteNumber("eventId", log.EventId);
                w.WriteString("eventName", log.EventName);
            }

            w.WriteString("message", log.Message);
            if (log.MessageTemplate is not null)
            {
                w.WriteString("template", log.MessageTemplate);
            }

            if (log.Properties.Count > 0)
            {
                WritePairs(w, "properties", log.Properties);
            }

            if (log.Scopes.Count > 0)
            {
                WriteStrings(w, "scopes", log.Scopes);
            }

            if (log.ExceptionType is not null)
            {
                w.WriteString("exceptionType", log.ExceptionType);
                w.WriteString("exceptionMessage", log.ExceptionMessage);
            }

            if (log.TraceId is not null)
            {
                w.WriteString("traceId", log.TraceId);
                w.WriteString("spanId", log.SpanId);
            }

            if (log.Caller is not null)
            {
                w.WriteString("caller", log.Caller);
            }

            if (log.TriggerEventId is { } trigger)
            {
                w.WriteNumber("triggerEventId", trigger);
            }

            if (log.ErrorId is { } error)
            {
                w.WriteNumber("errorId", error);
            }

            if (log.BeforeAttach)
            {
                w.WriteBoolean("beforeAttach", true);
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();

        w.WriteStartArray("dbCommands");
        foreach (var command in BevToolsDbCommands.Summarize(logs))
        {
            w.WriteStartObject();
            w.WriteString("commandText", command.CommandText);
            w.WriteNumber("executions", command.Executions);
            w.WriteNumber("failed", command.Failed);
            w.WriteNumber("totalMs", Round(command.TotalMs));
            if (command.P95Ms is { } p95)
            {
                w.WriteNumber("p95Ms", Round(p95));
            }

            if (command.MaxMs is { } max)
            {
                w.WriteNumber("maxMs", Round(max));
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }
}
