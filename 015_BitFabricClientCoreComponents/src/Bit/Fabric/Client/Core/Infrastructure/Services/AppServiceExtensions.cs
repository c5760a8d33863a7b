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
    /// The current address relative to the app's base, starting with '/'.
    /// </summary>
    public static string GetRelativePath(this NavigationManager navigationManager)
        => "/" + navigationManager.ToBaseRelativePath(navigationManager.Uri);
}
