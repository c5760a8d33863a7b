using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Features.Tenants.Dtos;

namespace Bit.Fabric.Server.Tests;

/// <summary>
/// The stand-in server in memory, and a small app on 127.0.0.1 for it to watch (its home page
/// answers with the status and delay the test sets).
/// </summary>
public sealed class ServerFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    private WebApplication? watched;

    public HttpStatusCode WatchedStatus { get; set; } = HttpStatusCode.OK;

    public string WatchedAddress { get; private set; } = "";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Monitoring:CheckEverySeconds", "0");
        builder.UseSetting("Monitoring:ScanEveryMinutes", "0");
    }

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        watched = builder.Build();
        watched.MapGet("/", (HttpContext context) => Results.Content(
            "<!DOCTYPE html><html lang=\"en\"><head><title>Watched &amp; Co</title></head><body><img src=\"a.png\"><script src=\"_framework/blazor.web.js\"></script></body></html>",
            "text/html", statusCode: (int)WatchedStatus));
        await watched.StartAsync();
        WatchedAddress = watched.Urls.First() + "/";
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        if (watched is not null) await watched.DisposeAsync();
        await DisposeAsync();
    }

    /// <summary>
    /// Calls the server as the app's controller proxy does: POST (or GET) api/v1/{Controller}/{Action},
    /// the class argument as the JSON body, the rest in the query string.
    /// </summary>
    public static async Task<HttpResponseMessage> Send(HttpClient client, string route, object? body = null, bool get = false)
    {
        var request = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, "api/v1/" + route);
        if (get is false) request.Content = JsonContent.Create(body, options: JsonSerializerOptions.Web);
        return await client.SendAsync(request);
    }

    public static async Task<T> Call<T>(HttpClient client, string route, object? body = null, bool get = false)
    {
        using var response = await Send(client, route, body, get);
        Assert.True(response.IsSuccessStatusCode, $"{route}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web))!;
    }

    public async Task<TokenResponseDto> SignIn(HttpClient client)
    {
        var tokens = await Call<TokenResponseDto>(client, "Identity/SignIn", new SignInRequestDto { UserName = "test@example.com", Password = "Test-1234" });
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        return tokens;
    }

    /// <summary>
    /// A signed-in client whose session has a new team selected, as the projects page leaves it.
    /// </summary>
    public async Task<HttpClient> TeamClient()
    {
        var client = CreateClient();
        var tokens = await SignIn(client);
        var tenant = await Call<TenantDto>(client, "Tenant/Create", new TenantDto { Name = "team" + Guid.NewGuid().ToString("N")[..8], Title = "Team" });
        tokens = await Call<TokenResponseDto>(client, "Identity/Refresh", new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken, RequestedTenantId = tenant.Id });
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        return client;
    }

    /// <summary>
    /// Adds the watched app as the add-project page does: probe, start, complete with the approval's state and code.
    /// </summary>
    public async Task<ProjectDto> AddWatched(HttpClient client)
    {
        var probe = await Call<AddressProbeResultDto>(client, "Projects/ProbeAddress", new ProbeAddressRequestDto { Address = WatchedAddress });
        var start = await Call<StartConnectResponseDto>(client, "Projects/StartConnect", new StartConnectRequestDto { Address = probe.Address, Name = probe.AppTitle });
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(start.AuthorizeUrl).Query);
        return await Call<ProjectDto>(client, "Projects/CompleteConnect", new CompleteConnectRequestDto { State = query["state"], Code = query["code"], TimeZoneId = "UTC" });
    }
}
