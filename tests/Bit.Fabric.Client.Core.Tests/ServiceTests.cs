/*
 * Tests the client services that keep user choices (theme, time zone, culture and tracking
 * consent) and the typed HTTP clients for the server controllers. The services share one
 * MemoryStorage, which the constructor registers and the tests also pass in directly, so each
 * assertion can read back what a service wrote. JavaScript calls run against bUnit's loose
 * interop. The HTTP test replaces the network with RecordingHandler, placed behind the app's
 * exception handler.
 */
using System.Net;
using Bit.Belemetry;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared.Apis;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Fabric.Client.Core.Tests;

public class ServiceTests : BunitContext
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with empty storage.
    /// </summary>
    private readonly MemoryStorage storage = new();

    public ServiceTests()
    {
        // Loose mode answers any JavaScript call that was not set up with a default result instead
        // of failing the test.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IStorageService>(storage);
    }

    [Fact]
    public async Task ThemeTogglesAndIsKept()
    {
        // The browser does not prefer dark, so the theme starts light and one toggle yields Dark.
        JSInterop.Setup<bool>("App.prefersDark").SetResult(false);
        var theme = new ThemeService(storage, JSInterop.JSRuntime);
        AppThemeType? announced = null;
        theme.ThemeChanged += t => announced = t;

        Assert.Equal(AppThemeType.Dark, await theme.ToggleTheme());

        Assert.Equal(AppThemeType.Dark, announced);
        Assert.Equal("Dark", await storage.GetItem("theme"));
        // Exactly two calls of App.setTheme are expected by the time the toggle has finished.
        JSInterop.VerifyInvoke("App.setTheme", 2);
    }

    [Fact]
    public async Task TimeZoneSwitchConvertsTimes()
    {
        var timeZone = new TimeZoneService(storage, JSInterop.JSRuntime);

        await timeZone.ChangeTimeZone("Asia/Tehran");

        Assert.Equal("Asia/Tehran", await storage.GetItem("time_zone"));
        // The zone ID is stored as given, and from then on ToLocalTime shifts times into that
        // zone, here by an offset of three and a half hours.
        Assert.Equal(TimeSpan.FromHours(3.5), timeZone.ToLocalTime(new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero)).Offset);
        // An unknown zone ID surfaces as the runtime's TimeZoneNotFoundException.
        await Assert.ThrowsAsync<TimeZoneNotFoundException>(() => timeZone.ChangeTimeZone("Nowhere/Else"));
    }

    [Fact]
    public async Task CultureSwitchReloadsUnderTheCultureSegment()
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("/pricing?x=1");
        var culture = new CultureService(navigation, JSInterop.JSRuntime);

        // A non-default culture is inserted as the first path segment, keeping the rest of the
        // path and the query; switching back to en-US removes the segment again.
        await culture.ChangeCulture("fa-IR");
        Assert.Equal("http://localhost/fa-IR/pricing?x=1", navigation.Uri);

        await culture.ChangeCulture("en-US");
        Assert.Equal("http://localhost/pricing?x=1", navigation.Uri);

        // For page requests only the path segment counts, so the last case ignores the
        // c=...|uic=... value and falls back to en-US; other requests, such as the hub path, read
        // the culture from that value.
        Assert.Equal("fa-IR", CultureService.FindCulture("/fa-IR/cost", null, isPageRequest: true).Name);
        Assert.Equal("fa-IR", CultureService.FindCulture("/_blazor", "c=fa-IR|uic=fa-IR", isPageRequest: false).Name);
        Assert.Equal("en-US", CultureService.FindCulture("/cost", "c=fa-IR|uic=fa-IR", isPageRequest: true).Name);
    }

    [Fact]
    public async Task ConsentChoiceIsRecorded()
    {
        var belemetry = new RecordingConsent();
        var consent = new ConsentService(storage, belemetry);
        Assert.True(await consent.IsPending());

        // Refusing everything still hands ConsentService.Default to the telemetry consent, while
        // the stored accepted set is None.
        await consent.SetAll(false);

        Assert.False(await consent.IsPending());
        Assert.Equal(BelemetryFeatures.None, await consent.GetAccepted());
        Assert.Equal(ConsentService.Default, belemetry.Features);

        await consent.SetAll(true);
        // Accepting everything adds Analytics and Monitoring on top of the default set.
        Assert.Equal(ConsentService.Default | BelemetryFeatures.Analytics | BelemetryFeatures.Monitoring, belemetry.Features);
    }

    [Fact]
    public async Task ControllerCallsGoToTheirAddressAndFailuresBecomeExceptions()
    {
        var handler = new RecordingHandler();
        // ExceptionDelegatingHandler sits in front of RecordingHandler, so responses are turned
        // into exceptions before the typed client sees them.
        var http = new HttpClient(new Infrastructure.Services.HttpMessageHandlers.ExceptionDelegatingHandler(handler)) { BaseAddress = new Uri("http://127.0.0.1:5100/") };
        // AddTypedHttpClients registers the controller interfaces as clients that use the
        // HttpClient registered here.
        var services = new ServiceCollection().AddSingleton(http).AddTypedHttpClients().BuildServiceProvider();
        var incidents = services.GetRequiredService<IProjectIncidentsController>();

        handler.Answer = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("[]") };
        var projectId = Guid.NewGuid();
        await incidents.GetIncidents(projectId, default);
        Assert.Equal(HttpMethod.Get, handler.Request!.Method); // [HttpGet]
        // The route is /api/v1/, then the controller name without its Controller suffix, then the
        // method name, with the Guid sent in the query.
        Assert.Equal($"/api/v1/ProjectIncidents/GetIncidents?projectId={projectId}", handler.Request.RequestUri!.PathAndQuery);

        handler.Answer = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"phase":1}""") };
        await incidents.PostUpdate(new() { IncidentId = projectId, Text = "On it" }, default);
        Assert.Equal(HttpMethod.Post, handler.Request!.Method);
        Assert.Equal("/api/v1/ProjectIncidents/PostUpdate", handler.Request.RequestUri!.PathAndQuery);
        // The request body is JSON with camel-case property names.
        Assert.Contains("\"text\":\"On it\"", handler.Body);

        handler.Answer = new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("""{"title":"No such project"}""") };
        // The title of a 400 answer becomes the KnownException message, and a 401 becomes
        // UnauthorizedException.
        var error = await Assert.ThrowsAsync<KnownException>(() => incidents.GetIncidents(projectId, default));
        Assert.Equal("No such project", error.Message);

        handler.Answer = new HttpResponseMessage(HttpStatusCode.Unauthorized);
        await Assert.ThrowsAsync<UnauthorizedException>(() => incidents.GetIncidents(projectId, default));
    }

    /// <summary>
    /// Keeps the last request and its body text and returns the current Answer for every call, so
    /// each step sets Answer before making its call.
    /// </summary>
    private class RecordingHandler : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;
        public HttpResponseMessage Answer = new(HttpStatusCode.OK);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read during the send, while the request content is still at hand.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return Answer;
        }
    }

    /// <summary>
    /// Keeps only the last feature set it was given.
    /// </summary>
    private class RecordingConsent : IBelemetryConsent
    {
        public BelemetryFeatures Features;

        public ValueTask SetAsync(BelemetryFeatures features)
        {
            Features = features;
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// In-memory IStorageService shared by these tests. A missing key reads as null, and IsPersistent
/// reports true for any key that was set, whatever persist was passed.
/// </summary>
public class MemoryStorage : IStorageService
{
    private readonly Dictionary<string, string?> items = [];

    public ValueTask<string?> GetItem(string key) => ValueTask.FromResult(items.GetValueOrDefault(key));

    public ValueTask<bool> IsPersistent(string key) => ValueTask.FromResult(items.ContainsKey(key));

    public ValueTask RemoveItem(string key)
    {
        items.Remove(key);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetItem(string key, string? value, bool persist = true)
    {
        items[key] = value;
        return ValueTask.CompletedTask;
    }
}
