using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace Bit.Belemetry;

internal sealed partial class BelemetryPrivacy
{
    // Attributes that carry full URLs. Their queries and fragments are redacted and every URL scrubbed.
    private static readonly HashSet<string> _urlAttributes = new (["url.full", "url.original", "page.referrer", "http.url", "http.target", "Uri"]);
    /// <summary>
    /// Attributes that hold only a query string. With StripQueryString set they are removed
    /// outright, otherwise their named parameters are redacted.
    /// </summary>
    private static readonly HashSet<string> _queryAttributes = new (["url.query", "QueryString"]);
    // Pseudonymous identifiers, kept as they are: a session id, the end user's pseudo id, the ordinary id.
    private static readonly HashSet<string> _idAttributes = new (["session.id", "enduser.pseudo.id", "user.id"]);
    // Attributes that name a server address or a client, kept as they are.
    private static readonly HashSet<string> _hostAttributes = new (["server.address", "user_agent.original"]);

    private BelemetryPrivacyOptions _options;
    /// <summary>
    /// Count of keys added to _rules. It is read and bumped without a lock, so the cache can pass
    /// 1024 by a few entries under contention; the bound is approximate.
    /// </summary>
    private int _cachedKeys;
    // Literal redaction keys and prefixes.
    private readonly HashSet<string> _redactKeys;
    /// <summary>
    /// Compared ordinally, unlike the redaction names and keys, so a blocked key must match its
    /// case exactly.
    /// </summary>
    private readonly HashSet<string> _blocked;
    private readonly HashSet<string> _redactedNames;
    private readonly string[] _redactedPrefixes;
    // Rules a key already resolved. A key's rule never changes, and the keys that carry records are a small bounded set built by
    // the SDK ("http.response.status_code", "plugin.http_middleware.duration"...), so resolving one on every set is wasted
    // repeated predicates. Keys are cached up to a fixed bound and resolved again past it.
    private readonly ConcurrentDictionary<string, KeyRule> _rules;

    public BelemetryPrivacy(BelemetryPrivacyOptions options)
    {
        _options = options;
        _redactKeys = new HashSet<string>(_options.RedactQueryParameters, StringComparer.OrdinalIgnoreCase);
        _blocked = new HashSet<string>(_options.BlockedAttributes, StringComparer.Ordinal);
        _redactedNames = new HashSet<string>(_options.RedactedAttributes.Where(n => !n.EndsWith('*')), StringComparer.OrdinalIgnoreCase);
        // A trailing '*' marks a prefix: "auth*" becomes the prefix "auth", matched
        // case-insensitively at the start of the key.
        _redactedPrefixes = _options.RedactedAttributes.Where(n => n.EndsWith('*')).Select(n => n[..^1]).ToArray();
        _rules = new ConcurrentDictionary<string, KeyRule>(StringComparer.Ordinal);
    }

    public void Apply(BelemetrySpan span)
    {
        ApplyToAttributes(span.Attributes);
        if (span.StatusMessage != null)
        {
            span.StatusMessage = Scrub(span.StatusMessage);
        }
        if (LooksLikeUrl(span.Name))
        {
            // A span name is rewritten only when it holds a scheme "://" or a '?', so ordinary
            // names are never scrubbed for patterns.
            span.Name = RedactUrl(span.Name);
        }
        foreach (var e in span.Events)
        {
            ApplyToAttributes(e.Attributes);
        }
        foreach (var l in span.Links)
        {
            ApplyToAttributes(l.Attributes);
        }
    }

    public void Apply(BelemetryLogRecord log)
    {
        ApplyToAttributes(log.Attributes);
        if (log.Body != null)
        {
            log.Body = CleanBody(log.Body);
        }
    }

    public string CleanBody(string body)
    {
        // Unstructured messages (HTTP client logs, database commands) sometimes embed a URL with a token in its query or the
        // access pattern of an individual.
        if (!body.Contains("://", StringComparison.Ordinal) && !body.Contains('?', StringComparison.Ordinal))
        {
            return Scrub(body);
        }

        StringBuilder? builder = null;
        var last = 0;

        // Text between URLs is scrubbed for patterns and each URL goes through RedactUrl, so the
        // text is rebuilt in order from last to each match.
        foreach (var match in UrlInTextRegex().EnumerateMatches(body.AsSpan()))
        {
            builder ??= new StringBuilder(body.Length);
            builder.Append(Scrub(body[last..match.Index])).Append(RedactUrl(body.Substring(match.Index, match.Length)));
            last = match.Index + match.Length;
        }

        if (builder is null)
        {
            return Scrub(body);
        }

        var result = builder.Append(Scrub(body[last..])).ToString();
        // Hands back the original instance when nothing changed, so callers comparing by reference
        // see no change.
        return string.Equals(result, body, StringComparison.Ordinal) ? body : result;
    }

    public bool IsBlocked(string key) => _blocked.Count > 0 && _blocked.Contains(key);

    public bool HidesValue(string key) => IsBlocked(key) || Rule(key) == KeyRule.Redacted;

    public void ApplyToAttributes(BelemetryAttributes attributes)
    {
        if (_blocked.Count > 0)
        {
            // Blocked keys go first, so no later rule can rewrite and keep them.
            attributes.RemoveWhere((key, _) => _blocked.Contains(key));
        }
        if (_options.StripQueryString)
        {
            foreach (var query in _queryAttributes)
            {
                attributes.Remove(query);
            }
        }

        // Changes are collected and applied after the loop, since setting values while enumerating
        // the attributes would modify the collection being enumerated.
        List<KeyValuePair<string, object?>>? changed = null;

        foreach (var (key, value) in attributes)
        {
            var rule = Rule(key);
            object? cleaned;
            switch (rule)
            {
                case KeyRule.Redacted:
                    cleaned = "REDACTED";
                    break;
                case KeyRule.Url when value is string url:
                    cleaned = RedactUrl(url);
                    break;
                case KeyRule.Query when value is string query:
                    cleaned = RedactQueryValue(query);
                    break;
                // Pseudonymous ids and host attributes keep their value untouched, not even
                // scrubbed for patterns.
                case KeyRule.Id:
                    continue;
                case KeyRule.Host:
                    continue;
                case KeyRule.Url or KeyRule.Query when value is string[] urls:
                    cleaned = RedactAll(urls, rule);
                    break;
                default:
                    if (value is string text)
                    {
                        // Version keys skip the IPv4 pattern only; bearer tokens, JWTs, e-mails
                        // and cards are still scrubbed.
                        cleaned = Scrub(text, rule != KeyRule.Version);
                    }
                    else if (value is string[] texts && _options.ScrubPatterns)
                    {
                        cleaned = ScrubAll(texts, rule != KeyRule.Version);
                    }
                    else
                    {
                        continue;
                    }
                    break;
            }
            // Strings are compared by value, arrays by reference, since ScrubAll and RedactAll
            // return the same array when nothing changed.
            if (cleaned is string s ? !string.Equals(s, value as string, StringComparison.Ordinal) : !ReferenceEquals(cleaned, value))
            {
                (changed ??= []).Add(new KeyValuePair<string, object?>(key, cleaned));
            }
        }

        if (changed is null)
        {
            return;
        }

        foreach (var (key, value) in changed)
        {
            attributes.Set(key, value);
        }
    }

    private KeyRule Rule(string key)
    {
        if (_rules.TryGetValue(key, out var rule))
        {
            return rule;
        }
        // Order decides overlaps: an id key is kept even when a redaction name would match it, and
        // redaction wins over the host, URL and query rules.
        rule = _idAttributes.Contains(key) ? KeyRule.Id
            : IsRedacted(key) ? KeyRule.Redacted
            : _hostAttributes.Contains(key) ? KeyRule.Host
            : _urlAttributes.Contains(key) ? KeyRule.Url
            : _queryAttributes.Contains(key) ? KeyRule.Query
            : IsVersionKey(key) ? KeyRule.Version
            : KeyRule.None;
        if (Volatile.Read(ref _cachedKeys) < 1024 && _rules.TryAdd(key, rule))
        {
            Interlocked.Increment(ref _cachedKeys);
        }
        return rule;
    }

    private bool IsRedacted(string key)
    {
        var dot = key.LastIndexOf('.');
        // The leaf after the last dot, e.g. "token" for "http.request.token", so a redacted name
        // also matches when namespaced. A trailing dot gives no leaf.
        var bare = dot >= 0 && dot < key.Length - 1 ? key[(dot + 1)..] : null;
        return _redactedNames.Contains(key) || bare != null && _redactedNames.Contains(bare)
            || _redactedPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    // The keys that name a version: OpenTelemetry's service.version resource attribute, any dotted key whose leaf is version,
    // and keys that end in _version or Version. Their values, like 1.2.3.4, otherwise trip the IPv4 pattern.
    internal static bool IsVersionKey(string key)
    {
        var dot = key.LastIndexOf('.');
        // With no dot, LastIndexOf gives -1 and the whole key is compared; "app.Version" and
        // "version" both match.
        return key.AsSpan(dot + 1).Equals("version", StringComparison.OrdinalIgnoreCase)
            || key.EndsWith("_version", StringComparison.OrdinalIgnoreCase)
            || key.EndsWith("Version", StringComparison.Ordinal);
    }

    private string[] ScrubAll(string[] texts, bool addresses)
    {
        string[]? cleaned = null;
        for (var i = 0; i < texts.Length; i++)
        {
            var scrubbed = Scrub(texts[i], addresses);
            // Scrub returns the same instance when no pattern ran, so a reference check finds
            // changed entries; the array is copied only on the first change.
            if (!ReferenceEquals(scrubbed, texts[i]))
            {
                cleaned ??= texts.ToArray();
                cleaned[i] = scrubbed;
            }
        }
        return cleaned ?? texts;
    }

    private string[] RedactAll(string[] values, KeyRule rule)
    {
        string[]? cleaned = null;
        for (var i = 0; i < values.Length; i++)
        {
            // Null or empty entries are left as they are.
            if (string.IsNullOrEmpty(values[i]))
            {
                continue;
            }
            var redacted = rule == KeyRule.Url ? RedactUrl(values[i]) : RedactQueryValue(values[i]);
            if (!string.Equals(redacted, values[i], StringComparison.Ordinal))
            {
                cleaned ??= values.ToArray();
                cleaned[i] = redacted;
            }
        }
        return cleaned ?? values;
    }

    /// <summary>
    /// A leading '?' is kept and the rest redacted, then the whole value is scrubbed for patterns.
    /// </summary>
    private string RedactQueryValue(string query) => Scrub(query.StartsWith('?') ? "?" + RedactQuery(query[1..]) : RedactQuery(query));

    public string RedactUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return url;
        }
        // Only a query, a fragment or the userinfo can hold access tokens; past them, only the patterns can match.
        if (url.AsSpan().IndexOfAny('?', '#', '@') < 0 && (!_options.ScrubPatterns || !MayMatchPattern(url)))
        {
            return url;
        }

        // The fragment is split off before the query, because a '?' after '#' belongs to the
        // fragment.
        var frag = url.IndexOf('#', StringComparison.Ordinal);
        var fragment = frag >= 0 ? url[frag..] : string.Empty;
        var rest = frag >= 0 ? url[..frag] : url;
        var q = rest.IndexOf('?', StringComparison.Ordinal);
        var builder = new StringBuilder(q >= 0 ? rest[..q] : rest);
        if (q >= 0 && !_options.StripQueryString)
        {
            builder.Append('?').Append(RedactQuery(rest[(q + 1)..]));
        }
        if (fragment.Length > 0 && !_options.StripFragment)
        {
            // A fragment with '=' is treated as parameters, as in "#access_token=abc", and
            // redacted by name.
            builder.Append('#').Append(fragment.Contains('=', StringComparison.Ordinal) ? RedactQuery(fragment[1..]) : fragment[1..]);
        }
        return ScrubUrl(builder.ToString());
    }

    // The userinfo part of a URL's authority, username:password@host, holds a password outright, an access token most often
    // (https://ghp_xxx@github.com). It is dropped, the host kept, and the rest of the URL scrubbed.
    private string ScrubUrl(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0 || url.AsSpan(0, scheme).IndexOfAny('/', '?', '#') >= 0)
        {
            return Scrub(url);
        }
        var authority = scheme + 3;
        // The authority ends at the first '/', '?' or '#' after "://", or at the end of the URL.
        var end = url.IndexOfAny(['/', '?', '#'], authority);
        if (end < 0)
        {
            end = url.Length;
        }
        var host = url[authority..end];
        // LastIndexOf keeps only the part after the final '@', so "a:b@c@host" becomes "host".
        var at = host.LastIndexOf('@');
        if (at >= 0)
        {
            host = host[(at + 1)..];
        }
        // The scheme and host stay as they are; only the path and what follows are scrubbed.
        return string.Concat(url.AsSpan(0, authority), host, Scrub(url[end..]));
    }

    private string RedactQuery(string query)
    {
        if (_redactKeys.Count == 0 || query.Length == 0)
        {
            return query;
        }
        var parts = query.Split('&');
        for (var i = 0; i < parts.Length; i++)
        {
            var sep = parts[i].IndexOf('=', StringComparison.Ordinal);
            // A part without '=' or starting with '=' has no name to check and is left alone.
            if (sep <= 0)
            {
                continue;
            }
            // A '?' inside a part before '=' starts the name after it, so "path?token=x" is
            // checked as "token".
            var start = parts[i].LastIndexOf('?', sep - 1) + 1;
            // Names are unescaped and '+' read as a space before lookup, so "access%5Ftoken"
            // matches "access_token".
            if (_redactKeys.Contains(Uri.UnescapeDataString(parts[i].Substring(start, sep - start).Replace('+', ' '))))
            {
                parts[i] = parts[i][..(sep + 1)] + "REDACTED";
            }
        }
        return string.Join('&', parts);
    }

    public string Scrub(string text) => Scrub(text, true);

    private string Scrub(string text, bool addresses)
    {
        if (!_options.ScrubPatterns || string.IsNullOrEmpty(text))
        {
            return text;
        }

        if (text.Contains("bearer", StringComparison.OrdinalIgnoreCase))
        {
            text = BearerRegex().Replace(text, "Bearer [token]");
        }
        if (text.Contains("eyJ", StringComparison.Ordinal))
        {
            text = JwtRegex().Replace(text, "[jwt]");
        }
        if (text.Contains('@', StringComparison.Ordinal))
        {
            text = EmailRegex().Replace(text, "[email]");
        }

        var (digits, dots) = CountDigitsAndDots(text);

        // The card pattern needs at least 13 digits, so shorter text never runs it.
        if (digits >= 13)
        {
            // The pattern allows single spaces or dashes between digits; only matches passing Luhn
            // and IsCardNumber are replaced.
            text = CardRegex().Replace(text, m => IsCardNumber(m.Value) ? "[card]" : m.Value);
        }
        // No room for four octets in less.
        if (addresses && digits >= 4 && dots >= 3)
        {
            text = Ipv4Regex().Replace(text, "[ip]");
        }
        return text;
    }

    // Whether the text has room for anything the patterns redact. Cheap first, the exact pattern runs only past it.
    private static bool MayMatchPattern(string text)
    {
        if (text.Contains("bearer", StringComparison.OrdinalIgnoreCase) || text.Contains("eyJ", StringComparison.Ordinal) || text.Contains('@', StringComparison.Ordinal))
        {
            return true;
        }
        var (digits, dots) = CountDigitsAndDots(text);
        // Same thresholds as Scrub: 13 digits for a card, 4 digits and 3 dots for an IPv4 address.
        return digits >= 13 || digits >= 4 && dots >= 3;
    }

    private static (int digits, int dots) CountDigitsAndDots(string text)
    {
        var digits = 0;
        var dots = 0;
        foreach (var c in text)
        {
            if (c is >= '0' and <= '9')
            {
                digits++;
            }
            else if (c == '.')
            {
                dots++;
            }
        }
        return (digits, dots);
    }

    // A card is 13 to 19 digits and passes the Luhn checksum. One that starts with a zero or is built of a single repeated
    // digit is a masked number or an id rather than a card, so redacting it scrubs data that was already safe.
    internal static bool IsCardNumber(string candidate)
    {
        if (!IsLuhnValid(candidate))
        {
            return false;
        }
        var first = '\0';
        var repeated = true;
        foreach (var c in candidate)
        {
            if (c is >= '0' and <= '9')
            {
                if (first == '\0')
                {
                    first = c;
                }
                else if (c != first)
                {
                    repeated = false;
                }
            }
        }
        // A candidate with no digits would have failed Luhn already, so first is always set here.
        return first != '0' && !repeated;
    }

    internal static bool IsLuhnValid(string candidate)
    {
        var sum = 0;
        var count = 0;
        var doubleIt = false;
        for (var i = candidate.Length - 1; i >= 0; i--)
        {
            var c = candidate[i];
            if (c is ' ' or '-')
            {
                continue;
            }
            if (c is not (>= '0' and <= '9'))
            {
                return false;
            }
            var digit = c - '0';
            if (doubleIt)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }
            sum += digit;
            count++;
            doubleIt = !doubleIt;
        }
        // Spaces and dashes are skipped, so "4111 1111 1111 1111" counts 16 digits. Every second
        // digit from the right is doubled, 7 giving 14 then 5.
        return count is >= 13 and <= 19 && sum % 10 == 0;
    }

    private static bool LooksLikeUrl(string value) => value.Contains("://", StringComparison.Ordinal) || value.Contains('?', StringComparison.Ordinal);

    // A URL in free text: a scheme "://" or an absolute path with a query. It ends at whitespace, a double quote or an angle
    // bracket, at a comma only when another scheme "://" follows, and, when it starts right after a single quote, at a single quote too.
    [GeneratedRegex(@"(?<=')(?:\b[A-Za-z][A-Za-z0-9+.\-]*://(?:[^\s""'<>,]|,(?![A-Za-z][A-Za-z0-9+.\-]*://))+|/[^\s""'<>?#,]*\?(?:[^\s""'<>,]|,(?![A-Za-z][A-Za-z0-9+.\-]*://))+)|(?<!')(?:\b[A-Za-z][A-Za-z0-9+.\-]*://(?:[^\s""<>,]|,(?![A-Za-z][A-Za-z0-9+.\-]*://))+|(?<![^\s""(\[=,;])/[^\s""<>?#,]*\?(?:[^\s""<>,]|,(?![A-Za-z][A-Za-z0-9+.\-]*://))+)", RegexOptions.CultureInvariant)]
    private static partial Regex UrlInTextRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]*", RegexOptions.CultureInvariant)]
    private static partial Regex JwtRegex();

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._~+/\-]+=*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BearerRegex();

    [GeneratedRegex(@"\b(?:\d[ \-]?){12,18}\d\b", RegexOptions.CultureInvariant)]
    private static partial Regex CardRegex();

    [GeneratedRegex(@"(?<!Version=)\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Regex();

    private enum KeyRule : byte { None, Id, Redacted, Host, Url, Query, Version }
}
