using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;
using Bit.Fabric.Shared;
using Bit.Fabric.Shared.Features.Identity;
using Bit.Fabric.Shared.Features.Identity.Dtos;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Features.Tenants;
using Bit.Fabric.Shared.Features.Tenants.Dtos;

namespace Bit.Fabric.Server.Tests;

/// <summary>
/// The stand-in server in memory, called through the app's own controller proxy and exception
/// handler; and a small app on 127.0.0.1 for it to watch (its home page answers with the status
/// the test sets).
/// </summary>
public sealed class ServerFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    private WebApplication? watched;

    public static readonly byte[] Icon = [0, 0, 1, 0, 1, 0];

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
        watched.MapGet("/favicon.ico", () => Results.Bytes(Icon, "image/x-icon"));
        await watched.StartAsync();
        WatchedAddress = watched.Urls.First() + "/";
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        if (watched is not null) await watched.DisposeAsync();
        await DisposeAsync();
    }

    /// <summary>
    /// A client as the app's: failed answers become the exceptions the app handles.
    /// </summary>
    public HttpClient NewClient() => new(new ExceptionDelegatingHandler(Server.CreateHandler())) { BaseAddress = Server.BaseAddress };

    /// <summary>
    /// The app's proxy of a controller interface over the client.
    /// </summary>
    public static T Api<T>(HttpClient client) where T : IAppController => (T)AppControllerProxy.Create(typeof(T), client);

    public static void UseToken(HttpClient client, string? accessToken)
        => client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

    public async Task<TokenResponseDto> SignIn(HttpClient client)
    {
        var tokens = await Api<IIdentityController>(client).SignIn(new SignInRequestDto { UserName = "test@example.com", Password = "Test-1234" }, default);
        UseToken(client, tokens.AccessToken);
        return tokens;
    }

    /// <summary>
    /// A signed-in client whose session has a new team selected, as the projects page leaves it.
    /// </summary>
    public async Task<HttpClient> TeamClient()
    {
        var client = NewClient();
        var tokens = await SignIn(client);
        var tenant = await Api<ITenantController>(client).Create(new TenantDto { Name = "team" + Guid.NewGuid().ToString("N")[..8], Title = "Team" }, default);
        tokens = await Api<IIdentityController>(client).Refresh(new RefreshTokenRequestDto { RefreshToken = tokens.RefreshToken, RequestedTenantId = tenant.Id }, default);
        UseToken(client, tokens.AccessToken);
        return client;
    }

    /// <summary>
    /// Adds the watched app as the add-project page does: probe, start, complete with the approval's state and code.
    /// </summary>
    public async Task<ProjectDto> AddWatched(HttpClient client)
    {
        var projects = Api<IProjectsController>(client);
        var probe = await projects.ProbeAddress(new() { Address = WatchedAddress }, default);
        var start = await projects.StartConnect(new() { Address = probe.Address, Name = probe.AppTitle }, default);
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(start.AuthorizeUrl).Query);
        return await projects.CompleteConnect(new() { State = query["state"], Code = query["code"], TimeZoneId = "UTC" }, default);
    }
}
