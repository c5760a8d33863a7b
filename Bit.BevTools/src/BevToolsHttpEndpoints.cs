namespace Bit.BevTools;

/// <summary>
/// Groups HTTP requests by endpoint: normalizes urls into templates and rolls the grid
/// up into per-endpoint stats. Pure functions over the HTTP grid's rows, so they are fully
/// unit-testable.
/// </summary>
public static class BevToolsHttpEndpoints
{
    /// <summary>
    /// Canonicalizes a url by dropping its fragment and reducing its query string to the distinct
    /// parameter names, sorted, so the same request with parameters in a different order or with
    /// different values still matches a single key. <paramref name="method"/> is folded in,
    /// because two methods on one url are different endpoints.
    /// </summary>
    public static string Of(string method, string url)
    {
        // The fragment is cut first so that a '?' inside it is not taken as the query start. For
        // example, "/a#x?y" becomes "/a" with no query.
        var hashIndex = url.IndexOf('#');
        if (hashIndex >= 0)
        {
            url = url[..hashIndex];
        }

        var queryIndex = url.IndexOf('?');
        if (queryIndex < 0)
        {
            return $"{method} {url}";
        }

        // Only parameter names survive, deduplicated and sorted ordinally. For example,
        // "/items?b=2&a=1&b=3" becomes "/items?a&b". Empty pieces from "&&" are dropped, and a
        // piece without '=' keeps its whole text as the name.
        var sortedQuery = string.Join('&',
            url[(queryIndex + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(static p => { var e = p.IndexOf('='); return e < 0 ? p : p[..e]; })
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal));

        return $"{method} {url[..queryIndex]}?{sortedQuery}";
    }

    /// <summary>
    /// Like <see cref="Of"/>, but canonicalizes unique identifiers in the path to a token: every
    /// path segment that is wholly a decimal number, a guid, or a hex token of 16 or more chars
    /// becomes <c>{id}</c>, so identifier-keyed paths collapse into one endpoint.
    /// </summary>
    public static string Template(string method, string url)
    {
        var canonical = Of(method, url);
        var methodPrefixLength = method.Length + 1;

        // Find where the path begins: after the authority of an absolute url, or right after
        // the method prefix otherwise.
        var authorityStart = canonical.IndexOf("://", methodPrefixLength, StringComparison.Ordinal);
        var pathStart = authorityStart < 0 ? methodPrefixLength : canonical.IndexOf('/', authorityStart + 3);
        if (pathStart < 0)
        {
            return canonical; // no path segment to canonicalize
        }

        var queryStart = canonical.IndexOf('?', pathStart);
        var pathEnd = queryStart < 0 ? canonical.Length : queryStart;

        // Empty segments are kept, such as the one before the leading slash, so the join restores
        // every slash exactly.
        var segments = canonical[pathStart..pathEnd].Split('/');
        var changed = false;
        for (var i = 0; i < segments.Length; i++)
        {
            if (!IsIdentifier(segments[i]))
            {
                continue;
            }

            segments[i] = "{id}";
            changed = true;
        }

        // The string is rebuilt only when a segment was replaced. Otherwise the canonical key is
        // reused as-is.
        return changed
            ? canonical[..pathStart] + string.Join('/', segments) + canonical[pathEnd..]
            : canonical;
    }

    private static bool IsIdentifier(string segment)
    {
        if (segment.Length == 0)
        {
            return false;
        }

        // A digit run of any length counts as an identifier. A hex run needs at least 16 chars, so
        // an 8-char hex segment stays literal.
        return segment.All(char.IsAsciiDigit) || Guid.TryParse(segment, out _)
            || (segment.Length >= 16 && segment.All(char.IsAsciiHexDigit));
    }

    internal static List<BevToolsHttpEndpointSummary> Summarize(
        IEnumerable<BevToolsHttpRecord> requests)
        => requests
            .GroupBy(r => r.EndpointTemplate, StringComparer.Ordinal)
            .Select(g =>
            {
                // Sorted ascending because the percentiles and the max taken from the last element
                // rely on that order. Requests without a duration are left out.
                var durations = g.Where(r => r.DurationMs is not null).Select(r => r.DurationMs!.Value).Order().ToArray();
                // A group is never empty, so the latest request always exists.
                var last = g.MaxBy(r => r.StartedAt)!;
                return new BevToolsHttpEndpointSummary(
                    g.Key,
                    Requests: g.Count(),
                    Failed: g.Count(r => r.IsFailed),
                    Cancelled: g.Count(r => r.IsCancelled),
                    Pending: g.Count(r => r.IsPending),
                    P50Ms: durations.Length == 0 ? null : BevToolsStats.Percentile(durations, 50),
                    P95Ms: durations.Length == 0 ? null : BevToolsStats.Percentile(durations, 95),
                    MaxMs: durations.Length == 0 ? null : durations[^1],
                    ResponseBytes: g.Any(r => r.StatusCode is not null && !r.IsCancelled)
                        && g.Where(r => r.StatusCode is not null && !r.IsCancelled).All(r => !r.IsCancelled)
                        ? g.Sum(r => r.ResponseBytes ?? 0) : null,
                    LastAt: last.StartedAt,
                    LastStatus: last.IsCancelled ? null : last.StatusCode,
                    DistinctUrls: g.Select(r => r.Url).Distinct(StringComparer.Ordinal).Count())
                {
                    Callers = g.Where(r => r.CallerComponent is not null)
                        .GroupBy(r => r.CallerComponent!, StringComparer.Ordinal)
                        .OrderByDescending(c => c.Count()).Take(5)
                        .Select(c => (c.Key, c.Count())).ToList(),
                    CallerCount = g.Where(r => r.CallerComponent is not null)
                        .Select(r => r.CallerComponent!).Distinct(StringComparer.Ordinal).Count()
                };
            })
            .ToList();
}
