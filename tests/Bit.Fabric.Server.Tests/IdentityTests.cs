/*
 * Checks sign-in, tokens and tenants against the test server through the typed API clients that
 * the fixture's Api helper builds over one HttpClient. The first test follows a session from
 * sign-in through tenant creation and a refresh with a chosen tenant to sign-out. The second
 * checks that a revoked refresh token and an altered access token are both refused. The third
 * checks that the licence endpoint turns down an issue request.
 */
using Bit.Fabric.Shared.Features.Identity;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Licensing;
using Bit.Fabric.Shared.Features.Tenants;
using Bit.Fabric.Shared.Features.Tenants.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
using static Bit.Fabric.Server.Tests.ServerFixture;

namespace Bit.Fabric.Server.Tests;

public class IdentityTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task SignIn_gives_tokens_the_app_reads_refresh_rotates_them_and_sign_out_ends_the_session()
    {
        var client = server.NewClient();
        var identity = Api<IIdentityController>(client);
        // A wrong password gives KnownException, and the correct one is accepted with the email
        // written in a different case.
        await Assert.ThrowsAsync<KnownException>(() => identity.SignIn(new SignInRequestDto { UserName = "test@example.com", Password = "wrong" }, default));
        Assert.False((await identity.SignIn(new SignInRequestDto { Email = "TEST@example.com", Password = "Test-1234" }, default)).RequiresTwoFactor);

        var tokens = await server.SignIn(client);
        var user = IAuthTokenProvider.ParseAccessToken(tokens.AccessToken);
        Assert.True(user.IsAuthenticated());
        Assert.NotNull(user.GetSessionId());
        // The access token is parsed on the client and must carry a session ID and the user name
        // as the unique_name claim.
        Assert.Equal("test@example.com", user.FindFirst("unique_name")?.Value);

        var tenant = await Api<ITenantController>(client).Create(new TenantDto { Name = "identity-team", Title = "Identity" }, default);
        // Tenant names are compared without regard to case, so Identity-Team is refused.
        await Assert.ThrowsAsync<KnownException>(() => Api<ITenantController>(client).Create(new TenantDto { Name = "Identity-Team" }, default));
        Assert.Contains(await Api<IUserController>(client).GetTenants(default), t => t.Id == tenant.Id);

        // Refreshing with RequestedTenantId switches the token to that tenant while keeping the
        // same session.
        var refreshed = await identity.Refresh(new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken, RequestedTenantId = tenant.Id }, default);
        Assert.Equal(tenant.Id, IAuthTokenProvider.ParseAccessToken(refreshed.AccessToken).GetTenantId());
        Assert.Equal(user.GetSessionId(), IAuthTokenProvider.ParseAccessToken(refreshed.AccessToken).GetSessionId());
        // The refresh token used above has been replaced, so using it again is refused; asking for
        // a random tenant ID gives KnownException instead.
        await Assert.ThrowsAsync<UnauthorizedException>(() => identity.Refresh(new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken }, default));
        await Assert.ThrowsAsync<KnownException>(() => identity.Refresh(new RefreshTokenRequestDto { RefreshToken = refreshed.RefreshToken, RequestedTenantId = Guid.NewGuid() }, default));

        // UseToken makes later calls on this client send the refreshed access token.
        UseToken(client, refreshed.AccessToken);
        await Api<IUserController>(client).SignOut(default);
        await Assert.ThrowsAsync<UnauthorizedException>(() => Api<IUserController>(client).GetTenants(default));
        // After sign-out, both the access token and the session's latest refresh token are
        // refused.
        await Assert.ThrowsAsync<UnauthorizedException>(() => identity.Refresh(new RefreshTokenRequestDto { RefreshToken = refreshed.RefreshToken }, default));
    }

    [Fact]
    public async Task A_revoked_refresh_token_is_refused_and_a_forged_access_token_too()
    {
        var client = server.NewClient();
        var tokens = await server.SignIn(client);
        await Api<IIdentityController>(client).RevokeRefreshToken(new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken }, default);
        await Assert.ThrowsAsync<UnauthorizedException>(() => Api<IIdentityController>(client).Refresh(new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken }, default));

        var parts = (await server.SignIn(client)).AccessToken!.Split('.');
        // The signature part loses its first character and gains an A at the end, which keeps the
        // token's length and shape but breaks its signature.
        UseToken(client, $"{parts[0]}.{parts[1]}.{parts[2][1..]}A");
        await Assert.ThrowsAsync<UnauthorizedException>(() => Api<IUserController>(client).GetTenants(default));
    }

    [Fact]
    public async Task The_licence_endpoint_refuses()
    {
        // TeamClient gives a client that is signed in with a team selected.
        var client = await server.TeamClient();
        var refusal = await Assert.ThrowsAsync<KnownException>(() => Api<ILicenseController>(client).Issue(new() { Project = Guid.NewGuid(), Name = "app", Commit = "abc" }, default));
        Assert.Contains("issues none", refusal.Message);
    }
}
