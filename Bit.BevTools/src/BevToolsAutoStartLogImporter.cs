/*
 * Moves log entries that the loader captured before this session existed into the session's log,
 * in two steps. Take pulls the entries out of the loader's buffer, drops those below the session's
 * minimum level, zeroes the matching per-level counts and reserves a block of record ids. Complete
 * then turns each entry into a BevToolsLogRecord through Read, imports them with the counts and
 * adds one summary row to the timeline. The Handover that Take returns is what Complete takes as
 * input: it carries either a ready note explaining why nothing was imported, or the entries,
 * counts, buffer and first id. Exceptions other than OutOfMemoryException are turned into notes
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bit.BevTools;

// BevToolsAutoStartLogs.Take hands the loader's kept log entries over when this
// session initializes. BevToolsAutoStartLogEntry is the detached form of a record,
// and the entries go through this reader: redaction, the minimum level and the
// before-attach presentation. The notes are what remains when nothing can be
// taken over or log tracking is turned off.
internal static class BevToolsAutoStartLogImporter {
    /// <summary>
    /// Holds either a note alone, with Entries, Counts and Buffer left null, or the entries with
    /// their counts; Complete checks Note first and relies on the other members being set when Note
    /// is null.
    /// </summary>
    internal sealed class Handover {
        public Handover(string note) {
            Note = note;
        }

        public Handover(BevToolsAutoStartLogEntry[] entries, int[] counts, BevToolsAutoStartLogBuffer buffer, long firstId) {
            Entries = entries;
            Counts = counts;
            Buffer = buffer;
            FirstId = firstId;
        }

        public string? Note { get; }

        public BevToolsAutoStartLogEntry[]? Entries { get; }

        /// <summary>
        /// Per-level totals indexed by the numeric value of the level, which can include entries
        /// the loader counted but did not keep.
        /// </summary>
        public int[]? Counts { get; }

        public BevToolsAutoStartLogBuffer? Buffer { get; }

        /// <summary>
        /// Entry i of Entries gets the id FirstId + i.
        /// </summary>
        public long FirstId { get; }
    }

    public static Handover? Take(BevToolsSession session, BevToolsLoaderContext? loader) {
        // Without a loader there is nothing to report, and Complete then returns null as well.
        if (loader is null) {
            return null;
        }

        var buffer = loader.AutoStartLogs;
        if (buffer is null) {
            // A note is produced only when Logs auto-start was requested but the loader was not
            // registered at startup; in every other case no capture was expected.
            return !loader.RegisteredAtStartup && (loader.Options.AutoStart & BevToolsAutoStart.Logs) != 0
                ? new Handover("Bit.BevTools.Loader did not start capturing them.")
                : null;
        }

        try {
            // taken is the buffer that hands over the entries and later supplies Owner and Since;
            // counts holds the per-level totals, and note explains a null result.
            var entries = buffer.Take(session.Services, out var taken, out var counts, out var note);
            if (entries is null) {
                return new Handover("Bit.BevTools.Loader kept none for this session: " + note + ".");
            }

            var options = session.Options;
            if (!options.TrackLogs) {
                return new Handover("Bit.BevTools.Loader kept " + entries.Length + " " + taken.Owner + ", and this session took none over: BevToolsOptions.TrackLogs is off.");
            }

            // Counts are indexed by level number, so with a minimum whose value is 2, counts[0]
            // and counts[1] become 0, and the summary total then matches the filtered entries.
            entries = Array.FindAll(entries, e => e.Level >= options.MinimumLogLevel);
            for (int i = 0; i < counts.Length; i++) {
                if (i < (int)options.MinimumLogLevel) {
                    counts[i] = 0;
                }
            }

            // Reserves one id per kept entry; only the first id is carried, and Complete numbers
            // the records consecutively from it.
            return new Handover(entries, counts, taken, session.Logs.ReserveIds(entries.Length));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) {
            // The exception message is redacted before it goes into the note.
            return new Handover("Taking them over failed: " + exception.GetType().Name + ": " + BevToolsRedactor.RedactText(exception.Message));
        }
    }

    /// <summary>
    /// Returns the text describing the handover, or null when there is no handover; handedOver
    /// becomes true only after Import has run.
    /// </summary>
    public static string? Complete(BevToolsSession session, Handover? handover, out bool handedOver) {
        handedOver = false;
        if (handover is null) {
            return null;
        }

        if (handover.Note is { } note) {
            return note;
        }

        // A null Note means Take used the constructor that takes entries, so these members are
        // set.
        var entries = handover.Entries!;
        var counts = handover.Counts!;
        var buffer = handover.Buffer!;

        try {
            var records = new List<BevToolsLogRecord>(entries.Length);
            for (int i = 0; i < entries.Length; i++) {
                records.Add(Read(session, entries[i], handover.FirstId + i));
            }

            session.Logs.Import(records, counts);
            handedOver = true;

            // One summary row for the handed over entries.
            int taken = counts.Sum();
            // taken counts every entry at or above the minimum level and records counts only the
            // kept ones; counts summing to 120 with 100 records give omitted 20, and the clamp
            // keeps the result from going below 0.
            int omitted = Math.Max(0, taken - records.Count);
            // When all counts are zero, no timeline row is added.
            if (taken > 0) {
                session.Timeline.Record(new BevToolsEvent {
                    Kind = BevToolsEventKind.Log,
                    Category = "log",
                    Title = Plural(records.Count, "log entry", "log entries") + (omitted > 0 ? " from before BevTools was attached (" + omitted + " older not kept)" : " from before BevTools was attached"),
                    Detail = "Captured by Bit.BevTools.Loader " + buffer.Owner + (buffer.Since is { } since ? " from " + since.ToLocalTime().ToString("HH:mm:ss") : "") + " (BevToolsLoaderOptions.AutoStart); in Logs.",
                    Severity = BevToolsSeverity.Info,
                    Data = new Dictionary<string, object?> { ["entries"] = records.Count, ["notKept"] = omitted },
                });
            }

            // Since is shown here in the universal "u" format, while the timeline row shows it in
            // local time.
            return "Bit.BevTools.Loader captured them " + buffer.Owner + (buffer.Since is { } start ? " from " + start.ToString("u") : "") + " (BevToolsLoaderOptions.AutoStart) and handed " + Plural(records.Count, "entry", "entries") + " to this session" + (omitted > 0 ? "; " + omitted + " older ones were counted, not kept (MaxLogs)" : "") + ". They are read at this session's value access and redacted like any entry, without the component that logged them, the UI event running, a timeline row of their own or an Errors entry: knowing those takes the session that did not exist yet.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) {
            // entries.Length here is the count after the level filter.
            return "Bit.BevTools.Loader kept " + entries.Length + " " + buffer.Owner + ", and reading them failed: " + exception.GetType().Name + ": " + BevToolsRedactor.RedactText(exception.Message);
        }
    }

    private static BevToolsLogRecord Read(BevToolsSession session, BevToolsAutoStartLogEntry entry, long id) {
        var inspector = session.Inspector;
        // Values that were not read at capture give access None, whatever the inspector allows.
        var access = entry.ValuesRead ? inspector.ValueAccess : BevToolsValueAccess.None;
        var properties = new List<KeyValuePair<string, string>>();
        List<(string Name, object? Value, BevToolsInspectedNode Node)>? named = null;
        // truncated makes the message be rebuilt from the described values instead of the captured
        // formatted text; it is set when access is not Full, when capture cut the values short, or
        // when any value comes back redacted.
        bool truncated = access != BevToolsValueAccess.Full || entry.ValuesTruncated;
        foreach (var value in entry.Values) {
            var node = Describe(inspector, value, entry.ValuesRead);
            // Properties keeps only the first 20 values, but named keeps all of them for
            // rendering.
            if (properties.Count < 20) {
                properties.Add(new KeyValuePair<string, string>(value.Name, node.Display));
            }

            (named ??= new List<(string, object?, BevToolsInspectedNode)>()).Add((value.Name, value.Value, node));

            truncated |= node.Kind == BevToolsNodeKind.Redacted;
        }

        // The template is kept unless it is missing, or unless access is None and the entry had no
        // values.
        var message = entry.Template is null || access == BevToolsValueAccess.None && named is null ? null : BevToolsRedactor.RedactText(entry.Template);
        // Access None gives no message, truncated renders from the template and the described
        // values so that hidden values stay hidden, and otherwise the captured formatted text is
        // redacted.
        var rendered = access == BevToolsValueAccess.None ? null
            : truncated
                ? message is null ? BevToolsLoggerProvider.RenderWithoutTemplate(named!) : BevToolsLoggerProvider.Render(message, named)
                : BevToolsRedactor.RedactText(entry.Formatted ?? "");

        return new BevToolsLogRecord {
            Id = id,
            At = entry.At,
            Level = entry.Level,
            Category = BevToolsRedactor.RedactText(entry.Category),
            EventId = entry.EventId,
            EventName = entry.EventName is null ? null : BevToolsRedactor.RedactText(entry.EventName),
            Message = rendered is null ? null : BevToolsLoggerProvider.Shorten(rendered, 4000),
            MessageTemplate = message is null ? null : BevToolsLoggerProvider.Shorten(message, 4000),
            Properties = properties,
            Scopes = ReadScopes(inspector, entry.Scopes, access, entry.ValuesRead),
            ExceptionType = entry.ExceptionType,
            ExceptionMessage = entry.ExceptionMessages is { } messages ? DescribeException(messages) : null,
            TraceId = entry.TraceId,
            SpanId = entry.SpanId,
            DbCommand = BevToolsDbCommands.IsCommand(entry.Category, entry.EventId)
                ? BevToolsDbCommands.Read(entry.EventId, entry.Values.Select(v => new KeyValuePair<string, object?>(v.Name, v.Value)).ToList(), access)
                : null,
            BeforeAttach = true,
        };
    }

    private static BevToolsInspectedNode Describe(BevToolsObjectInspector inspector, BevToolsAutoStartLogValue value, bool valuesRead) {
        if (!valuesRead) {
            // Values that were not read at capture are described only by their name and type.
            return inspector.DescribeUnread(value.Name, value.ObjectType);
        }

        // The type was taken when the entry was kept. An entry without a type
        // is described from its value.
        return value.ObjectType is not { } type ? inspector.Describe(value.Name, value.Value, "") : inspector.DescribeDetached(value.Name, type, value.Text, value.Count);
    }

    /// <summary>What the loader kept, presented like a current scope: the key-value pairs of a dictionary scope, the string of any other scope and the rest as the name of its type.</summary>
    private static List<string> ReadScopes(BevToolsObjectInspector inspector, IReadOnlyList<BevToolsAutoStartLogScope> scopes, BevToolsValueAccess access, bool valuesRead) {
        var result = new List<string>();
        // Only the first 8 scopes are read, and each text is shortened to 300 characters.
        foreach (var scope in scopes.Take(8)) {
            string text;
            if (scope.Pairs is { } pairs) {
                var parts = new System.Text.StringBuilder();
                foreach (var pair in pairs) {
                    // This pair holds the scope's template rather than a value, so it is skipped.
                    if (pair.Name == "{OriginalFormat}") {
                        continue;
                    }

                    if (parts.Length > 0) {
                        parts.Append(", ");
                    }

                    parts.Append(pair.Name);
                    // With access None only the names are listed, for example "Id, User".
                    if (access != BevToolsValueAccess.None) {
                        parts.Append('=').Append(BevToolsLoggerProvider.Unquoted(Describe(inspector, pair, valuesRead)));
                    }
                }
                text = parts.ToString();
            }
            else if (access == BevToolsValueAccess.None) {
                text = scope.IsString ? "string" : scope.Type is { } type ? BevToolsTypeNames.Short(type) : "";
            }
            else if (scope.IsString || access == BevToolsValueAccess.Full && (scope.Type is null || inspector.MayShowToString(scope.Type))) {
                text = BevToolsRedactor.RedactText(scope.Text ?? "");
            }
            else {
                text = scope.Type is { } shownType ? BevToolsTypeNames.Short(shownType) : "";
            }

            result.Add(BevToolsLoggerProvider.Shorten(text, 300));
        }

        return result;
    }

    /// <summary>
    /// Joins each exception's type and message, separated by newlines with ": " after the type,
    /// writes «hidden» for a null message and shortens the whole text to 4000 characters.
    /// </summary>
    private static string DescribeException(IReadOnlyList<(string? Type, string? Message)> messages) {
        var text = new System.Text.StringBuilder();
        foreach (var (type, message) in messages) {
            if (text.Length > 0 || type is not null) {
                text.Append('\n').Append(type).Append(": ");
            }
            text.Append(message is null ? "«hidden»" : BevToolsRedactor.RedactText(message));
        }

        return BevToolsLoggerProvider.Shorten(text.ToString(), 4000);
    }

    /// <summary>
    /// Plural(1, "entry", "entries") gives "1 entry", and Plural(0, ...) gives "0 entries".
    /// </summary>
    private static string Plural(int count, string one, string many) => count + " " + (count == 1 ? one : many);
}
