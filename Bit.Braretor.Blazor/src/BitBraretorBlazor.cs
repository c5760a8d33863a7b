using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.JSInterop;

namespace Bit.Braretor;

/// <summary>
/// Blazor / browser layer over the image pipeline: pixel interop, capability detection
/// and DI wiring.
/// </summary>
public static class BitBraretorBlazor
{
    /// <summary>Registers the browser image services.</summary>
    public static IServiceCollection AddBitBraretorServices(
        this IServiceCollection services,
        Action<BraretorOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        var options = new BraretorOptions();
        // If options are already registered, this configured instance is dropped by the
        // TryAddSingleton below.
        configure?.Invoke(options);

        // TryAdd throughout: a host that already supplies one of these (a precomputed capability
        // report, a custom processor factory / exporter) wins, and a front-to-back call order never
        // double-registers.
        services.TryAddSingleton(options);
        services.TryAddScoped<BraretorBrowserImageInterop>();
        services.TryAddScoped<BraretorBrowserCapabilityProvider>();
        services.TryAddScoped<IBraretorImageCapabilityProvider>(static sp => sp.GetRequiredService<BraretorBrowserCapabilityProvider>());
        services.TryAddScoped(sp => new BraretorImageProcessorFactory(
            sp.GetRequiredService<BraretorBrowserImageInterop>(),
            sp.GetRequiredService<IBraretorImageCapabilityProvider>(),
            sp.GetRequiredService<BraretorOptions>()));
        // MaxSourceBytes is read from the resolved options, so host-supplied options take effect
        // over the locally configured ones.
        services.TryAddScoped(sp => new BraretorImageLoader(
            sp.GetRequiredService<BraretorImageProcessorFactory>(),
            sp.GetRequiredService<BraretorBrowserImageInterop>(),
            sp.GetRequiredService<IBraretorImageCapabilityProvider>())
        {
            MaxSourceBytes = sp.GetRequiredService<BraretorOptions>().MaxSourceBytes,
        });
        services.TryAddScoped<BraretorImageExporter>();

        // Limits come from the unified options record (`BraretorOptions.Limits`).
        services.TryAddScoped(sp => new BraretorBrowserTextRasterizer(sp.GetRequiredService<BraretorBrowserImageInterop>(), 64)
        {
            Limits = sp.GetRequiredService<BraretorOptions>().Limits,
        });
        services.TryAddScoped<BraretorFontTextRasterizer>();
        return services;
    }

    /// <summary>
    /// Resolves the service provider a standalone editor component needs. An ambient container
    /// that already carries the <see cref="BraretorImageLoader"/> chain is returned as is; anything
    /// else gets its own container, built once per <see cref="IJSRuntime"/> instance and
    /// cache-keyed to it.
    /// </summary>
    internal static IServiceProvider GetEditorServices(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A resolvable loader means the host registered this chain, so its instances are reused
        // instead of duplicated.
        if (services.GetService<BraretorImageLoader>() is not null)
        {
            return services;
        }

        var runtime = services.GetRequiredService<IJSRuntime>();
        var options = services.GetService<BraretorOptions>();
        // One container per runtime, held only as long as that runtime object lives, since the
        // table keys are weak.
        return _ownServices.GetValue(runtime, js =>
        {
            // The ambient options, if any, are threaded into the own container so its limits
            // and settings match the host's.
            var own = new ServiceCollection()
                .AddSingleton(js);
            if (options is not null)
            {
                // Added before AddBitBraretorServices runs, so its TryAddSingleton keeps the host's
                // options instead of a fresh default instance.
                own.AddSingleton(options);
            }
            return AddBitBraretorServices(own)
                .BuildServiceProvider();
        });
    }

    private static readonly ConditionalWeakTable<IJSRuntime, IServiceProvider> _ownServices = new();
}
