using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bit.Belemetry;

/// <summary>
/// Stable exception fingerprints, version 1: the normalized type, the message with its variable
/// parts replaced, and the first application frames without file, line or column. The same fault
/// therefore keeps its fingerprint across builds, machines and users.
/// </summary>
internal static partial class BelemetryExceptionFingerprint
{
    /// <summary>At most this many application frames take part in a fingerprint.</summary>
    private const int MaxAnchors = 5;

    private static readonly string[] _frameworkPrefixes =
    [
        "System.", "Microsoft.", "Bit.Belemetry.", "Internal.", "Interop.", "Windows.", "lambda_method", "Mono.", "WebAssembly.",
    ];

    /// <summary>
    /// A .NET frame ("at N.T.M(args) in /path/F.cs:line 3") gives "N.T.M"; a state machine's
    /// MoveNext gives the method it was generated for. A browser frame ("at f (https://h/app.js:1:2)"
    /// or "f@https://h/app.js:1:2") gives "f@app.js". Anything that is no frame gives null.
    /// </summary>
    public static string? NormalizeFrame(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var text = line.Trim();
        if (DotnetFrameRegex().Match(text) is { Success: true } dotnet)
        {
            var member = dotnet.Groups["member"].Value;
            // "App.Worker.<Run>d__5.MoveNext" becomes "App.Worker.Run".
            member = StateMachineRegex().Replace(member, "$1");
            // Compiler numbering in lambdas and local functions ("<Load>b__3_0", "<>c__DisplayClass2_0")
            // changes between builds, so the numbers are dropped.
            member = CompilerNumberRegex().Replace(member, "");
            return member.Length == 0 ? null : member;
        }
        if (ChromeFrameRegex().Match(text) is { Success: true } chrome)
            return Browser(chrome.Groups["fn"].Success ? chrome.Groups["fn"].Value : null, chrome.Groups["url"].Value);
        if (FirefoxFrameRegex().Match(text) is { Success: true } firefox)
            return Browser(firefox.Groups["fn"].Value, firefox.Groups["url"].Value);
        return null;

        static string Browser(string? function, string url)
        {
            // Only the file name of the script counts: the origin, path and query differ between
            // deployments of one build.
            var end = url.IndexOfAny(['?', '#']);
            if (end >= 0) url = url[..end];
            var file = url[(url.LastIndexOf('/') + 1)..];
            return $"{(string.IsNullOrEmpty(function) ? "<anonymous>" : function)}@{file}";
        }
    }

    /// <summary>
    /// Trims the type name, drops generic arguments ("List`1[[...]]" gives "List`1") and caps it at
    /// 256 characters; a blank type is "Error".
    /// </summary>
    public static string NormalizeType(string type)
    {
        var value = type?.Trim() ?? string.Empty;
        var generic = value.IndexOf('[');
        if (generic > 0) value = value[..generic];
        if (value.Length == 0) return "Error";
        return value.Length > 256 ? value[..256] : value;
    }

    /// <summary>
    /// Keeps only the file name of each source path (" in /src/App/Counter.cs:line 12" gives
    /// " in Counter.cs:line 12"), so a stack names no directory of the build machine, and cuts the
    /// result to <paramref name="maxLength"/> characters.
    /// </summary>
    public static string StripPaths(string stackTrace, int maxLength)
    {
        var stripped = SourcePathRegex().Replace(stackTrace, static m => " in " + m.Groups["file"].Value + ":line ");
        return stripped.Length > maxLength ? stripped[..maxLength] : stripped;
    }

    /// <summary>
    /// The normalized application frames of a stack, top first, without framework frames and
    /// without a frame repeating the one before it (recursion), at most five.
    /// </summary>
    public static IReadOnlyList<string> MeaningfulFrames(string? stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace)) return [];
        var frames = new List<string>(MaxAnchors);
        foreach (var line in stackTrace.AsSpan().EnumerateLines())
        {
            if (NormalizeFrame(line.ToString()) is not { } frame || IsFrameworkFrame(frame)) continue;
            if (frames.Count > 0 && frames[^1] == frame) continue;
            frames.Add(frame);
            if (frames.Count == MaxAnchors) break;
        }
        return frames;
    }

    /// <summary>
    /// The message with what varies between occurrences replaced: quoted text, URLs, GUIDs, hex and
    /// numbers, and any frame of <paramref name="anchors"/> the message repeats. Only the first line
    /// counts, capped at 512 characters. Null when there is no message.
    /// </summary>
    public static string? TemplateFor(string? message, IReadOnlyList<string> anchors)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        var line = message.AsSpan().Trim();
        var newline = line.IndexOfAny('\r', '\n');
        var template = (newline >= 0 ? line[..newline] : line).ToString();
        foreach (var anchor in anchors)
            template = template.Replace(anchor, "{frame}", StringComparison.Ordinal);
        template = QuotedRegex().Replace(template, "{value}");
        template = UrlRegex().Replace(template, "{url}");
        template = GuidRegex().Replace(template, "{guid}");
        template = HexRegex().Replace(template, "{hex}");
        template = NumberRegex().Replace(template, "{n}");
        return template.Length > 512 ? template[..512] : template;
    }

    /// <summary>
    /// 32 lowercase hex characters of the SHA-256 over the version, type, template, frames and the
    /// optional category and release.
    /// </summary>
    public static string FromParts(string type, string? template, IReadOnlyList<string> anchors, string? category, string? release)
    {
        var key = new StringBuilder("v1\n").Append(type).Append('\n').Append(template).Append('\n');
        foreach (var anchor in anchors) key.Append(anchor).Append('|');
        key.Append('\n').Append(category).Append('\n').Append(release);
        return Hash(key.ToString());
    }

    /// <summary>
    /// A classifier's own key, hashed the same way so its text (which may hold user data) never
    /// leaves the process, while equal keys still group together.
    /// </summary>
    public static string FromKey(string key) => Hash("custom\n" + key);

    /// <summary>
    /// True for frames of the runtime, the framework, this library and browser scripts served from
    /// the framework's own paths; an empty frame counts as framework since it names no app code.
    /// </summary>
    public static bool IsFrameworkFrame(string? frame)
    {
        if (string.IsNullOrWhiteSpace(frame)) return true;
        var at = frame.IndexOf('@');
        if (at >= 0)
        {
            var file = frame[(at + 1)..];
            return file.StartsWith("blazor.", StringComparison.Ordinal) || file.StartsWith("dotnet.", StringComparison.Ordinal) ||
                file == "bit-belemetry.js" || file == "<anonymous>";
        }
        foreach (var prefix in _frameworkPrefixes)
            if (frame.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string Hash(string key) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16);

    [GeneratedRegex(@"^at (?<member>[^\s(]+)\([^()]*\)(?: in .*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex DotnetFrameRegex();

    [GeneratedRegex(@"<([^<>]+)>d__\d+\.MoveNext$", RegexOptions.CultureInvariant)]
    private static partial Regex StateMachineRegex();

    [GeneratedRegex(@"(?<=>[a-zA-Z]*)__\d+(_\d+)?|(?<=DisplayClass)\d+(_\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex CompilerNumberRegex();

    [GeneratedRegex(@"^at (?:(?:async )?(?<fn>[^\s(]+) \()?(?<url>[^\s()]+?)(?::\d+){1,2}\)?$", RegexOptions.CultureInvariant)]
    private static partial Regex ChromeFrameRegex();

    [GeneratedRegex(@"^(?<fn>[^@\s]*)@(?<url>\S+?)(?::\d+){1,2}$", RegexOptions.CultureInvariant)]
    private static partial Regex FirefoxFrameRegex();

    [GeneratedRegex(@" in (?:.*[/\\])?(?<file>[^/\\]+?):line ", RegexOptions.CultureInvariant)]
    private static partial Regex SourcePathRegex();

    [GeneratedRegex(@"'[^']*'|""[^""]*""", RegexOptions.CultureInvariant)]
    private static partial Regex QuotedRegex();

    [GeneratedRegex(@"\b[a-zA-Z][a-zA-Z0-9+.-]*://\S+", RegexOptions.CultureInvariant)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b", RegexOptions.CultureInvariant)]
    private static partial Regex GuidRegex();

    [GeneratedRegex(@"\b(?=[0-9a-fA-F]*\d)[0-9a-fA-F]{8,}\b|\b0x[0-9a-fA-F]+\b", RegexOptions.CultureInvariant)]
    private static partial Regex HexRegex();

    [GeneratedRegex(@"\d+(?:\.\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();
}
