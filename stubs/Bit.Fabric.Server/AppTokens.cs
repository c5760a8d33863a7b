using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Server;

/// <summary>
/// Issues the tokens of sessions: access tokens are JWTs (HS256) whose claims are the ones the app
/// reads (nameid, unique_name, email, s-id session, t-id tenant, exp); refresh tokens are random and
/// kept with their session.
/// </summary>
public sealed class AppTokens(IConfiguration configuration, FabricStore store)
{
    private readonly byte[] key = configuration["Identity:SigningKey"] is { Length: > 0 } configured
        ? Encoding.UTF8.GetBytes(configured)
        : RandomNumberGenerator.GetBytes(32);

    private TimeSpan AccessTokenLifetime => TimeSpan.FromSeconds(configuration.GetValue("Identity:AccessTokenSeconds", 600));
    private TimeSpan RefreshTokenLifetime => TimeSpan.FromDays(configuration.GetValue("Identity:RefreshTokenDays", 14));

    /// <summary>
    /// Starts a session and gives its first tokens. Call with the store locked.
    /// </summary>
    public TokenResponseDto StartSession(TestUser user, Guid? tenantId)
    {
        var session = new Session { UserId = user.Id, TenantId = tenantId };
        store.Sessions.Add(session);
        return Renew(session);
    }

    /// <summary>
    /// New tokens of a session; the refresh token it had is no longer taken. Call with the store locked.
    /// </summary>
    public TokenResponseDto Renew(Session session)
    {
        session.RefreshToken = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        session.RefreshTokenExpiresOn = DateTimeOffset.UtcNow + RefreshTokenLifetime;
        return new() { AccessToken = CreateAccessToken(session), RefreshToken = session.RefreshToken };
    }

    private string CreateAccessToken(Session session)
    {
        var user = store.User;
        var now = DateTimeOffset.UtcNow;
        var claims = new Dictionary<string, object?>
        {
            ["nameid"] = user.Id.ToString(),
            ["unique_name"] = user.UserName,
            ["email"] = user.Email,
            ["s-id"] = session.Id.ToString(),
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = (now + AccessTokenLifetime).ToUnixTimeSeconds(),
        };
        if (session.TenantId is { } tenantId)
        {
            claims["t-id"] = tenantId.ToString();
        }

        var unsigned = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        return unsigned + "." + Sign(unsigned);
    }

    public bool IsSigned(string token)
    {
        var dot = token.LastIndexOf('.');
        return dot > 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(token[..dot])), Encoding.ASCII.GetBytes(token[(dot + 1)..]));
    }

    private string Sign(string unsigned) => Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(unsigned)));
}

/// <summary>
/// Reads the bearer token (or the access_token query value the SignalR client sends on
/// WebSockets): signed here, not expired, of a session not revoked.
/// </summary>
public sealed class BearerHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, AppTokens tokens, FabricStore store)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Bearer";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? header = Request.Headers.Authorization;
        var token = header?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) is true ? header[7..].Trim() : (string?)Request.Query["access_token"];
        if (string.IsNullOrEmpty(token))
            return Task.FromResult(AuthenticateResult.NoResult());

        var user = IAuthTokenProvider.ParseAccessToken(token);
        if (tokens.IsSigned(token) is false || user.IsAuthenticated() is false || user.GetSessionId() is not { } sessionId || store.IsSessionLive(sessionId) is false)
            return Task.FromResult(AuthenticateResult.Fail("The access token is not valid."));

        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(user, SchemeName)));
    }
}
