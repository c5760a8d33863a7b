using Microsoft.JSInterop;

namespace Bit.Butil;

/// <summary>
/// Reads the browser's user agent string.
/// </summary>
public class UserAgent(IJSRuntime js)
{
    /// <summary>
    /// The properties of <paramref name="userAgent"/>, or of the browser's own when null.
    /// </summary>
    public async ValueTask<UserAgentProperties> Extract(string? userAgent = null)
    {
        userAgent ??= await ButilModule.Invoke<string>(js, "userAgent");

        return new UserAgentProperties { UserAgent = userAgent, OsName = OsNameOf(userAgent) };
    }

    private static string OsNameOf(string userAgent)
    {
        // Order matters: Android agents also say Linux, iOS agents say "like Mac OS X".
        if (userAgent.Contains("Windows", StringComparison.OrdinalIgnoreCase)) return "Windows";
        if (userAgent.Contains("Android", StringComparison.OrdinalIgnoreCase)) return "Android";
        if (userAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase)) return "iOS";
        if (userAgent.Contains("Mac OS", StringComparison.OrdinalIgnoreCase)) return "macOS";
        if (userAgent.Contains("CrOS", StringComparison.OrdinalIgnoreCase)) return "Chrome OS";
        if (userAgent.Contains("Linux", StringComparison.OrdinalIgnoreCase)) return "Linux";
        return "Unknown";
    }
}

public class UserAgentProperties
{
    public string UserAgent { get; set; } = "";

    /// <summary>
    /// Windows, macOS, Linux, Android, iOS, Chrome OS or Unknown.
    /// </summary>
    public string OsName { get; set; } = "Unknown";
}
