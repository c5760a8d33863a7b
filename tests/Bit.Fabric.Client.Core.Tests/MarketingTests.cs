using System.Net;
using System.Net.Http.Json;
using Bit.Brouter;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
using Bit.Fabric.Client.Core.Components;
using Bit.Fabric.Client.Core.Components.Pages.Home;
using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
using Bit.Fabric.Client.Core.Components.Pages.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Fabric.Client.Core.Tests;

public class MarketingTests : BunitContext
{
    public MarketingTests()
    {
        // Loose mode lets JS calls with no setup return defaults instead of failing the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    [Fact]
    public void CostCalculatorAddsTheLinesSwitchedOn()
    {
        Services.AddLocalization();
        var calculator = Render<AppHomeCostCalculator>();
        string Total() => calculator.Find(".ahc-total-number").TextContent;
        // Each line's switch is found by an aria-label equal to the line's name, so a renamed line
        // breaks this lookup.
        void Switch(string line) => calculator.Find($"button[role=switch][aria-label='{line}']").Click();

        // OpenAI starts switched on and adds €3: 11 − 3 = 8. The app stores tile then adds €8: 8 +
        // 8 = 16.
        Assert.Equal("€11", Total());
        Switch("OpenAI");
        Assert.Equal("€8", Total());
        Switch(calculator.FindAll(".ahc-tile strong")[^1].TextContent); // app stores, off at the start
        Assert.Equal("€16", Total());
    }

    /// <summary>
    /// The router strips a leading culture segment before matching. The markdown copies are served
    /// outside the router, so even under fa-IR the router finds no page for them.
    /// </summary>
    [Theory]
    [InlineData("/pricing", typeof(PricingPage))]
    [InlineData("/fa-IR/for/codex", typeof(Components.Pages.Home.For.ForPage))]
    [InlineData("/fa-IR/cost.md", null)]
    [InlineData("/a/b/c", null)]
    public void EachAddressFindsItsPageWithOrWithoutCulture(string address, Type? page)
    {
        // The address is set before the render because the router reads it when it first renders.
        Services.GetRequiredService<NavigationManager>().NavigateTo(address);

        var router = Render<Brouter.Brouter>(p => p
            .Add(r => r.AppAssembly, typeof(AppRoutes).Assembly)
            .Add(r => r.Found, route => builder => builder.AddContent(0, route.PageType.Name))
            .Add(r => r.NotFound, location => builder => builder.AddContent(0, "not found")));

        Assert.Equal(page?.Name ?? "not found", router.Markup);
    }
}

/// <summary>The app's services as the start registers them (they hold AuthManager, disposed only asynchronously).</summary>
public class AppTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// Every request path is recorded in order. The answer set by a test is asked first, and a null
    /// answer falls back to the fake server's default.
    /// </summary>
    private readonly List<string> calls = [];
    private Func<string, HttpResponseMessage?> answer = _ => null;

    public AppTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The HttpClient and storage are registered after the project services, so the last
        // registrations are the ones resolved.
        Services.AddClientCoreProjectServices(new ConfigurationBuilder().Build());
        // The fake server sits behind ExceptionDelegatingHandler, so failing statuses surface as
        // exceptions the way they do in the app.
        Services.AddSingleton(new HttpClient(new ExceptionDelegatingHandler(new Server(calls, path => answer(path)))) { BaseAddress = new Uri("http://127.0.0.1:5100/") });
        Services.AddSingleton<IStorageService>(new MemoryStorage());
    }

    [Fact]
    public async Task SignInAndSignOut()
    {
        var auth = Services.GetRequiredService<AuthManager>();

        // The result is false even though the user ends up signed in. The claims read below come
        // from the token the fake server issues.
        Assert.False(await auth.SignIn(new() { UserName = "test@example.com", Password = "Test-1234", RememberMe = true }, default));
        Assert.Equal("test@example.com", (await auth.GetAuthenticationStateAsync()).User.FindFirst("email")?.Value);

        await auth.SignOut(default);
        Assert.False((await auth.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated);
        // Reading the authentication state makes no request, so exactly these two calls are made.
        Assert.Equal(["/api/v1/Identity/SignIn", "/api/v1/User/SignOut"], calls);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedForAFreshOne()
    {
        var storage = Services.GetRequiredService<IStorageService>();
        // Only the payload's exp matters here, set an hour in the past. The '=' padding is trimmed
        // because JWT segments carry none.
        var expired = "e30." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($$"""{"exp":{{DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds()}}}""")).TrimEnd('=') + ".x";
        await storage.SetItem("access_token", expired);
        await storage.SetItem("refresh_token", "r");
        // Only the refresh call is answered. Its access token is handed back unchanged.
        answer = path => path.EndsWith("Refresh") ? new(HttpStatusCode.OK) { Content = JsonContent.Create(new { accessToken = "e30.e30.fresh", refreshToken = "r2" }) } : null;

        Assert.Equal("e30.e30.fresh", await Services.GetRequiredService<AuthManager>().GetFreshAccessToken("test"));
        // The expired token goes straight to a refresh, with no sign-in call first.
        Assert.Equal(["/api/v1/Identity/Refresh"], calls);
    }

    [Fact]
    public void AnUnknownAddressShowsTheNotFoundPage()
    {
        Services.GetRequiredService<NavigationManager>().NavigateTo("/a/b/c");

        var routes = Render<AppRoutes>();

        Assert.Contains("404", routes.Find("h1").TextContent);
    }

    [Fact]
    public async Task ProfilePictureIsEditedInTheEditorAndUploaded()
    {
        // Each test that renders pages behind authorization adds the authorization services
        // itself.
        Services.AddAuthorizationCore().AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationService, Microsoft.AspNetCore.Authorization.DefaultAuthorizationService>();
        await Services.GetRequiredService<AuthManager>().SignIn(new() { UserName = "test@example.com", Password = "Test-1234", RememberMe = true }, default);
        var page = Render<CascadingAuthenticationState>(p => p.AddChildContent(b =>
        {
            // The modal container is rendered beside the page, so the editor popup has a place to
            // open.
            b.OpenComponent<Bit.BlazorUI.BitModalContainer>(0);
            b.CloseComponent();
            b.OpenComponent<Components.Pages.Settings.SettingsPage>(1);
            b.AddComponentParameter(2, "Section", PageUrls.SettingsSections.Profile);
            b.CloseComponent();
        }));

        // The click is not awaited. The test waits for the drop zone to appear instead.
        _ = page.FindAll("button").First(b => b.TextContent.Contains("Change the picture")).ClickAsync(new());
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".bmg-dropzone")));   // no picture yet: the editor offers its drop zone
        // 8 × 6 pixels × 4 bytes of RGBA is 192 bytes. i * 5 runs up to 955, and the byte cast
        // wraps it.
        var rgba = Enumerable.Range(0, 8 * 6 * 4).Select(i => (byte)(i * 5)).ToArray();
        await page.InvokeAsync(() => page.FindComponent<Bit.Braretor.BraretorEditor>().Instance.LoadImageAsync(Bit.Braretor.BraretorImageBuffer.FromBytes(8, 6, rgba)));
        page.FindAll("button").First(b => b.TextContent == "Save").Click();

        // The upload includes encoding the picture, so the wait allows up to 10 seconds.
        page.WaitForAssertion(() => Assert.EndsWith("/UserProfileImage?v=1", page.Find(".bit-prs img").GetAttribute("src")), TimeSpan.FromSeconds(10));
        // 36 characters is a GUID in its hyphenated form. The upload is the last call made.
        Assert.Matches("^/api/v1/Attachment/UploadAttachment/[0-9a-f-]{36}/UserProfileImage$", calls[^1]);
    }

    [Fact]
    public async Task SaveAppliesTheCropThePopupStarted()
    {
        ImageEditorResult? result = null;
        var popup = Render<Components.Common.ImageEditorModal>(p => p
            .Add(m => m.FileName, "profile.png")
            .Add(m => m.CropAspectRatio, 1)
            .Add(m => m.OnResult, r => result = r));
        // An all-zero 8 × 6 image is loaded. Its content does not matter, only its size.
        await popup.InvokeAsync(() => popup.FindComponent<Bit.Braretor.BraretorEditor>().Instance.LoadImageAsync(Bit.Braretor.BraretorImageBuffer.FromBytes(8, 6, new byte[8 * 6 * 4])));
        popup.FindAll("button").First(b => b.TextContent == "Save").Click();   // without "Apply crop"

        popup.WaitForAssertion(() => Assert.NotNull(result), TimeSpan.FromSeconds(10));
        using var saved = Bit.Braretor.BraretorPngDecoder.Decode(result!.Content);
        // An aspect ratio of 1 on an 8 × 6 image gives the largest square, 6 × 6, even though the
        // crop was never applied by hand.
        Assert.Equal((6, 6), (saved.Width, saved.Height));
    }

    [Fact]
    public async Task AProjectThatIsDownNeedsYou()
    {
        Services.AddAuthorizationCore().AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationService, Microsoft.AspNetCore.Authorization.DefaultAuthorizationService>();
        await Services.GetRequiredService<AuthManager>().SignIn(new() { UserName = "test@example.com", Password = "Test-1234", RememberMe = true }, default);
        answer = path => path.EndsWith("GetCurrentTenantProjects") ? new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new ProjectDto[] { new() { Name = "Shop", Health = ProjectHealth.Healthy }, new() { Name = "Blog", Health = ProjectHealth.Down } })
        } : null;

        var page = Render<CascadingAuthenticationState>(p => p.AddChildContent<ProjectsPage>());

        // Only the Down project counts as needing you; the Healthy one does not.
        page.WaitForAssertion(() => Assert.Contains("1 of 2 projects need you", page.Markup));
    }

    [Fact]
    public void ARefusedIncidentUpdateShowsItsMessageAndTheFormStays()
    {
        var incident = new ProjectIncidentDto { Id = Guid.NewGuid(), Title = "Home page does not answer", StartedAt = DateTimeOffset.UtcNow };
        // A call is recorded before the answer is asked, so the first PostUpdate already sees a
        // count of 1. The first update is refused with a detail, and later ones are accepted.
        answer = path => path.EndsWith("GetIncidents") ? new(HttpStatusCode.OK) { Content = JsonContent.Create(new[] { incident }) }
            : path.EndsWith("PostUpdate") && calls.Count(call => call.EndsWith("PostUpdate")) == 1 ? new(HttpStatusCode.BadRequest) { Content = JsonContent.Create(new { detail = "Write what changed." }) }
            : path.EndsWith("PostUpdate") ? new(HttpStatusCode.OK) { Content = JsonContent.Create(incident) } : null;
        var page = Render<ProjectIncidents>(p => p.Add(c => c.ProjectId, Guid.NewGuid()));
        page.WaitForElement("form.post-update").QuerySelectorAll("input[type=radio]")[1].Change(true);   // Identified, no text

        page.Find("form.post-update").Submit();
        page.WaitForAssertion(() => Assert.Equal("Write what changed.", Services.GetRequiredService<SnackBarService>().Messages.Single().Text));
        // After the refusal the form keeps the chosen phase, so the user does not pick it again.
        Assert.True(page.FindAll("form.post-update input[type=radio]")[1].HasAttribute("checked"));

        page.Find("form.post-update textarea").Input("Restarting the server.");
        page.Find("form.post-update").Submit();
        // The second submit reaches the server, so a refusal leaves the form usable.
        page.WaitForAssertion(() => Assert.Equal(2, calls.Count(call => call.EndsWith("PostUpdate"))));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// xUnit's Task-returning dispose is routed to the context's asynchronous dispose, which the
    /// AuthManager the services hold needs.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>Signs in anyone with a token for test@example.com; answers the calls the test answers, every other with no content.</summary>
    private sealed class Server(List<string> calls, Func<string, HttpResponseMessage?> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The path is added before the answer is asked, so an answer function counting calls
            // includes the current one.
            calls.Add(request.RequestUri!.AbsolutePath);
            if (answer(request.RequestUri.AbsolutePath) is { } answered)
                return Task.FromResult(answered);
            // Each token carries new ids and expires an hour from now, so it never reads as
            // expired during a test.
            var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($$"""{"nameid":"{{Guid.NewGuid()}}","t-id":"{{Guid.NewGuid()}}","email":"test@example.com","exp":{{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}""")).TrimEnd('=');
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(request.RequestUri.AbsolutePath.EndsWith("SignIn") ? $$"""{"accessToken":"e30.{{payload}}.x","refreshToken":"r"}""" : "")
            });
        }
    }
}

public class WindowsSettingsTests
{
    [Fact]
    public void WindowsSettingsAreValidatedWithTheCoreOnes()
    {
        var validator = new Bit.Fabric.Client.Windows.ClientWindowsSettingsValidator();

        // A null name validates the default options instance.
        Assert.True(validator.Validate(null, new() { WindowsDownloadUrl = "https://example.com/app.msix" }).Succeeded);
        Assert.True(validator.Validate(null, new() { WindowsDownloadUrl = "not an address" }).Failed);
    }
}
