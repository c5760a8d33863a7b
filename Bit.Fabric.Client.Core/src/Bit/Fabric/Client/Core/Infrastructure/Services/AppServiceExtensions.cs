using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

public static class AppServiceExtensions
{
    /// <summary>
    /// Whether the user satisfies the named policy.
    /// </summary>
    public static async Task<bool> IsAuthorized(this IAuthorizationService authorizationService, ClaimsPrincipal user, string policyName)
        => (await authorizationService.AuthorizeAsync(user, policyName)).Succeeded;

    /// <summary>
    /// The address a page is known by: without query string, fragment or trailing slash.
    /// </summary>
    public static string GetCanonicalUrl(this Uri uri) => uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

    /// <summary>
    /// Whether the address stays inside the app: a path starting with a single '/' ("//host" is
    /// another site when protocol-relative addresses are checked), or "~/".
    /// </summary>
    public static bool IsAppRelativeUrl(this string url, bool checkProtocolRelative = false)
    {
        if (url.StartsWith("~/", StringComparison.Ordinal))
            return true;

        if (url.StartsWith('/') is false)
            return false;

        return checkProtocolRelative is false || (url.Length == 1 || url[1] is not '/' and not '\\');
    }

    /// <summary>
    /// The current address relative to the app's base, starting with '/'.
    /// </summary>
    public static string GetRelativePath(this NavigationManager navigationManager)
        => "/" + navigationManager.ToBaseRelativePath(navigationManager.Uri);
}
