/*
 * Implements an ILoggerProvider whose loggers turn each enabled log call into a BevToolsLogRecord
 * in the session resolved for the calling flow. The logger checks the registry's enabled flag,
 * TrackLogs and MinimumLogLevel. It then skips calls made during BevTools' own work and calls that
 * resolve no capturing session. The message comes from the caller's formatter, is redacted and is
 * cut to 4000 characters. Structured values become properties unless value access is None, with
 * sensitive names masked. An exception is also added to the session's errors, and its id is linked
 * to the record.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>Copies the app's log entries into the session of the flow that wrote them.</summary>
public sealed partial class BevToolsLoggerProvider(BevToolsRegistry registry) : ILoggerProvider
{
    /// <summary>
    /// Each logger holds only its category and the registry. The session is resolved on every call,
    /// not fixed here.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(categoryName, registry);

    public void Dispose()
    {
    }

    /// <summary>The template with each {Name} replaced by the value of that name.</summary>
    internal static string Render(string template, List<(string Name, object? Value, BevToolsInspectedNode Node)>? values)
        => values is null ? template : Placeholder().Replace(template, m =>
            values.FirstOrDefault(v => v.Name == m.Groups[1].Value) is { Name: not null } found ? Unquoted(found.Node.Display) : m.Value);

    /// <summary>"Name=value Name=value" for entries whose template is not known.</summary>
    internal static string RenderWithoutTemplate(List<(string Name, object? Value, BevToolsInspectedNode Node)> values)
        => string.Join(" ", values.Select(v => v.Name + "=" + Unquoted(v.Node.Display)));

    /// <summary>
    /// For max of at least 1 the result has at most max characters: max 5 on "abcdefgh" gives
    /// "abcd…". A max of 0 or less yields the ellipsis alone.
    /// </summary>
    internal static string Shorten(string text, int max) => text.Length <= max ? text : text[..Math.Max(0, max - 1)] + "…";

    internal static string Unquoted(BevToolsInspectedNode node) => Unquoted(node.Display);

    /// <summary>
    /// Strips one pair of surrounding double quotes, so "\"abc\"" becomes "abc". A lone quote
    /// character is left as it is.
    /// </summary>
    internal static string Unquoted(string text) => text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    /// <summary>
    /// Group 1 is the name before any ':' format part or ',' alignment part, so "{Elapsed:0.00}"
    /// matches with the name "Elapsed". A placeholder whose name has no value keeps its text in
    /// Render.
    /// </summary>
    [GeneratedRegex(@"\{([^{}:,]+)(?:[:,][^{}]*)?\}")]
    private static partial Regex Placeholder();

    private sealed class Logger(string category, BevToolsRegistry registry) : ILogger
    {
        /// <summary>
        /// Scopes are not tracked, so the record's Scopes stay empty.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// The registry's level filter applies to every category alike.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => registry.IsEnabled && registry.Options.TrackLogs && logLevel >= registry.Options.MinimumLogLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // IsBevToolsWork keeps logging caused by BevTools itself out of the session.
            if (!IsEnabled(logLevel) || BevToolsSessionResolver.IsBevToolsWork || BevToolsSessionResolver.Resolve() is not { IsCapturing: true } session)
                return;

            // State that is not a list of key/value pairs leaves both the template and the
            // properties empty.
            var values = state as IEnumerable<KeyValuePair<string, object?>>;
            // "{OriginalFormat}" is the key under which Microsoft.Extensions.Logging passes the
            // message template in structured state.
            var template = values?.FirstOrDefault(v => v.Key == "{OriginalFormat}").Value as string;
            var record = new BevToolsLogRecord
            {
                Id = session.Logs.NextId(),
                At = DateTimeOffset.UtcNow,
                Level = logLevel,
                Category = category,
                EventId = eventId.Id,
                EventName = eventId.Name,
                Message = Shorten(BevToolsRedactor.RedactText(formatter(state, exception)), 4000),
                MessageTemplate = template,
                Properties = session.ValueAccess == BevToolsValueAccess.None ? [] :
                    [.. (values ?? []).Where(v => v.Key != "{OriginalFormat}").Select(v => new KeyValuePair<string, string>(v.Key,
                        session.Redactor.IsSensitiveName(v.Key) ? "***" : Shorten(v.Value?.ToString() ?? "null", 300)))],
                ExceptionType = exception?.GetType().FullName,
                ExceptionMessage = exception is null ? null : BevToolsRedactor.RedactText(exception.Message),
                TraceId = Activity.Current?.TraceId.ToString(),
                SpanId = Activity.Current?.SpanId.ToString(),
                TriggerEventId = session.CurrentTriggerEventId,
            };
            // The error is added first so the log record can carry its id. A null result from
            // Errors.Add leaves ErrorId null.
            if (exception is not null)
                record.ErrorId = session.Errors.Add(exception, category)?.Id;
            session.Logs.Add(record);
        }
    }
}
