using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: Bit.BevTools.BevToolsEntryPoint(typeof(Bit.BevTools.BevToolsLoaderEntryPoint))]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Bit.BevTools.Belemetry")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Bit.BevTools.Tests")]

namespace Bit.BevTools;

/// <summary>Registers BevTools in an app's services.</summary>
public static class BitBevTools
{
    /// <summary>
    /// Registers the options, the registry, one session per scope, the component activator hook, the
    /// logger provider and the HTTP recorder. Calling it again applies <paramref name="configure"/> to the
    /// options already registered and registers nothing twice.
    /// </summary>
    public static IServiceCollection AddBitBevToolsServices(this IServiceCollection services, Action<BevToolsOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        if (services.FirstOrDefault(d => d.ServiceType == typeof(BevToolsOptions))?.ImplementationInstance is BevToolsOptions existing)
        {
            configure?.Invoke(existing);
            ApplyRegistrations(services, existing);
            return services;
        }

        var options = new BevToolsOptions();
        configure?.Invoke(options);
        var (enabled, reason) = ResolveEnabled(services, options);
        options.ResolvedEnabled = enabled;
        services.AddSingleton(options);
        services.TryAddSingleton(sp => new BevToolsRegistry(options, options.ResolvedEnabled, reason, BevToolsRegistry.CreateGraph(services)));
        services.TryAddScoped(sp => new BevToolsSession(sp, options, sp.GetRequiredService<BevToolsRegistry>()));
        if (enabled)
        {
            if (options.UseFrameworkInstrumentation)
            {
                // The framework's component activities and meters are what the timeline's UI events
                // and the lifecycle timings are read from.
                Microsoft.AspNetCore.Components.Infrastructure.ComponentsMetricsServiceCollectionExtensions.AddComponentsTracing(services);
                Microsoft.AspNetCore.Components.Infrastructure.ComponentsMetricsServiceCollectionExtensions.AddComponentsMetrics(services);
            }
            BevToolsActivatorHook.Register(services);
            services.TryAddEnumerable(ServiceDescriptor.Scoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, BevToolsCircuitHandler>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, BevToolsLoggerProvider>(sp => new BevToolsLoggerProvider(sp.GetRequiredService<BevToolsRegistry>())));
            if (options.TrackHttp)
                BevToolsHooks.Http = BevToolsHttpRecorder.Instance;
            services.TryAddEnumerable(ServiceDescriptor.Singleton<Microsoft.Extensions.Http.IHttpMessageHandlerBuilderFilter, BevToolsHttpFilter>());
        }

        ApplyRegistrations(services, options);
        return services;
    }

    private static void ApplyRegistrations(IServiceCollection services, BevToolsOptions options)
    {
        foreach (var registration in options.ServiceRegistrations)
            registration(services);
    }

    /// <summary>
    /// Whether BevTools runs in this app and why: an explicit <see cref="BevToolsOptions.Enabled"/> wins;
    /// otherwise it runs in the Development environment only.
    /// </summary>
    public static (bool Enabled, string Reason) ResolveEnabled(IServiceCollection services, BevToolsOptions options)
    {
        if (options.Enabled is bool stated)
            return (stated, $"BevToolsOptions.Enabled is {stated.ToString().ToLowerInvariant()}.");

        var environment = services.FirstOrDefault(d => d.ServiceType == typeof(IHostEnvironment))?.ImplementationInstance as IHostEnvironment;
        return environment?.IsDevelopment() == true
            ? (true, "IHostEnvironment reports 'Development'.")
            : (false, $"IHostEnvironment reports '{environment?.EnvironmentName ?? "nothing"}': set BevToolsOptions.Enabled to run BevTools outside Development.");
    }
}
