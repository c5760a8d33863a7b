/*
 * Formats what the panel shows, decides what counts as a secret, and answers small lookups for the
 * tabs. BevToolsFmt turns times, durations, counts and sizes into short invariant-culture strings;
 * its byte sizes come from BevToolsHttpMessageHandler.FormatBytes. BevToolsRedactor matches
 * sensitive names by substring and rewrites URLs and free text. The remaining helpers map types,
 * log levels and host features to labels, and none of them keeps state between calls.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Bit.BevTools;

/// <summary>How the panel writes times, durations, counts and sizes.</summary>
public static class BevToolsFmt
{
    /// <summary>
    /// Null is tested first, so the numeric arms only see a value: 0.5 gives "0.50 ms", 12.34 gives
    /// "12.3 ms", and 1500 gives "1.5 s".
    /// </summary>
    public static string Ms(double? ms) => ms switch
    {
        null => "–",
        < 1 => ms.Value.ToString("0.00", CultureInfo.InvariantCulture) + " ms",
        < 1000 => ms.Value.ToString("0.#", CultureInfo.InvariantCulture) + " ms",
        _ => (ms.Value / 1000).ToString("0.##", CultureInfo.InvariantCulture) + " s",
    };

    /// <summary>
    /// "N0" with the invariant culture groups thousands with commas, so 1234567 gives "1,234,567".
    /// </summary>
    public static string Num(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The double overload rounds to a whole number, so 1234.6 gives "1,235".
    /// </summary>
    public static string Num(double value) => value.ToString("N0", CultureInfo.InvariantCulture);

    public static string Bytes(long? bytes) => bytes is { } value ? BevToolsHttpMessageHandler.FormatBytes(value) : "–";

    /// <summary>
    /// The value is converted to the machine's local time before formatting, so the same instant
    /// can read differently on different hosts.
    /// </summary>
    public static string Time(DateTimeOffset at) => at.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public static string Time(DateTimeOffset? at) => at is { } value ? Time(value) : "–";

    public static string Ago(DateTimeOffset at)
    {
        var age = DateTimeOffset.UtcNow - at;
        // Each unit is truncated rather than rounded. A 90-second age is 1.5 minutes, which gives
        // "1m ago", and 3 hours 59 minutes gives "3h ago".
        return age.TotalSeconds < 60 ? $"{(int)age.TotalSeconds}s ago" : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes}m ago" : $"{(int)age.TotalHours}h ago";
    }

    public static string Ago(DateTimeOffset? at) => at is { } value ? Ago(value) : "never";

    /// <summary>How long after <paramref name="origin"/> <paramref name="at"/> came, as "+1.2 s".</summary>
    public static string Rel(DateTimeOffset at, DateTimeOffset origin) => "+" + Ms(Math.Max(0, (at - origin).TotalMilliseconds));

    /// <summary>
    /// Any severity other than Error or Warning gets the info class.
    /// </summary>
    public static string SevClass(BevToolsSeverity severity) => severity switch
    {
        BevToolsSeverity.Error => "bev-sev-error",
        BevToolsSeverity.Warning => "bev-sev-warning",
        _ => "bev-sev-info",
    };

    /// <summary>
    /// The enum name is lowercased without separators, so RenderBatch gives "bev-kind-renderbatch".
    /// </summary>
    public static string KindClass(BevToolsEventKind kind) => "bev-kind-" + kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Only the listed kinds get short labels; every other kind falls back to its lowercased enum
    /// name.
    /// </summary>
    public static string KindLabel(BevToolsEventKind kind) => kind switch
    {
        BevToolsEventKind.RenderBatch => "batch",
        BevToolsEventKind.UiEvent => "event",
        BevToolsEventKind.StateChange => "state",
        BevToolsEventKind.Navigation => "nav",
        BevToolsEventKind.JsInterop => "js",
        BevToolsEventKind.Diagnostic => "finding",
        _ => kind.ToString().ToLowerInvariant(),
    };

    public static string Lifetime(Microsoft.Extensions.DependencyInjection.ServiceLifetime lifetime) => lifetime switch
    {
        BevToolsLifetime.Singleton => "singleton",
        BevToolsLifetime.Scoped => "scoped",
        _ => "transient",
    };

    /// <summary>The .razor file a component type most likely comes from: its namespace below the assembly's name, as folders.</summary>
    public static string ComponentFile(Type type)
    {
        // A generic type's name loses its arity suffix, so "Grid`1" becomes "Grid".
        var name = type.IsGenericType ? type.Name[..type.Name.IndexOf('`')] : type.Name;
        var ns = type.Namespace ?? "";
        var root = type.Assembly.GetName().Name ?? "";
        // With assembly "App" and namespace "App.Pages.Admin", the leftover "Pages.Admin" becomes
        // the folder, and the result is "Pages/Admin/Counter.razor".
        var folder = ns.StartsWith(root, StringComparison.Ordinal) ? ns[root.Length..].TrimStart('.') : ns;
        return (folder.Length == 0 ? "" : folder.Replace('.', '/') + "/") + name + ".razor";
    }
}

/// <summary>Keeps secrets out of what BevTools shows: sensitive names, and tokens in text and URLs.</summary>
public sealed partial class BevToolsRedactor(IEnumerable<string> extraPatterns)
{
    /// <summary>
    /// Matching is by case-insensitive substring, so names such as "accessToken" or "X-Session-Id"
    /// also count as sensitive.
    /// </summary>
    private static readonly string[] Sensitive = ["password", "passwd", "secret", "token", "apikey", "api-key", "api_key", "authorization", "cookie", "credential", "session"];
    /// <summary>
    /// Extra patterns are added to the built-in list and never replace it; they only affect name
    /// checks, not RedactText.
    /// </summary>
    private readonly string[] _patterns = [.. Sensitive, .. extraPatterns];

    public bool IsSensitiveName(string name) => _patterns.Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>The URL with the values of sensitive query parameters replaced.</summary>
    public string RedactUrl(string url)
        => QueryValue().Replace(url, m => IsSensitiveName(Uri.UnescapeDataString(m.Groups["name"].Value)) ? m.Groups["name"].Value + "=***" : m.Value);

    /// <summary>Bearer tokens, JWTs and "password=…" pairs in free text replaced.</summary>
    public static string RedactText(string text) => SecretInText().Replace(text, "***");

    /// <summary>
    /// The name may not contain '?', '&amp;', '=' or '#', so each match starts just after a
    /// separator. With "?q=1&amp;api_key=abc", only the "api_key=abc" pair is rewritten, to
    /// "api_key=***".
    /// </summary>
    [GeneratedRegex(@"(?<name>[^?&=#]+)=[^&#]*")]
    private static partial Regex QueryValue();

    /// <summary>
    /// The pattern is case-insensitive and has three alternatives: the token after "bearer ", any
    /// three dot-joined segments that start with "eyJ", and a value after password, pwd, secret or
    /// token followed by '=' or ':'. With "token: abc;", only "abc" becomes "***".
    /// </summary>
    [GeneratedRegex(@"(?i)(?<=bearer\s)[A-Za-z0-9\-._~+/]+=*|eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+|(?<=(password|pwd|secret|token)\s*[=:]\s*)[^\s&;,]+")]
    private static partial Regex SecretInText();
}

/// <summary>Short, readable type names: generic arguments named, namespaces dropped.</summary>
public static class BevToolsTypeNames
{
    public static string Short(Type type)
    {
        if (!type.IsGenericType)
            return type.Name;
        var name = type.Name;
        var tick = name.IndexOf('`');
        // Arguments are shortened recursively, so Dictionary<string, List<int>> gives
        // "Dictionary<String, List<Int32>>".
        return (tick < 0 ? name : name[..tick]) + "<" + string.Join(", ", type.GetGenericArguments().Select(Short)) + ">";
    }
}

/// <summary>Log level names as the logs tab writes them.</summary>
public static class BevToolsLogLevels
{
    /// <summary>
    /// LogLevel.None, and any value outside the listed levels, gets "none".
    /// </summary>
    public static string Label(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        _ => "none",
    };

    /// <summary>"warn", "Warning" or "3" → <see cref="LogLevel.Warning"/>; null when not a level.</summary>
    public static LogLevel? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Short labels are tried first, so "warn" and "fail" resolve here. Because Label maps None
        // to "none", that word resolves here as well.
        foreach (var level in Enum.GetValues<LogLevel>())
            if (string.Equals(Label(level), text, StringComparison.OrdinalIgnoreCase))
                return level;
        // Enum.TryParse accepts full names in any case and numeric strings, which covers "Warning"
        // and "3".
        return Enum.TryParse<LogLevel>(text, ignoreCase: true, out var parsed) ? parsed : null;
    }
}

/// <summary>What the session can observe on this host.</summary>
internal static class BevToolsCapabilityReport
{
    /// <summary>
    /// Components depend on an interactive session, while Network and Logs follow their option
    /// switches. Interop is always reported as Partial.
    /// </summary>
    public static IReadOnlyList<BevToolsCapability> For(BevToolsSession session) =>
    [
        new("Components", "Component tree", session.IsInteractive ? BevToolsCapabilityStatus.Available : BevToolsCapabilityStatus.RequiresIntegration,
            session.IsInteractive ? "Read from the renderer's component states." : "Shown once the panel renders in an interactive tree."),
        new("Network", "HTTP requests", session.Options.TrackHttp ? BevToolsCapabilityStatus.Available : BevToolsCapabilityStatus.NotAvailable, "Requests sent through IHttpClientFactory clients and the scope's HttpClient."),
        new("Logs", "ILogger entries", session.Options.TrackLogs ? BevToolsCapabilityStatus.Available : BevToolsCapabilityStatus.NotAvailable, "Entries of this circuit's flows."),
        new("Interop", "JS interop", BevToolsCapabilityStatus.Partial, "Calls through the IJSRuntime of components created while BevTools is attached, and of services that wrap theirs with WithBevToolsTracking."),
    ];

    /// <summary>
    /// Metrics are reported as unsupported when the code runs in a browser runtime.
    /// </summary>
    public static bool MetricsAreSupported() => !OperatingSystem.IsBrowser();
}
