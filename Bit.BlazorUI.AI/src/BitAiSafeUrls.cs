using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.JSInterop;

namespace Bit.BlazorUI;

/// <summary>
/// The browser's timezone, read once per JS runtime.
/// </summary>
internal static class BitAiBrowserTimeZone
{
    // The lookup is paid once per JS runtime rather than once per date-rendering part.
    // The table holds the runtime weakly, so the cache cannot extend a circuit's lifetime.
    private static readonly ConditionalWeakTable<IJSRuntime, Task<TimeZoneInfo?>> _reads = new();

    internal static async Task<TimeZoneInfo?> GetAsync(IJSRuntime js)
    {
        // GetValue runs ReadAsync only for a runtime with no entry, so concurrent callers share
        // one read.
        var read = _reads.GetValue(js, static js => ReadAsync(js));

        try
        {
            return await read;
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            // Only the failed read is dropped, so a later one that replaced it stays cached.
            if (_reads.TryGetValue(js, out var cached) && cached == read)
            {
                // Removing the failed entry lets the next call try the JS read again instead of
                // getting a cached failure.
                _reads.Remove(js);
            }

            return null;
        }
    }

    private static async Task<TimeZoneInfo?> ReadAsync(IJSRuntime js)
    {
        // Any failure of the JS call surfaces at the await in GetAsync, where the listed
        // exceptions become null.
        var id = await js.InvokeAsync<string>("BitBlazorUI.AiBrowserTimeZone.get");

        // Null, not a silent guess, when the zone is unreadable or not one .NET can use.
        return id is { Length: > 0 } && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone)
            ? timeZone
            : null;
    }
}

/// <summary>
/// The point at which untrusted markdown's links and images are decided.
/// </summary>
internal static class BitAiSafeUrls
{
    // The schemes a link may keep; any other scheme is replaced with `#`.
    private static readonly string[] AllowedSchemes = ["http", "https", "mailto", "tel", "ftp"];

    // The schemes the WHATWG URL spec calls "special": the only ones under which `\` reads
    // as `/`.
    private static readonly string[] SpecialSchemes = ["http", "https", "ftp", "ws", "wss", "file"];

    /// <summary>
    /// A safe href: the URL itself when it has no scheme or its scheme is on the list,
    /// otherwise <c>#</c>.
    /// </summary>
    internal static string Link(string url)
    {
        // Relative URLs have no scheme and are always safe.
        var trimmed = url.TrimStart();
        // A blank or all-whitespace href is replaced rather than left pointing at the current
        // page.
        if (trimmed.Length == 0) return "#";

        var scheme = SchemeOf(trimmed);
        // The scheme is read from the trimmed text, but the untrimmed original is returned when
        // kept. Example: "javascript:x" gives "#", "/a:b" keeps its value.
        return scheme is not null && !AllowedSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase)
            ? "#"
            : url;
    }

    /// <summary>
    /// A safe image src: <c>data:image/*</c> and <c>blob:</c> URLs as they are, otherwise
    /// the URL when <see cref="Link"/> accepts it, and a neutral 1px gif when it does not.
    /// </summary>
    internal static string Image(string url)
    {
        // These prefixes pass before the scheme check, which would refuse data and blob because
        // they are not in AllowedSchemes.
        var trimmed = url.TrimStart();
        if (trimmed.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
            return url;

        var link = Link(url);
        // A refused image becomes a harmless placeholder instead of a broken "#" src.
        return link == "#" ? NeutralGif : link;
    }

    /// <summary>
    /// The decision for one image src.
    ///
    /// Under <see cref="BitAiImageMode.AllowListedHosts"/> the src is first resolved
    /// against <paramref name="baseUri"/>, the way the browser resolves a relative
    /// <c>img src</c>. Nothing is fetched.
    /// </summary>
    internal static BitAiImageDecision Decide(BitAiImagePolicy policy, string source, Func<string?> baseUri)
    {
        // The neutral placeholder is what `Image` substitutes for a refused src. It is a
        // local asset, not a remote image, so it is always shown.
        if (source == NeutralGif)
            return BitAiImageDecision.Show;

        // Only the host allow-list mode needs an absolute URL, because a relative src has no host
        // to match against.
        return policy.Decide(policy.Mode == BitAiImageMode.AllowListedHosts
            ? Resolve(source, baseUri)
            : source);
    }

    /// <summary>
    /// The URL an image src names: the src as the browser reads it when it carries a
    /// scheme, otherwise resolved against the page; the src unchanged when it cannot be
    /// resolved.
    /// </summary>
    internal static string Resolve(string source, Func<string?> baseUri)
    {
        // Normalised first so that "java\tscript:" and "\\\\host" are judged the way the browser
        // will load them.
        var url = AsBrowserReadsIt(source);
        if (SchemeOf(url) is not null) return url;

        var baseText = baseUri();
        // With no usable base, the original src goes to the policy unchanged rather than to a
        // guessed URL.
        if (baseText is null ||
            !Uri.TryCreate(baseText, UriKind.Absolute, out var baseAbsolute) ||
            !Uri.TryCreate(baseAbsolute, url, out var resolved))
            return source;

        return resolved.AbsoluteUri;
    }

    /// <summary>
    /// The host of a URL, or the URL itself when it has none. Never raises.
    /// </summary>
    internal static string HostOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.Host
            : url;

    /// <summary>
    /// The scheme of an already-trimmed URL, or <c>null</c> when it has none.
    ///
    /// A <c>:</c> only opens a scheme before any slash, question mark or hash, so relative
    /// references are <c>null</c>.
    /// </summary>
    private static string? SchemeOf(string trimmed)
    {
        // Example: "a/b:c" has a slash before the colon, so it has no scheme. "mailto:x/y" gives
        // "mailto".
        var colon = trimmed.IndexOf(':');
        if (colon < 0) return null;

        // A delimiter after the colon does not affect the result; only one that comes earlier
        // voids the scheme.
        var delimiter = trimmed.IndexOfAny(['/', '?', '#']);
        return delimiter >= 0 && delimiter < colon ? null : trimmed[..colon];
    }

    /// <summary>
    /// Reads the URL the way the browser parses the attribute, so a scheme is recognised
    /// wherever a parser sees one rather than only where it opens the string.
    /// </summary>
    /// <remarks>
    /// The leading and trailing C0-control-or-space run (U+0000-U+0020) is trimmed, tab,
    /// line feed and carriage return are removed anywhere, and <c>\</c> is rewritten to
    /// <c>/</c> unless the URL names a scheme WHATWG does not count special.
    /// </remarks>
    internal static string AsBrowserReadsIt(string source)
    {
        // WHATWG's C0-control-or-space set is U+0000-U+0020 exactly.
        var start = 0;
        var end = source.Length;
        while (start < end && source[start] <= 0x20) start++;
        while (end > start && source[end - 1] <= 0x20) end--;

        // Everything below works on the trimmed span, so the inner removal never sees the edge run
        // again.
        var segment = source.AsSpan(start, end - start);
        // The backslash is included only so that its presence forces the slow path. It is
        // rewritten below, never removed.
        const string stripped = "\t\n\r\\";

        // Most values carry none of these characters, so the trimmed string is returned
        // as-is, without allocating when nothing was trimmed.
        if (segment.IndexOfAny(stripped.AsSpan()) < 0)
            return start == 0 && end == source.Length
                ? source
                : segment.ToString();

        // Tabs and newlines are removed before the scheme is read, because the browser drops them
        // inside a scheme as well.
        var builder = new StringBuilder(segment.Length);
        foreach (var character in segment)
            if (character is not ('\t' or '\n' or '\r'))
                builder.Append(character);

        // A `\` rewrites to `/` unless the URL names a scheme WHATWG does not count special.
        var removed = builder.ToString();
        var scheme = SchemeOf(removed);
        return scheme is not null && !SpecialSchemes.Contains(scheme, StringComparer.OrdinalIgnoreCase)
            ? removed
            : removed.Replace('\\', '/');
    }

    /// <summary>
    /// A 1x1 transparent gif. No meaningful payload and no way to name a remote document.
    /// </summary>
    private const string NeutralGif = "data:image/gif;base64,"
        + "R0lGODlhAQABAAAAACH5BAEKAAEALAAAAAABAAEAAAICTAEAOw==";
}
