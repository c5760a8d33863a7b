using System.Globalization;
using System.Text.RegularExpressions;

namespace Bit.BevTools;

/// <summary>
/// A tab's filter text, parsed: <c>name:value</c> tokens (e.g. <c>level:warn</c>, <c>renders&gt;:5</c>),
/// a <c>/regex/</c>, and plain words that must all appear in one of the searched texts.
/// </summary>
public sealed class BevToolsQueryFilter
{
    /// <summary>How long one regex match may take.</summary>
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(50);

    /// <summary>How long all regex matches of one filtering pass may take together.</summary>
    public static readonly TimeSpan RegexBudget = TimeSpan.FromMilliseconds(500);

    private readonly Dictionary<string, string> _tokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _terms = [];
    private Regex? _regex;
    private TimeSpan _spent;

    private BevToolsQueryFilter()
    {
    }

    public static BevToolsQueryFilter Parse(string? query)
    {
        var filter = new BevToolsQueryFilter();
        foreach (var part in (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Length > 2 && part[0] == '/' && part[^1] == '/')
            {
                filter.RegexText = part[1..^1];
                try
                {
                    filter._regex = new Regex(filter.RegexText, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
                }
                catch (ArgumentException ex)
                {
                    filter.RegexError = ex.Message;
                }
            }
            else if (part.IndexOf(':') is var colon and > 0 && colon < part.Length - 1)
            {
                filter._tokens[part[..colon]] = part[(colon + 1)..];
            }
            else
            {
                filter._terms.Add(part);
            }
        }
        return filter;
    }

    public List<string> Terms => _terms;

    public Dictionary<string, string> Tokens => _tokens;

    /// <summary>Whether the filter has words or a regex to match text against.</summary>
    public bool HasText => _terms.Count > 0 || _regex is not null;

    public string? RegexText { get; private set; }

    public string? RegexError { get; private set; }

    /// <summary>Whether a match ran out of time, after which the regex matches nothing.</summary>
    public bool RegexTimedOut { get; private set; }

    public string? Token(string name) => _tokens.GetValueOrDefault(name);

    public int? IntToken(string name)
        => int.TryParse(Token(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public long? LongToken(string name)
        => long.TryParse(Token(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public bool MatchesText(params string?[] texts) => MatchesText((IEnumerable<string?>)texts);

    /// <summary>Every word appears in one of the texts, and the regex matches one of them.</summary>
    public bool MatchesText(IEnumerable<string?> texts)
    {
        var list = texts.OfType<string>().ToArray();
        if (_terms.Any(term => !list.Any(t => t.Contains(term, StringComparison.OrdinalIgnoreCase))))
            return false;
        if (_regex is null)
            return RegexError is null;
        if (RegexTimedOut || _spent > RegexBudget)
            return false;

        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            return list.Any(_regex.IsMatch);
        }
        catch (RegexMatchTimeoutException)
        {
            RegexTimedOut = true;
            return false;
        }
        finally
        {
            _spent += System.Diagnostics.Stopwatch.GetElapsedTime(started);
        }
    }
}
