/*
 * Builds dependency-injection containers for tests that look like a hosted Blazor Server app.
 * Services registers a named hosting environment, an optional IServer, a scoped JS runtime that
 * fails on every call, and logging. Session adds the BevTools registrations to a Development
 * container with Enabled forced on, then resolves a BevToolsSession from a new scope. Thrown
 * returns an exception that has really been thrown, so it carries a stack trace.
 */
using Bit.BevTools;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.JSInterop;

namespace Bit.BevTools.Tests;

/// <summary>Service collections shaped like a Blazor Server app's: an IServer (many users) and an environment.</summary>
internal static class TestHost
{
    public static ServiceCollection Services(string environment, bool server = true)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = environment, ApplicationName = "test" });
        // Passing server false leaves IServer unregistered, so a test can model a host that has no
        // web server.
        if (server)
            services.AddSingleton<IServer, NoServer>();
        services.AddScoped<IJSRuntime, NoJSRuntime>();
        services.AddLogging();
        return services;
    }

    /// <summary>A session of its own scope, BevTools switched on.</summary>
    public static BevToolsSession Session(Action<BevToolsOptions>? configure = null)
    {
        var services = Services(Environments.Development);
        // Enabled is set before the caller's configure runs, so a test can still switch it back
        // off.
        services.AddBitBevToolsServices(o => { o.Enabled = true; configure?.Invoke(o); });
        // The session is resolved from a child scope, so each call gets its own scoped instances,
        // including its own NoJSRuntime.
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<BevToolsSession>();
    }

    public static Exception Thrown(string message)
    {
        // Throwing and then catching fills in the stack trace, which an exception that is only
        // constructed does not have.
        try { throw new InvalidOperationException(message); }
        catch (Exception ex) { return ex; }
    }

    private sealed class NoServer : IServer
    {
        public IFeatureCollection Features { get; } = new FeatureCollection();
        public Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken) where TContext : notnull => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void Dispose() { }
    }

    private sealed class NoJSRuntime : IJSRuntime
    {
        /// <summary>
        /// Every interop call fails with JSException, which is what code under test would see with
        /// no browser attached.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => throw new JSException("no browser");
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => throw new JSException("no browser");
    }
}
