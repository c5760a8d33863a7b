using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

public partial class BevToolsLogsPanel : BevToolsTab
{
    private BevToolsQueryFilter _filter = BevToolsQueryFilter.Parse(null);
    private List<BevToolsLogRecord> _rows = [];
    private List<CategoryRow> _categories = [];
    private List<BevToolsDbCommandSummary> _commands = [];
    private BevToolsLogRecord? _selected;
    private BevToolsEvent? _trigger;

    private string Query => Ui.GetQuery("logs");
    private BevToolsLogsView View => Ui.Logs;

    protected override void OnParametersSet()
    {
        _filter = BevToolsQueryFilter.Parse(Query);
        BevToolsLogRecord[] all = Session.Logs.Snapshot();

        // A view whose groups are gone (the filter, or the user's ✕) does not silently stay narrowed.
        string? shown = View.Command;
        // Checked against every entry, not just the ones matching the filter; a text filter that
        // hides the command's rows leaves the narrowing in place.
        if (shown is not null && !all.Any(l => l.DbCommand is not null && CommandKey(l) == shown))
        {
            View.Command = null;
        }

        // The narrowing by command applies to all three views, so the Database and Categories
        // tables summarize only that command's entries while it is set.
        IEnumerable<BevToolsLogRecord> matching = all.Where(l => Matches(l, _filter)
            && (View.Command is null || (l.DbCommand is not null && CommandKey(l) == View.Command)));
        _commands = View.ByCommand ? BevToolsDbCommands.Summarize(matching) : [];
        if (View.ByCategory)
        {
            _categories = matching
                .GroupBy(l => l.Category, StringComparer.Ordinal)
                .Select(g => new CategoryRow(g.Key, g.Count(), g.Count(l => l.Level == LogLevel.Warning), g.Count(l => l.Level >= LogLevel.Error), g.Max(l => l.At)))
                .OrderByDescending(c => c.Count).ThenBy(c => c.Category, StringComparer.Ordinal).ToList();
            _rows = [];
        }
        else
        {
            _categories = [];
            // The snapshot is oldest first; reversing it puts the newest entry at the top of the
            // Entries table.
            _rows = matching.Reverse().ToList();
        }

        // Looked up afresh each time, so an entry dropped from the buffer or removed by Clear
        // leaves the details pane empty instead of showing a stale record.
        _selected = Ui.SelectedLogId is { } id ? Session.Logs.Find(id) : null;
        _trigger = _selected?.TriggerEventId is { } tid ? Session.Timeline.Find(tid) : null;
    }

    internal static bool Matches(BevToolsLogRecord log, BevToolsQueryFilter filter)
    {
        string? level = filter.Token("level");
        if (level is not null && !MatchesLevel(log.Level, level))
        {
            return false;
        }
        if (filter.Token("category") is { } category && !log.Category.Contains(category, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (filter.IntToken("event") is { } id && log.EventId != id)
        {
            return false;
        }
        if (filter.Token("trace") is { } trace && (log.TraceId is null || !log.TraceId.StartsWith(trace, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (!filter.HasText)
        {
            return true;
        }

        // Properties are flattened to "key=value" pairs joined by spaces, so a text term such as
        // "OrderId=42" can match one value; with no properties null is passed in place of an empty
        // string.
        string? values = log.Properties.Count == 0 ? null : string.Join(" ", log.Properties.Select(p => p.Key + "=" + p.Value));
        return filter.MatchesText(log.Message, log.MessageTemplate, log.Category, values, log.ExceptionType, log.ExceptionMessage, log.Caller, log.EventName);
    }

    // A level list "level:warn,error,crit": an entry is there when it is exactly one of the levels named. Read together with
    // >=, "warn,error" would also have matched every critical entry, which is no answer to the question the two differ on.
    private static bool MatchesLevel(LogLevel level, string text)
    {
        // A single level, "level:warn", keeps that level and every more severe one; only a comma
        // list switches to exact membership.
        if (!text.Contains(','))
        {
            return BevToolsLogLevels.Parse(text) is { } one && level >= one;
        }

        bool found = false;
        foreach (string word in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (BevToolsLogLevels.Parse(word) is not { } one)
            {
                // One unreadable word in the list rejects every entry rather than quietly dropping
                // that word, so a typo shows as an empty table instead of a half-applied filter.
                return false;
            }
            found |= one == level;
        }
        return found;
    }

    internal static string ToText(BevToolsLogRecord log)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(BevToolsFmt.Time(log.At)).Append(' ').Append(log.Level).Append(' ').Append(log.Category);
        if (log.EventId != 0 || log.EventName is not null)
        {
            builder.Append(" [").Append(log.EventId).Append(log.EventName is null ? "" : " " + log.EventName).Append(']');
        }
        builder.AppendLine();
        // The ?? binds before +, so the template suffix is added only when the message is hidden;
        // with a message present the line is the message alone.
        builder.AppendLine(log.Message ?? "«hidden»" + (log.MessageTemplate is null ? "" : " (template: " + log.MessageTemplate + ")"));
        foreach (var (key, value) in log.Properties)
        {
            builder.Append("  ").Append(key).Append(" = ").AppendLine(value);
        }
        foreach (string scope in log.Scopes)
        {
            builder.Append("  scope: ").AppendLine(scope);
        }
        if (log.Caller is not null)
        {
            builder.Append("  sent from: ").AppendLine(log.Caller);
        }
        if (log.TraceId is not null)
        {
            builder.Append("  trace: ").Append(log.TraceId).Append(' ').AppendLine(log.SpanId);
        }
        if (log.ExceptionType is not null)
        {
            builder.Append(log.ExceptionType).Append(": ").AppendLine(log.ExceptionMessage);
        }
        // Every section ends with a line break; trimming keeps the copied text from ending in a
        // blank line.
        return builder.ToString().TrimEnd();
    }

    private async Task CopyAsync(BevToolsLogRecord log)
    {
        bool ok = await Host.CopyAsync(ToText(log));
        Host.Notify(ok ? "Log entry copied" : "Clipboard unavailable");
    }

    private static string LevelClass(LogLevel level) => level switch
    {
        LogLevel.Warning => "bev-warn",
        >= LogLevel.Error => "bev-err",
        LogLevel.Information => "bev-on",
        _ => ""
    };

    // The whole row is coloured by its severity: warnings, and errors with critical ones.
    private static string RowClass(BevToolsLogRecord log) => log.Level switch
    {
        LogLevel.Warning => "bev-sev-warning",
        >= LogLevel.Error => "bev-sev-error",
        _ => ""
    };

    private void OnQuery(string value)
    {
        Ui.SetQuery("logs", value);
        // The filter and rows are recomputed here and not left to the next parameter pass, which a
        // change to Ui alone may not trigger.
        OnParametersSet();
    }

    private void Select(long id)
    {
        Ui.SelectedLogId = id;
        Ui.Touch();
        OnParametersSet();
    }

    // The command as the summary groups it: normalized, a command whose text was not read ("") grouping under its own key.
    private static string CommandKey(BevToolsLogRecord log)
        => log.DbCommand!.CommandText is { } text ? BevToolsDbCommands.Normalize(text) : string.Empty;

    // The two views are the same table's other columns: leaving one takes its narrowing with it, since the other never
    // looked at it, and switching both on would leave the rows nowhere to be.
    private void Show(bool byCategory, bool byCommand)
    {
        View.ByCategory = byCategory;
        View.ByCommand = byCommand;
        if (byCategory || byCommand)
        {
            // Going back to Entries keeps an open command's narrowing; only a grouped view drops
            // it.
            View.Command = null;
        }
        OnParametersSet();
    }

    // Into the Entries table, narrowed to the one command's executions; its ✕ shows every entry again.
    private void OpenCommand(string command)
    {
        View.Command = command;
        View.ByCommand = false;
        View.ByCategory = false;
        OnParametersSet();
    }

    private void ClearCommand()
    {
        View.Command = null;
        OnParametersSet();
    }

    // Into the Entries table, narrowed to the one logger's entries.
    private void OpenCategory(string category)
    {
        View.ByCategory = false;
        var filter = BevToolsQueryFilter.Parse(Query);
        // Replaces any category token already in the query, so opening a second logger does not
        // combine with the first.
        filter.Tokens["category"] = category;
        // Rebuilt in a fixed order, tokens, then the regex, then the free terms, so the query is
        // normalized and may read differently from what was typed.
        Ui.SetQuery("logs", string.Join(" ", filter.Tokens.Select(t => t.Key + ":" + t.Value).Concat(filter.RegexText is null ? [] : [filter.RegexText]).Concat(filter.Terms)));
        OnParametersSet();
    }

    private void OpenError(long errorId)
    {
        Ui.SelectedErrorId = errorId;
        Host.ShowPanel("errors", null);
    }

    // What this panel clears is the log buffer, and nothing else of the session: not a panel's captured traffic, not the errors.
    private void Clear()
    {
        Session.Logs.Clear();
        Ui.SelectedLogId = null;
        OnParametersSet();
    }

    // One row per logger category among the matching entries: how many it wrote, how many were warnings and failures,
    // and when it wrote last; most entries first. Opening one's entries is one click.
    private sealed record CategoryRow(string Category, int Count, int Warnings, int Errors, DateTimeOffset Last);
}
