/*
 * Runs the receiver web app on a port the OS assigns and builds a separate service provider for
 * the app under test, with Belemetry registered against that port. StartAsync starts the receiver
 * first, reads its bound address, builds the app and then starts each of the app's hosted services
 * itself, because no generic host runs them. Tests log through Logger, read what the receiver
 * recorded with ReceivedAsync and make the receiver fail requests with FailNextAsync. Disposal
 * releases the app, the receiver and the client.
 */
using System.Text.Json;
using Bit.Belemetry.Receivers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Bit.Belemetry.Tests;

/// <summary>The stand-in receiver on a free 127.0.0.1 port, and an app registered the way 015 does it.</summary>
internal sealed class Harness : IAsyncDisposable
{
    private readonly WebApplication _receiver;
    private readonly HttpClient _http = new();
    public ServiceProvider Services { get; }
    public string Url { get; }

    private Harness(WebApplication receiver, string url, Action<BelemetryOptions, string> configure)
    {
        _receiver = receiver;
        Url = url;
        var services = new ServiceCollection().AddLogging();
        Belemetry.AddBitBelemetryServices(services, o =>
        {
            // These defaults keep tests isolated and quick: no environment variables, no disk
            // store, a 50 ms flush, no duplicate window for errors and full consent.
            o.UseEnvironmentVariables = false;
            o.Persistence.Enabled = false;
            o.Batch.FlushInterval = TimeSpan.FromMilliseconds(50);
            o.Errors.DuplicateWindow = TimeSpan.Zero;
            o.Consent.Default = BelemetryFeatures.All;
            // The test's own settings run last, so they override any of the defaults above.
            configure(o, url);
        });
        Services = services.BuildServiceProvider();
    }

    public static async Task<Harness> StartAsync(Action<BelemetryOptions, string> configure)
    {
        // Port 0 makes the OS pick a free port, so parallel tests don't clash; the real address is
        // read once the server has started.
        var receiver = ReceiverApp.Build(["--Receivers:Port=0"]);
        await receiver.StartAsync();
        var url = receiver.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var harness = new Harness(receiver, url, configure);
        // The provider is built directly and not inside a host, so nothing else starts its hosted
        // services.
        foreach (var hosted in harness.Services.GetServices<IHostedService>()) await hosted.StartAsync(default);
        return harness;
    }

    public ILogger Logger => Services.GetRequiredService<ILoggerFactory>().CreateLogger("App.Tests");

    /// <summary>
    /// Polls /received every 50 ms until the entries of the given kind add up to atLeast items, or
    /// until timeoutMs passes. On timeout it returns what it found, possibly an empty list, and
    /// does not throw. An entry with items 0 still counts as 1, so two entries with items 0 and 3
    /// add up to 4.
    /// </summary>
    public async Task<List<JsonElement>> ReceivedAsync(string kind, int atLeast = 1, int timeoutMs = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        List<JsonElement> found;
        do
        {
            using var document = JsonDocument.Parse(await _http.GetStringAsync(Url + "/received"));
            // Clone is needed because the JsonDocument is disposed at the end of each pass, and
            // the returned elements must outlive it.
            found = document.RootElement.EnumerateArray().Where(r => r.GetProperty("kind").GetString() == kind).Select(r => r.Clone()).ToList();
            if (found.Sum(r => Math.Max(1, r.GetProperty("items").GetInt32())) >= atLeast) return found;
            await Task.Delay(50);
        } while (DateTime.UtcNow < until);
        return found;
    }

    /// <summary>
    /// Asks the receiver to fail its next count requests, which lets tests reach the retry and
    /// persistence paths.
    /// </summary>
    public Task FailNextAsync(int count) => _http.PostAsync($"{Url}/fail?count={count}", null);

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _receiver.DisposeAsync();
        _http.Dispose();
    }
}
