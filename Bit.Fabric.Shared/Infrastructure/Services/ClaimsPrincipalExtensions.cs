using System.Security.Claims;

// In the System namespace, so that every file sees these without a using.
namespace System;

public static class ClaimsPrincipalExtensions
{
    public static bool IsAuthenticated(this ClaimsPrincipal? principal)
        => principal?.Identity?.IsAuthenticated is true;

    /// <summary>
    /// The session id ("s-id" claim); null when missing or not a Guid.
    /// </summary>
    public static Guid? GetSessionId(this ClaimsPrincipal principal)
        => Guid.TryParse(principal.FindFirst("s-id")?.Value, out var id) ? id : null;

    /// <summary>
    /// The selected tenant ("t-id" claim); null when no tenant is selected.
    /// </summary>
    public static Guid? GetTenantId(this ClaimsPrincipal principal)
        => Guid.TryParse(principal.FindFirst("t-id")?.Value, out var id) ? id : null;

    /// <summary>
    /// The e-mail address of the signed-in user; null when the token carries none.
    /// </summary>
    public static string? GetEmail(this ClaimsPrincipal principal)
        => principal.FindFirst(ClaimTypes.Email)?.Value ?? principal.FindFirst("email")?.Value;
}
