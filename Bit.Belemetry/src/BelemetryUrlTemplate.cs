/*
 * Normalizes outbound URLs and route templates into low-cardinality strings by replacing volatile
 * path segments with placeholders. TemplateUrl splits a URL into authority, path and query, strips
 * user info and the fragment, templates the path and keeps only allow-listed query pairs.
 * TemplateRoute cuts a route template before its query or fragment, then hands the rest to
 * TemplatePath, which runs TemplateSegment on each slash-separated segment. All members are static
 * and keep no state.
 */
using System.Text;

namespace Bit.Belemetry;

/// <summary>
/// Paths already produced by framework route templates and URL templating pass through unchanged.
/// </summary>
internal static class BelemetryUrlTemplate
{
    /// <summary>
    /// Replaces volatile segments in an outbound URL with <c>{n}</c>, <c>{hex}</c>,
    /// <c>{guid}</c>, <c>{id}</c>, or <c>{value}</c> placeholders. Route placeholders
    /// already present in the URL are preserved.
    /// </summary>
    public static string? TemplateUrl(string? url, IReadOnlyCollection<string>? allowedQueryParameters)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        var trimmed = url.TrimEnd('.', ',', ';', ':', '!', '?');
        string? authority = null;
        var path = trimmed;
        var scheme = trimmed.IndexOf("://", StringComparison.Ordinal);
        if (scheme > 0 && trimmed.AsSpan(0, scheme).IndexOfAny(AuthorityTerminators) < 0)
        {
            var end = trimmed.IndexOfAny(AuthorityTerminators, scheme + 3);
            authority = end < 0 ? trimmed : trimmed[..end];
            path = end < 0 ? "/" : trimmed[end..];
            var userInfo = authority.IndexOf('@', scheme + 3);
            if (userInfo > 0)
            {
                authority = authority[..(scheme + 3)] + authority[(userInfo + 1)..];
            }
        }

        var fragment = path.IndexOf('#');
        if (fragment >= 0)
        {
            path = path[..fragment];
        }

        string? query = null;
        var queryStart = path.IndexOf('?');
        if (queryStart >= 0)
        {
            query = path[(queryStart + 1)..];
            path = path[..queryStart];
        }

        var result = new StringBuilder(trimmed.Length);
        result.Append(authority).Append(TemplatePath(path));
        // A null or empty allow list drops the whole query.
        if (query is not null && allowedQueryParameters is { Count: > 0 })
        {
            var first = true;
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                // The name is unescaped before the case-insensitive match, but the pair is
                // appended as it appeared, value included.
                var name = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
                if (Contains(allowedQueryParameters, name))
                {
                    result.Append(first ? '?' : '&').Append(pair);
                    first = false;
                }
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Applies <see cref="TemplatePath"/> to the leading route-template prefix,
    /// dropping any query or fragment.
    /// </summary>
    public static string TemplateRoute(string template)
    {
        var mask = 0;
        while (mask < template.Length)
        {
            var current = template[mask];
            if (current == '#' || current == '?')
            {
                break;
            }

            // "{{" is an escaped literal brace, so both characters are skipped.
            if (current == '{' && mask + 1 < template.Length && template[mask + 1] is '{')
            {
                mask += 2;
            }
            else if (current == '{')
            {
                var close = mask + 1;
                // Scans to the closing '}' without crossing '/' and skips "}}" pairs, so a '?'
                // inside "{id?}" does not end the prefix; "api/{id?}/x?y=1" yields "api/{id?}/x".
                while (close < template.Length &&
                       (template[close] != '/' &&
                        (template[close] != '}' || close + 1 < template.Length && template[close + 1] is '}')))
                {
                    close += template[close] == '}' ? 2 : 1;
                }

                // An unclosed brace advances the scan by one character only.
                mask = close < template.Length && template[close] is '}' ? close + 1 : mask + 1;
            }
            else
            {
                mask++;
            }
        }

        return TemplatePath(template[..mask]);
    }

    /// <summary>
    /// Replaces volatile path segments with stable placeholders.
    /// Paths that are already query-free and do not match a volatile segment pattern pass through unchanged.
    /// </summary>
    public static string TemplatePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "/";
        }

        // Leading, trailing or doubled slashes produce empty segments that stay empty, so the join
        // restores every slash.
        var segments = path.Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            segments[i] = TemplateSegment(segments[i]);
        }
        return string.Join('/', segments);
    }

    private static string TemplateSegment(string segment)
    {
        if (segment.Length is 0 || segment[0] is '{')
        {
            return segment;
        }

        var digits = 0;
        var hex = 0;
        var letters = 0;
        foreach (var c in segment)
        {
            if (char.IsAsciiDigit(c)) digits++;
            if (char.IsAsciiHexDigit(c)) hex++;
            if (char.IsAsciiLetter(c)) letters++;
        }

        // Order matters: an all-digit segment becomes {n} even when it is long enough for {hex},
        // and an all-hex segment containing letters becomes {hex} before the {id} test runs.
        if (digits == segment.Length) return "{n}";
        if (segment.Length is 36 && Guid.TryParse(segment, out _)) return "{guid}";
        // For example, "deadbeef00112233" (16 hex characters with digits) yields {hex}, while
        // "order12345abcdefg" (17 characters, non-hex letters) yields {id}.
        if (hex == segment.Length && segment.Length >= 16 && digits > 0) return "{hex}";
        if (segment.Length >= 16 && digits > 0 && letters > 0) return "{id}";
        if (segment.Contains('@') || segment.Contains('[')) return "{value}";
        return segment;
    }

    private static bool Contains(IReadOnlyCollection<string> names, string name)
    {
        foreach (var candidate in names)
        {
            if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static readonly char[] AuthorityTerminators = ['/', '?', '#'];
}
