using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;

namespace Bit.BevTools;

/// <summary>
/// The app's startup call for Bit.BevTools: registers BevToolsLoader, tries to
/// attach BevTools at startup unless BevToolsLoaderOptions.RegisterAtStartup
/// says no, and otherwise sets up framework instrumentation, early log
/// buffering, the component activator hook and the HTTP hook. Calling it again
/// neither registers nor loads twice.
/// </summary>
public static class BitBevToolsLoader
{
    /// <summary>
    /// Registers a BevToolsLoader and, where the app's own build carries
    /// BevTools, attaches to it at once. Where it does not, or where
    /// BevToolsLoaderOptions.RegisterAtStartup is false, BevTools is attached on
    /// demand (BevToolsLoader.OpenAsync).
    /// </summary>
    public static IServiceCollection AddBitBevToolsLoaderServices(this IServiceCollection services, Action<BevToolsLoaderOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A context already in the collection means this is a repeat call; it is found by its
        // instance registration.
        var existing = services.FirstOrDefault(d => d.ServiceType == typeof(BevToolsLoaderContext))?.ImplementationInstance as BevToolsLoaderContext;
        if (existing is not null)
        {
            // Nothing registers or loads a second time; further configuration is
            // applied to the existing options.
            configure?.Invoke(existing.Options);

            // Only a startup attachment re adds its services here, so a repeat call on a fresh
            // collection still gets them; TryAdd keeps it from doubling.
            if (existing.RegisteredAtStartup
                && existing.EntryPoint is { } attachedWith)
            {
                existing.TryAddServices(attachedWith, services, out _);
            }

            return services;
        }

        var options = new BevToolsLoaderOptions();
        configure?.Invoke(options);

        var context = new BevToolsLoaderContext(options, services);
        services.AddSingleton(context);
        // Scoped, so each circuit gets its own loader, attempt counter and attachment.
        services.TryAddScoped(sp => new BevToolsLoader(sp.GetRequiredService<BevToolsLoaderContext>(), sp, sp.GetRequiredService<Microsoft.JSInterop.IJSRuntime>()));

        if (options.RegisterAtStartup is false)
        {
            context.Deferred(attachNow: null, "BevToolsLoaderOptions.RegisterAtStartup was set to false.");
        }
        else if (context.TryLoadFromApp(out var appLoadFailure) is not { } startupEntryPoint)
        {
            context.Deferred(attachNow: null, appLoadFailure + " It is attached on demand instead.");
        }
        else if (context.TryAddServices(startupEntryPoint, services, out var attachFailure))
        {
            // Attached at startup: BevTools supplies its own hooks, so none of the loader's
            // instrumentation, activator or HTTP hooks below are added.
            context.Registered(startupEntryPoint, attachFailure);
            return services;
        }
        else
        {
            // The entry point loaded but its services could not be added; it is kept for attaching
            // later.
            context.Deferred(startupEntryPoint, attachFailure);
        }

        if (options.UseFrameworkInstrumentation)
        {
            // BevTools sees nothing of the framework without instrumentation: make sure the
            // framework's own activity and metric instrumentation is on.
            ComponentsMetricsServiceCollectionExtensions.AddComponentsTracing(services);
            // Both are needed: tracing gives the activities and metrics gives the meters the panel
            // shows.
            ComponentsMetricsServiceCollectionExtensions.AddComponentsMetrics(services);
        }

        StartAutoStartParts(services, context);

        // Wraps IComponentActivator over the whole interactive tree.
        BevToolsActivatorHook.Register(services);

        // BevTools' own HTTP is not the app's work: see BevToolsHooks.BevToolsHttpMessageHandlerBuilder.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHttpMessageHandlerBuilderFilter, BevToolsHttpHookFilter>());

        return services;
    }

    private static void StartAutoStartParts(IServiceCollection services, BevToolsLoaderContext context)
    {
        // Buffers the app's log entries from startup on, so BevTools can read
        // them once it is attached.
        if ((context.Options.AutoStart & BevToolsAutoStart.Logs) != 0)
        {
            var logs = context.StartAutoStartLogs();

            // TryAddEnumerable keeps a second call from adding a second provider of this type.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<Microsoft.Extensions.Logging.ILoggerProvider, BevToolsAutoStartLogProvider>(sp =>
            {
                // Done when the logging system first resolves providers, which is when the buffer
                // can first receive entries.
                logs.Resolve(sp);
                logs.ProviderCreated();
                return new BevToolsAutoStartLogProvider(logs);
            }));
        }
    }
}
