using System.Globalization;
using System.Text;

namespace Bit.BevTools;

/// <summary>One executed EF Core command, as read from the database-command log event.</summary>
/// <param name="ElapsedMs">Null when the elapsed value held no digits or more than 12.</param>
public sealed record BevToolsDbCommand(string? CommandText, double? ElapsedMs, bool Failed);

/// <summary>
/// Support for the EF Core database-command events (<c>20101</c> executed / <c>20102</c>
/// failed, category <c>Microsoft.EntityFrameworkCore.Database.Command</c>).
/// </summary>
public static class BevToolsDbCommands
{
    /// <summary>The category EF Core uses for database-command logs.</summary>
    public const string Category = "Microsoft.EntityFrameworkCore.Database.Command";

    /// <summary>Event id <c>20101</c>: a command executed.</summary>
    public const int ExecutedEventId = 20101;

    /// <summary>Event id <c>20102</c>: a command failed.</summary>
    public const int FailedEventId = 20102;

    /// <summary>
    /// The category match is ordinal and case-sensitive, and a null category never matches.
    /// </summary>
    internal static bool IsCommand(string? category, int eventId)
        => eventId is ExecutedEventId or FailedEventId
        && string.Equals(category, Category, StringComparison.Ordinal);

    /// <summary>
    /// The failure flag comes from the event id alone, so any id other than FailedEventId reads as
    /// not failed.
    /// </summary>
    internal static BevToolsDbCommand Read(
        int eventId,
        IReadOnlyList<KeyValuePair<string, object?>> pairs,
        BevToolsValueAccess access)
    {
        string? commandText = null;
        double? elapsed = null;
        // At most the first 32 pairs are scanned; later keys are ignored. A repeated key is
        // overwritten, so the last occurrence wins.
        for (var i = 0; i < pairs.Count && i < 32; i++)
        {
            var (key, value) = pairs[i];
            // Command text is read only when value access is not None; otherwise it stays null
            // while elapsed is still read.
            if (key is "commandText"
                && value is string s
                && access != BevToolsValueAccess.None)
            {
                // Redaction runs before truncation, so the length limit applies to the redacted
                // text.
                var scrubbed = BevToolsRedactor.RedactText(s.Trim());
                // Longer text keeps 3999 characters plus an ellipsis, so the stored text is never
                // longer than 4000.
                commandText = scrubbed.Length <= 4000 ? scrubbed : scrubbed[..3999] + "…";
                continue;
            }

            if (key is "elapsed" && value is not null)
            {
                elapsed = ParseMs(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        return new BevToolsDbCommand(commandText, elapsed, eventId == FailedEventId);
    }

    /// <summary>
    /// Reads all ASCII digits of the elapsed value, in order, as an invariant <c>double</c>
    /// (any other characters, such as group separators, are skipped); null when the text is
    /// null or empty, holds no ASCII digit, or holds more than 12.
    /// </summary>
    private static double? ParseMs(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var digits = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsAsciiDigit(ch))
            {
                digits.Append(ch);
            }
        }

        // Capping at 12 digits keeps every accepted value an integer below 10^12, so double.Parse
        // always succeeds and holds it exactly; a 13th digit makes the whole value null rather
        // than a truncated one.
        return digits.Length is > 0 and <= 12
            ? double.Parse(digits.ToString(), CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Collapses whitespace runs outside quotes to single spaces and drops leading and
    /// trailing whitespace, keeping quoted text verbatim — the grouping key for the
    /// slow-queries report.
    /// </summary>
    public static string Normalize(string sql)
    {
        var builder = new StringBuilder(sql.Length);
        var quote = '\0';
        var pendingSpace = false;
        foreach (var ch in sql)
        {
            // Inside quotes every character, whitespace included, is copied verbatim until the
            // matching quote; an unterminated quote keeps the rest of the text verbatim.
            if (quote is not '\0')
            {
                builder.Append(ch);
                if (ch == quote)
                {
                    quote = '\0';
                }

                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                // A space is owed only once something has been written, so leading whitespace
                // never yields one; trailing whitespace sets the flag but nothing follows to flush
                // it.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            if (ch is '"' or '\'')
            {
                quote = ch;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    internal static List<BevToolsDbCommandSummary> Summarize(IEnumerable<BevToolsLogRecord> logs)
        => logs
            .Where(l => l.DbCommand is not null)
            .GroupBy(l => Normalize(l.DbCommand!.CommandText ?? ""), StringComparer.Ordinal)
            .Select(g =>
            {
                // Durations are sorted ascending because the percentile and the maximum (last
                // element) read the array by position; commands whose elapsed value could not be
                // read count toward executions but not toward time.
                var ms = g.Where(l => l.DbCommand!.ElapsedMs is not null).Select(l => l.DbCommand!.ElapsedMs!.Value).Order().ToArray();
                return new BevToolsDbCommandSummary(
                    g.Key,
                    g.Count(),
                    g.Count(l => l.DbCommand!.Failed),
                    ms.Sum(),
                    ms.Length == 0 ? null : BevToolsStats.Percentile(ms, 95),
                    ms.Length == 0 ? null : ms[^1],
                    g.Max(l => l.At),
                    g.Where(l => l.CallerComponent is not null)
                        .GroupBy(l => l.CallerComponent!, StringComparer.Ordinal)
                        .OrderByDescending(c => c.Count())
                        .Take(3)
                        .Select(c => (c.Key, c.Count()))
                        .ToList(),
                    g.Select(l => l.Id).ToList());
            })
            .OrderByDescending(s => s.Executions)
            .ThenByDescending(s => s.TotalMs)
            .ToList();
}

/// <summary>
/// One slow-query group. <see cref="CommandText"/> is the <see cref="BevToolsDbCommands.Normalize">normalized</see>
/// text. <see cref="P95Ms"/> and <see cref="MaxMs"/> are taken over the durations that could be
/// read, and are null when there are none.
/// </summary>
internal sealed record BevToolsDbCommandSummary(
    string CommandText,
    int Executions,
    int Failed,
    double TotalMs,
    double? P95Ms,
    double? MaxMs,
    DateTimeOffset LastAt,
    IReadOnlyList<(string Sender, int Count)> Senders,
    IReadOnlyList<long> LogIds);
