using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace Bit.Belemetry;

/// <summary>
/// Registration entry point: options, the shared pipeline, the logger provider, the hosted start
/// and stop, and per session (scope) the browser bridge, diagnostics and consent.
/// </summary>
public static class Belemetry
{
    public static IServiceCollection AddBitBelemetryServices(this IServiceCollection services, Action<BelemetryOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddOptions<BelemetryOptions>();
        if (configure is not null) services.Configure(configure);

        // A web host registers its environment before the app's services, so its presence tells a
        // server from a hybrid or WebAssembly host.
        services.TryAddSingleton(new BelemetryHostDetection(
            services.Any(d => d.ServiceType.FullName == "Microsoft.AspNetCore.Hosting.IWebHostEnvironment")));
        services.TryAddSingleton(sp => new BelemetrySettings(sp.GetRequiredService<IOptions<BelemetryOptions>>().Value,
            sp.GetRequiredService<BelemetryHostDetection>(), OperatingSystem.IsBrowser()));
        services.TryAddSingleton(sp => new BelemetryConsentState(
            sp.GetRequiredService<BelemetrySettings>().Options.Consent.Default, decided: false));
        services.TryAddSingleton<BelemetryPipeline>();
        services.TryAddSingleton<BelemetryBrowserBridgeRegistry>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, BelemetryLoggerProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, BelemetryHostedService>());

        services.TryAddScoped(sp => new BelemetryJsBridge(sp.GetRequiredService<BelemetrySettings>(),
            sp.GetRequiredService<BelemetryPipeline>(), sp.GetRequiredService<BelemetryConsentState>(),
            sp.GetRequiredService<BelemetryBrowserBridgeRegistry>(), sp.GetService<IJSRuntime>()));
        services.TryAddScoped<BelemetryDiagnosticsService>();
        services.TryAddScoped<IBelemetryDiagnostics>(sp => sp.GetRequiredService<BelemetryDiagnosticsService>());
        services.TryAddScoped<BelemetryConsentService>();
        services.TryAddScoped<IBelemetry>(sp => sp.GetRequiredService<BelemetryConsentService>());
        services.TryAddScoped<IBelemetryConsent>(sp => sp.GetRequiredService<BelemetryConsentService>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<CircuitHandler, BelemetryCircuitHandler>());
        return services;
    }
}

/// <summary>Starts the pipeline with the host and flushes and stops it with the host.</summary>
internal sealed class BelemetryHostedService(BelemetryPipeline pipeline, IEnumerable<ILoggerProvider> providers) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Resolving the providers creates Belemetry's, which hooks the logs in; Start is idempotent.
        _ = providers.OfType<BelemetryLoggerProvider>().FirstOrDefault();
        pipeline.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => pipeline.DisposeAsync().AsTask();
}

/// <summary>
/// Per circuit: takes the circuit's diagnostics recorder on its synchronization context and starts
/// the page's script once the connection is up.
/// </summary>
internal sealed class BelemetryCircuitHandler(BelemetryDiagnosticsService diagnostics, BelemetryJsBridge bridge) : CircuitHandler
{
    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        diagnostics.Attach();
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // Not awaited: the script's start takes several round trips the circuit need not wait for.
        _ = bridge.StartAsync().AsTask();
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        diagnostics.Dispose();
        return Task.CompletedTask;
    }
}
