/*
 * Registers the onboarding services: options, the system clock, and scoped registries, interop,
 * store, localizer and service. TryAdd keeps any earlier registration, so an application can
 * register its own store or localizer before calling this.
 */
using Bit.Bonboarding;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

public static class BonboardingServiceCollectionExtensions
{
    /// <summary>
    /// Registers the onboarding services, one set per scope (per circuit in Blazor Server).
    /// </summary>
    public static IServiceCollection AddBitBonboardingServices(this IServiceCollection services, Action<BonboardingOptions>? configure = null)
    {
        // Makes BonboardingOptions resolvable even when no configure delegate is given.
        services.AddOptions<BonboardingOptions>();
        if (configure is not null)
        {
            services.Configure(configure);
        }

        services.TryAddSingleton(TimeProvider.System);
        services.TryAddScoped<BonboardingGuidanceRegistry>();
        services.TryAddScoped<BonboardingHostRegistry>();
        services.TryAddScoped<IBonboardingInterop, BonboardingInterop>();
        services.TryAddScoped<IBonboardingStore, BonboardingBrowserStore>();
        services.TryAddScoped<IBonboardingLocalizer, BonboardingDefaultLocalizer>();
        services.TryAddScoped<IBonboardingService, BonboardingService>();

        return services;
    }
}
