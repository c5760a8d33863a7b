using System;
using System.Collections.Generic;
using System.Linq;

namespace Bit.BevTools;

public static partial class BevToolsErrorGroups
{
    public static string Template(string message, bool keepQuoted = false)
    {
        // Null and empty messages come back unchanged, so a null message yields a null template.
        if (string.IsNullOrEmpty(message)) return message;

        // URIs first — a URL can embed IDs (/users/55/name) and host:port pairs that their own patterns
        // would mangle. They're stored as URI templates, so "/users/55/name" and "/users/56/name" land
        // in one group; placeholders keep them out of the value patterns below.
        var addresses = new List<string>();
        var result = UrlRegex().Replace(message, m =>
        {
            // The URL regex is greedy over URL-safe punctuation, so a message like "It is at
            // https://host/path." would keep the sentence period. Peel the sentence punctuation back
            // into the surrounding prose instead.
            var trimmed = m.Value.TrimEnd('.', ',', ';', ':', '!', '?');
            var placeholder = $"\u0001{addresses.Count}\u0002";
            addresses.Add(TemplateUrl(trimmed));
            // Only the trimmed part is templated; the peeled punctuation is appended after the
            // marker so the prose keeps its period or comma.
            return placeholder + m.Value[trimmed.Length..];
        });
        result = MethodPathRegex().Replace(result, m =>
        {
            // A path like "/orders/7." loses the trailing period here for the same reason URLs do.
            var trimmed = m.Groups["path"].Value.TrimEnd('.', ',', ';', ':', '!', '?');
            var placeholder = $"\u0001{addresses.Count}\u0002";
            addresses.Add(BevToolsHttpEndpoints.Template(m.Groups["method"].Value, trimmed));
            return placeholder + m.Groups["path"].Value[trimmed.Length..];
        });
        // Only host:port pairs with a 2 to 5 digit port are parked; their text is kept verbatim,
        // not templated.
        result = HostPortRegex().Replace(result, m =>
        {
            var placeholder = $"\u0001{addresses.Count}\u0002";
            addresses.Add(m.Value);
            return placeholder;
        });

        // GUIDs go before the hex pattern, otherwise their 12-digit tail could be read as hex and
        // the dashes would survive.
        result = GuidRegex().Replace(result, "{guid}");
        result = TimestampRegex().Replace(result, "{time}");
        // Hex needs at least 16 characters with both a digit and a letter, so plain words and
        // short decimal runs stay out.
        result = HexRegex().Replace(result, "{hex}");
        if (!keepQuoted)
            result = QuotedRegex().Replace(result, m => $"{m.Value[0]}…{m.Value[0]}");
        // Only runs of 4 or more digits become {n}; "port 80" or "retry 3" stay as written, and
        // digits inside words, after a dot or next to braces are skipped.
        result = NumberRegex().Replace(result, "{n}");

        if (addresses.Count != 0)
            return PlaceholderRegex().Replace(result, m => addresses[int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]);
        return result;
    }

    // Stack traces are never copied into the key — they are long. The first *application* frame is the
    // stable anchor: the same call site groups together even when the exception itself passes through
    // framework frames.
    // Returns the key anchor together with whether it came from an application frame.
    internal static (string? Anchor, bool FromApplication) StackAnchor(string? stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace)) return (null, false);

        string? first = null;
        foreach (var raw in stackTrace.AsSpan().EnumerateLines())
        {
            var line = raw.Trim();
            // .NET frames are "at Namespace.Type.Method(...)"; the JS console forms are
            // "    at fn (url:1:1)" (V8) and ".../bundle.js@http://...:1:23" (Firefox/Safari).
            bool isJsFrame = line.Contains('@') && line.Contains(':');
            // Lines that are neither "at " frames nor look like JS frames, such as the exception
            // header, are skipped.
            if (!line.StartsWith("at ", StringComparison.Ordinal) && !isJsFrame) continue;
            var frameString = line.ToString();
            // The first frame of any kind is kept as a fallback for traces made only of framework
            // frames.
            first ??= frameString;
            if (!IsFrameworkFrame(frameString))
                // Anything that is not a System./Microsoft. or framework script frame is application code.
                return (frameString, true);
        }

        // With no application frame this returns the first frame, or null when no line looked like
        // a frame.
        return (first, false);
    }

    private static bool IsFrameworkFrame(string frame)
        => frame.StartsWith("at System.", StringComparison.Ordinal)
           || frame.StartsWith("at Microsoft.", StringComparison.Ordinal)
           // Blazor WASM framework script frame
           || frame.Contains("/_framework/", StringComparison.Ordinal);

    // occurrences = SUM(count) per group, records = COUNT(*), components = DISTINCT non-null
    // ordered by occurrences.
    internal static List<BevToolsErrorGroupSummary> Summarize(IEnumerable<BevToolsErrorRecord> errors)
        => errors.GroupBy(e => e.Group, StringComparer.Ordinal)
                 .Select(g => {
                     // The newest record supplies source, type, template, last sighting and id;
                     // the group is never empty, so the result is not null.
                     var latest = g.MaxBy(e => e.LastSeen)!;
                     return new BevToolsErrorGroupSummary(
                         g.Key,
                         latest.Source,
                         latest.ExceptionType,
                         latest.MessageTemplate,
                         g.Sum(e => e.Count),
                         g.Count(),
                         g.Select(e => e.Message).Distinct(StringComparer.Ordinal).Count(),
                         g.Where(e => e.ComponentName != null).GroupBy(e => e.ComponentName!)
                          .OrderByDescending(c => c.Sum(e => e.Count)).Select(c => c.Key).ToList(),
                         g.Min(e => e.At),
                         latest.LastSeen,
                         g.Select(e => e.SourceLocation).FirstOrDefault(l => l != null),
                         latest.Id);
                 })
                 .ToList();

    // Keys embed the source, exception type, message template and stack anchor, so every caller
    // computes the same key for the same occurrence.
    internal static string KeyOf(string source, string exceptionType, string template, string anchor)
        => $"{source}|{exceptionType}|{template}|{anchor}";

    /// <summary>
    /// A fixed dummy method "X" and its space are prepended to reuse the endpoint template, then
    /// the first two characters are cut off again.
    /// </summary>
    private static string TemplateUrl(string url)
        // The URI template algorithm lives in BevToolsHttpEndpoints.
        => BevToolsHttpEndpoints.Template("X", url)[2..];

    // URL-like sequences including query strings — must run before every value pattern.
    [System.Text.RegularExpressions.GeneratedRegex(@"https?://[^\s'""<>()\[\]]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex UrlRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?<method>GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS) (?<path>/[^\s'""<>()\[\]\u0001\u0002]*)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex MethodPathRegex();

    /// <summary>
    /// Hosts are localhost, dotted IPv4 or a dotted name starting with a letter, so "a:1234"
    /// without a dot is not treated as an address.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:localhost|\d{1,3}(?:\.\d{1,3}){3}|[a-zA-Z][\w-]*(?:\.[\w-]+)+):\d{2,5}\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HostPortRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\u0001(\d+)\u0002", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PlaceholderRegex();

    // UUIDs must reduce BEFORE the generic hex pattern below.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex GuidRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b\d{4}-\d{2}-\d{2}(?:[T ]\d{2}:\d{2}(?::\d{2}(?:\.\d+)?)?(?:Z|[+-]\d{2}:?\d{2})?)?(?![\w])", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex TimestampRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?=[0-9a-fA-F]*[0-9])(?=[0-9a-fA-F]*[a-fA-F])[0-9a-fA-F]{16,}\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HexRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(?<!\\w)'[^'\\r\\n]{1,200}'(?!\\w)|(?<!\\w)\"[^\"\\r\\n]{1,200}\"(?!\\w)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex QuotedRegex();

    // \x01 guard: the placeholder digits (\x01N\x02) must never be re-processed by this pass.
    [System.Text.RegularExpressions.GeneratedRegex("(?<![\\w.{\\u0001])\\d{4,}(?![\\w}\\u0002])", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex NumberRegex();
}
