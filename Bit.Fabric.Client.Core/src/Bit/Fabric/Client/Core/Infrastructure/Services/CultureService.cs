using System.Globalization;
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// The culture is the first segment of the address ("/fa-IR/pricing"); the default culture has
/// none. Changing it reloads the page under the new segment and remembers it in the culture cookie,
/// which the server reads for the requests that carry no page address.
/// </summary>
public class CultureService(NavigationManager navigationManager, IJSRuntime jsRuntime)
{
    public const string CookieName = ".AspNetCore.Culture";

    public async Task ChangeCulture(string cultureName)
    {
        var culture = CultureInfoManager.GetCultureInfo(cultureName) ?? CultureInfoManager.DefaultCulture;

        await jsRuntime.InvokeVoidAsync("App.setCookie", CookieName, $"c={culture.Name}|uic={culture.Name}", 365 * 24 * 3600);

        var path = RemoveCultureSegment(navigationManager.ToBaseRelativePath(navigationManager.Uri));
        var url = culture.Name == CultureInfoManager.DefaultCulture.Name
            ? "/" + path
            : $"/{culture.Name}/{path}";

        navigationManager.NavigateTo(url, forceLoad: true);
    }

    /// <summary>
    /// The base-relative path less its culture segment, if it has one.
    /// </summary>
    public static string RemoveCultureSegment(string relativePath)
    {
        var firstSegment = relativePath.Split('/', '?', '#')[0];
        return CultureInfoManager.GetCultureInfo(firstSegment) is null
            ? relativePath
            : relativePath[firstSegment.Length..].TrimStart('/');
    }

    /// <summary>
    /// The culture a request asks for: the address's culture segment, else (for the requests of a
    /// running page, such as the circuit's) the cookie, else the default culture.
    /// </summary>
    public static CultureInfo FindCulture(string path, string? cookie, bool isPageRequest)
    {
        var firstSegment = path.TrimStart('/').Split('/')[0];
        if (CultureInfoManager.GetCultureInfo(firstSegment) is { } fromPath)
            return fromPath;

        if (isPageRequest is false && cookie?.Split('|').FirstOrDefault(p => p.StartsWith("uic=", StringComparison.Ordinal)) is { } uic
            && CultureInfoManager.GetCultureInfo(uic[4..]) is { } fromCookie)
            return fromCookie;

        return CultureInfoManager.DefaultCulture;
    }
}
