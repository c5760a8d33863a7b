using System.Net;
using System.Net.Http.Headers;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Licensing.Dtos;
using Bit.Fabric.Shared.Features.Tenants.Dtos;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
using static Bit.Fabric.Server.Tests.ServerFixture;

namespace Bit.Fabric.Server.Tests;

public class IdentityTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task SignIn_gives_tokens_the_app_reads_refresh_rotates_them_and_sign_out_ends_the_session()
    {
        var client = server.CreateClient();
        using (var wrong = await Send(client, "Identity/SignIn", new SignInRequestDto { UserName = "test@example.com", Password = "wrong" }))
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);

        var tokens = await server.SignIn(client);
        var user = IAuthTokenProvider.ParseAccessToken(tokens.AccessToken);
        Assert.True(user.IsAuthenticated());
        Assert.NotNull(user.GetSessionId());
        Assert.Equal("test@example.com", user.FindFirst("unique_name")?.Value);

        var tenant = await Call<TenantDto>(client, "Tenant/Create", new TenantDto { Name = "identity-team", Title = "Identity" });
        Assert.Equal(HttpStatusCode.Conflict, (await Send(client, "Tenant/Create", new TenantDto { Name = "Identity-Team" })).StatusCode);
        Assert.Contains(await Call<TenantDto[]>(client, "User/GetTenants", get: true), t => t.Id == tenant.Id);

        var refreshed = await Call<TokenResponseDto>(client, "Identity/Refresh", new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken, RequestedTenantId = tenant.Id });
        Assert.Equal(tenant.Id, IAuthTokenProvider.ParseAccessToken(refreshed.AccessToken).GetTenantId());
        Assert.Equal(user.GetSessionId(), IAuthTokenProvider.ParseAccessToken(refreshed.AccessToken).GetSessionId());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, "Identity/Refresh", new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(client, "Identity/Refresh", new RefreshTokenRequestDto { RefreshToken = refreshed.RefreshToken, RequestedTenantId = Guid.NewGuid() })).StatusCode);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", refreshed.AccessToken);
        Assert.True((await Send(client, "User/SignOut")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, "User/GetTenants", get: true)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, "Identity/Refresh", new RefreshTokenRequestDto { RefreshToken = refreshed.RefreshToken })).StatusCode);
    }

    [Fact]
    public async Task A_revoked_refresh_token_is_refused_and_a_forged_access_token_too()
    {
        var client = server.CreateClient();
        var tokens = await server.SignIn(client);
        Assert.True((await Send(client, "Identity/RevokeRefreshToken", new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, "Identity/Refresh", new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken })).StatusCode);

        var parts = (await server.SignIn(client)).AccessToken!.Split('.');
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", $"{parts[0]}.{parts[1]}.{parts[2][1..]}A");
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, "User/GetTenants", get: true)).StatusCode);
    }

    [Fact]
    public async Task The_licence_endpoint_refuses()
    {
        var client = await server.TeamClient();
        using var response = await Send(client, "License/Issue", new IssueLicenseRequestDto { Project = Guid.NewGuid(), Name = "app", Commit = "abc" });
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("\"title\"", await response.Content.ReadAsStringAsync());
    }
}
