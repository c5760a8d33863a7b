using System.Security.Claims;
using System.Text.Json;

namespace Bit.Fabric.Shared.Infrastructure.Services.Contracts;

/// <summary>
/// Gives the access token of the signed-in user, and turns access tokens into claims.
/// </summary>
public interface IAuthTokenProvider
{
    Task<string?> GetAccessToken();

    /// <summary>
    /// The storage keys under which the tokens are kept.
    /// </summary>
    static bool IsTokenStorageKey(string key) => key is "access_token" or "refresh_token";

    static ClaimsPrincipal Anonymous() => new(new ClaimsIdentity());

    /// <summary>
    /// Reads the claims of a JWT access token. A missing, malformed or (unless
    /// <paramref name="ignoreExpiration"/>) expired token gives the anonymous user.
    /// </summary>
    static ClaimsPrincipal ParseAccessToken(string? accessToken, bool ignoreExpiration = false)
    {
        var parts = accessToken?.Split('.');

        if (parts is not { Length: 3 })
            return Anonymous();

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            using var json = JsonDocument.Parse(Convert.FromBase64String(payload));

            var claims = new List<Claim>();
            foreach (var property in json.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind is JsonValueKind.Array)
                    claims.AddRange(property.Value.EnumerateArray().Select(item => new Claim(property.Name, item.ToString())));
                else
                    claims.Add(new Claim(property.Name, property.Value.ToString()));
            }

            if (ignoreExpiration is false
                && long.TryParse(claims.FirstOrDefault(c => c.Type == "exp")?.Value, out var exp)
                && DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow)
                return Anonymous();

            return new ClaimsPrincipal(new ClaimsIdentity(claims, authenticationType: "Bearer", nameType: "unique_name", roleType: "role"));
        }
        catch (Exception exp) when (exp is FormatException or JsonException)
        {
            return Anonymous();
        }
    }
}
