/*
 * Turns diagnostic data into output values: sensitive keys become "REDACTED", text is
 * pattern-scrubbed and length-limited, URLs are redacted and templated, and object graphs are
 * rebuilt as dictionaries, lists and primitives within depth, item and byte budgets. Each method
 * reports its changes through a BelemetrySanitizeCounters passed by reference. Failures in
 * scrubbing or in custom sanitizers become omissions. Caller-supplied sanitizers run after the
 * built-in key check and may replace or drop a value.
 */
using System.Globalization;

namespace Bit.Belemetry;

internal sealed class BelemetryDiagnosticSanitizer
{
    /// <summary>
    /// Substrings that mark a key as sensitive anywhere in it, ignoring case, in addition to
    /// configured names.
    /// </summary>
    private static readonly string[] _sensitiveFragments =
    [
        "password", "passwd", "secret", "token", "apikey", "api_key", "api-key", "authorization", "cookie",
        "credential", "privatekey", "private_key", "connectionstring", "connection_string", "signature", "creditcard", "cardnumber", "cvv"
    ];
    private readonly BelemetryPrivacy _privacy;
    private readonly IBelemetryDiagnosticSanitizer[] _custom;
    private readonly HashSet<string> _redactedNames;
    private readonly string[] _redactedPrefixes;
    private readonly HashSet<string> _allowedAttributes;

    /// <summary>
    /// Builds its own privacy settings: fragments are always stripped and patterns always scrubbed.
    /// The configured redacted query parameters and attributes replace the defaults, while blocked
    /// attributes are appended. RedactedKeys entries ending in '*' become case-insensitive
    /// prefixes; the rest are exact names.
    /// </summary>
    public BelemetryDiagnosticSanitizer(BelemetryOptions options, IEnumerable<IBelemetryDiagnosticSanitizer>? custom = null)
    {
        var privacy = new BelemetryPrivacyOptions
        {
            StripQueryString = options.Privacy.StripQueryString,
            StripFragment = true,
            ScrubPatterns = true,
        };
        privacy.RedactQueryParameters.Clear();
        privacy.RedactQueryParameters.AddRange(options.Privacy.RedactQueryParameters);
        privacy.RedactedAttributes.Clear();
        privacy.RedactedAttributes.AddRange(options.Privacy.RedactedAttributes);
        privacy.BlockedAttributes.AddRange(options.Privacy.BlockedAttributes);
        _privacy = new BelemetryPrivacy(privacy);
        var configured = options.Diagnostics.RedactedKeys;
        _redactedNames = new HashSet<string>(configured.Where(n => !n.EndsWith('*')), StringComparer.OrdinalIgnoreCase);
        _redactedPrefixes = configured
            .Where(n => n.EndsWith('*'))
            .Select(n => n[..^1])
            .ToArray();
        _allowedAttributes = new HashSet<string>(options.Diagnostics.AllowedAttributes, StringComparer.Ordinal);
        _custom = custom?.ToArray() ?? [];
        Options = options.Diagnostics;
    }

    public BelemetryDiagnosticsOptions Options { get; }

    public bool IsAllowedAttribute(string key) => _allowedAttributes.Contains(key);

    /// <summary>
    /// Checks privacy rules, then configured names against the whole key or its last dotted
    /// segment, then prefixes, then the built-in fragments. With a configured name "ssn",
    /// "customer.ssn" matches via its segment. A key ending in a dot is checked only whole.
    /// </summary>
    public bool IsRedactedKey(string key)
    {
        if (_privacy.HidesValue(key)) return true;
        var name = key.LastIndexOf('.');
        if (_redactedNames.Contains(key)
            || name >= 0 && name < key.Length - 1 && _redactedNames.Contains(key[(name + 1)..])
            || _redactedPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            return true;
        foreach (var fragment in _sensitiveFragments)
            if (key.Contains(fragment, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Redaction is counted only when scrubbing changed the text; a maxLength of zero or less
    /// disables truncation. Any exception drops the value and counts an omission.
    /// </summary>
    public string? Text(string? value, int maxLength, ref BelemetrySanitizeCounters counters)
    {
        if (value is null) return null;
        try
        {
            var scrubbed = _privacy.Scrub(value);
            if (!ReferenceEquals(scrubbed, value) && !string.Equals(scrubbed, value, StringComparison.Ordinal))
                counters.Redactions++;
            if (maxLength > 0 && scrubbed.Length > maxLength)
            {
                counters.Truncations++;
                scrubbed = BelemetryValueLimit.Truncate(scrubbed, maxLength);
            }
            return scrubbed;
        }
        catch
        {
            counters.Omissions++;
            return null;
        }
    }

    /// <summary>
    /// Redacting and templating, which keeps only AllowedQueryParameters, counts one redaction if
    /// anything changed; Text then caps the result at 2048 characters and can count another.
    /// </summary>
    public string? Url(string? url, ref BelemetrySanitizeCounters counters)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var sanitized = BelemetryUrlTemplate.TemplateUrl(
                _privacy.RedactUrl(url),
                Options.AllowedQueryParameters);
            if (!string.Equals(sanitized, url, StringComparison.Ordinal))
                counters.Redactions++;
            return Text(sanitized, 2048, ref counters);
        }
        catch
        {
            counters.Omissions++;
            return null;
        }
    }

    /// <summary>
    /// Key redaction comes before custom sanitizers, so a redacted key always yields "REDACTED".
    /// Output is limited to strings, booleans, integers and finite doubles.
    /// </summary>
    public object? Scalar(string key, object? value, ref BelemetrySanitizeCounters counters, int maxLength = 512)
    {
        if (value is null) return null;
        if (IsRedactedKey(key))
        {
            counters.Redactions++;
            return "REDACTED";
        }
        if (Custom(key, value, ref counters, out var custom)) value = custom;
        if (value is null) return null;
        switch (value)
        {
            case string s:
                return Text(s, maxLength, ref counters);
            case bool or int or long or short or byte or sbyte or ushort or uint:
                return value;
            // A ulong above long.MaxValue does not fit a long, so it becomes invariant text such
            // as 18446744073709551615.
            case ulong u:
                return u <= long.MaxValue ? (long)u : u.ToString(CultureInfo.InvariantCulture);
            case double d:
                return double.IsFinite(d) ? d : null;
            case float f:
                return float.IsFinite(f) ? (double)f : null;
            case decimal m:
                return (double)m;
            // Strings were taken by the earlier case. Up to 10 non-null items are joined with
            // commas; nulls are skipped without taking a slot, and an item after the tenth counts
            // one truncation.
            case System.Collections.IEnumerable enumerable:
                var items = new List<string>();
                foreach (var item in enumerable)
                {
                    if (items.Count == 10) { counters.Truncations++; break; }
                    if (item is not null) items.Add(BelemetryAttributes.ToInvariantString(item));
                }
                return Text(string.Join(',', items), maxLength, ref counters);
            default:
                counters.Omissions++;
                return null;
        }
    }

    /// <summary>
    /// The byte budget has a floor of 256 and is shared by the whole walk. The root's empty path
    /// skips redaction and custom sanitizers, and at depth 0 it always expands into a dictionary.
    /// </summary>
    public Dictionary<string, object?> Tree(
        IReadOnlyDictionary<string, object>? data,
        BelemetrySnapshotOptions limits,
        ref BelemetrySanitizeCounters counters)
    {
        var budget = Math.Max(256, limits.MaxBytes);
        if (data is null) return new Dictionary<string, object?>(StringComparer.Ordinal);
        return (Dictionary<string, object?>)Node(string.Empty, data, 0, limits, ref budget, ref counters)!;
    }

    /// <summary>
    /// Order matters: last-segment redaction, custom sanitizers, budget check, scalars, depth
    /// check, then containers. The budget is charged after each value, so one value can push it
    /// below zero, and every later value becomes "[truncated]". Scalars are returned at any depth;
    /// only containers stop at MaxDepth.
    /// </summary>
    private object? Node(
        string path,
        object? value,
        int depth,
        BelemetrySnapshotOptions limits,
        ref int budget,
        ref BelemetrySanitizeCounters counters)
    {
        if (value is null) return null;
        if (path.Length > 0 && IsRedactedKey(LastSegment(path)))
        {
            counters.Redactions++;
            return "REDACTED";
        }
        if (path.Length > 0 && Custom(path, value, ref counters, out var custom))
        {
            value = custom;
            if (value is null) return null;
        }
        if (budget <= 0)
        {
            counters.Truncations++;
            return "[truncated]";
        }
        switch (value)
        {
            case string s:
                var text = Text(s, Math.Max(1, limits.MaxStringLength), ref counters);
                // Two bytes per character plus 8: a 100-character string costs 208, leaving 48 of
                // a 256 budget.
                budget -= 8 + (text?.Length ?? 0) * 2;
                return text;
            case bool or int or long or short or byte or sbyte or ushort or uint:
                budget -= 16;
                return value;
            case ulong u:
                budget -= 16;
                return u <= long.MaxValue ? (long)u : u.ToString(CultureInfo.InvariantCulture);
            case double d:
                budget -= 16;
                return double.IsFinite(d) ? d : null;
            case float f:
                budget -= 16;
                return float.IsFinite(f) ? (double)f : null;
            case decimal m:
                budget -= 16;
                return (double)m;
            case DateTime time:
                budget -= 64;
                return time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            case DateTimeOffset time:
                budget -= 64;
                return time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            case TimeSpan time:
                budget -= 48;
                return time.ToString("c", CultureInfo.InvariantCulture);
            case Guid guid:
                budget -= 80;
                return guid.ToString("D");
            case Enum enumeration:
                budget -= 32;
                return enumeration.ToString();
        }
        if (depth >= Math.Max(1, limits.MaxDepth))
        {
            counters.Truncations++;
            return "[truncated]";
        }
        var maxItems = Math.Max(1, limits.MaxItems);
        if (value is IReadOnlyDictionary<string, object?> readOnly)
            return Map(path, readOnly, depth, limits, maxItems, ref budget, ref counters);
        // Keys become invariant strings, and copying stops one past maxItems so Map still sees the
        // overflow and adds its marker.
        if (value is System.Collections.IDictionary dictionary)
        {
            var map = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (System.Collections.DictionaryEntry entry in dictionary)
            {
                if (map.Count > maxItems) break;
                map[BelemetryAttributes.ToInvariantString(entry.Key)] = entry.Value;
            }
            return Map(path, map, depth, limits, maxItems, ref budget, ref counters);
        }
        // Each element's path gets its index, as in "items.0"; past maxItems a "[truncated]"
        // element closes the list.
        if (value is System.Collections.IEnumerable enumerable)
        {
            var items = new List<object?>();
            var index = 0;
            foreach (var item in enumerable)
            {
                if (items.Count == maxItems)
                {
                    counters.Truncations++;
                    items.Add("[truncated]");
                    break;
                }
                items.Add(Node(Join(path, index.ToString(System.Globalization.CultureInfo.InvariantCulture)), item, depth + 1, limits, ref budget, ref counters));
                index++;
            }
            return items;
        }
        counters.Omissions++;
        budget -= 32;
        return "[unsupported]";
    }

    /// <summary>
    /// Keys are visited in ordinal order for stable output, and the first maxItems are kept before
    /// a "…" marker. Stored keys are cut to 128 characters, but the child path uses the full key.
    /// </summary>
    private Dictionary<string, object?> Map(string path, IReadOnlyDictionary<string, object?> map, int depth, BelemetrySnapshotOptions limits, int maxItems, ref int budget, ref BelemetrySanitizeCounters counters)
    {
        var result = new Dictionary<string, object?>(Math.Min(map.Count, maxItems + 1), StringComparer.Ordinal);
        foreach (var (key, value) in map.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (result.Count == maxItems)
            {
                counters.Truncations++;
                result["…"] = "[truncated]";
                break;
            }
            var safeKey = key.Length > 128 ? key[..128] : key;
            budget -= 16 + safeKey.Length * 2;
            result[safeKey] = Node(
                Join(path, key),
                value,
                depth + 1,
                limits,
                ref budget,
                ref counters);
        }
        return result;
    }

    /// <summary>
    /// Runs custom sanitizers in order, each seeing the previous result. A null result ends the
    /// chain, and a throwing sanitizer counts an omission and drops the value. Returns true when
    /// the final value is a different reference from the input.
    /// </summary>
    private bool Custom(string path, object? value, ref BelemetrySanitizeCounters counters, out object? sanitized)
    {
        sanitized = value;
        foreach (var sanitizer in _custom)
        {
            try
            {
                if (!sanitizer.TrySanitize(path, sanitized, out var custom)) continue;
                if (!ReferenceEquals(custom, sanitized) && !Equals(custom, sanitized)) counters.Redactions++;
                sanitized = custom;
                if (sanitized is null) return true;
            }
            catch
            {
                counters.Omissions++;
                sanitized = null;
                return true;
            }
        }
        return !ReferenceEquals(sanitized, value);
    }

    private static string Join(string path, string key) => path.Length == 0 ? key : path + "." + key;
    /// <summary>
    /// A map key that itself contains dots, such as "a.b", is judged by "b" alone.
    /// </summary>
    private static string LastSegment(string path)
    {
        var index = path.LastIndexOf('.');
        return index < 0 ? path : path[(index + 1)..];
    }
}
