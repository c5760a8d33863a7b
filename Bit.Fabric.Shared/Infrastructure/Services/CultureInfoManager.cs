using System.Globalization;

namespace Bit.Fabric.Shared.Infrastructure.Services;

/// <summary>
/// The cultures the app offers. A page's address in another culture than the default starts with
/// the culture's name, e.g. /fa-IR/pricing.
/// </summary>
public static class CultureInfoManager
{
    public static CultureInfo DefaultCulture { get; } = CreateCultureInfo("en-US");

    public static (string Name, CultureInfo Culture)[] SupportedCultures { get; } =
    [
        ("English", DefaultCulture),
        ("فارسی", CreateCultureInfo("fa-IR")),
    ];

    /// <summary>
    /// True when the runtime has no culture data (globalization-invariant mode).
    /// </summary>
    public static bool InvariantGlobalization { get; } = AppContext.TryGetSwitch("System.Globalization.Invariant", out var invariant) && invariant;

    /// <summary>
    /// The supported culture of the given name (case-insensitive), or null.
    /// </summary>
    public static CultureInfo? GetCultureInfo(string? name)
        => SupportedCultures.FirstOrDefault(sc => string.Equals(sc.Culture.Name, name, StringComparison.OrdinalIgnoreCase)).Culture;

    /// <summary>
    /// The address of <paramref name="url"/> in the current UI culture: prefixed with the culture's
    /// name unless it is the default culture.
    /// </summary>
    public static string GetCurrentCultureUrl(string url)
    {
        var culture = CultureInfo.CurrentUICulture.Name;

        if (InvariantGlobalization || GetCultureInfo(culture) is null || culture == DefaultCulture.Name)
            return url;

        return $"/{culture}/{url.TrimStart('/')}".TrimEnd('/');
    }

    /// <summary>
    /// The address of <paramref name="url"/> in each supported culture.
    /// </summary>
    public static IEnumerable<string> GetCultureUrls(string url)
        => SupportedCultures.Select(sc => $"/{sc.Culture.Name}/{url.TrimStart('/')}".TrimEnd('/'));

    /// <summary>
    /// The two-letter region code of a culture name (fa-IR → IR), or null when it has none.
    /// </summary>
    public static string? FindRegionIso2(string? cultureName)
    {
        var region = cultureName?.Split('-').Skip(1).LastOrDefault(part => part.Length == 2);
        return region?.ToUpperInvariant();
    }

    private static CultureInfo CreateCultureInfo(string name)
    {
        try
        {
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
