using Bit.BlazorUI;

namespace Microsoft.Extensions.DependencyInjection;

public static class IBitBlazorUIServiceCollectionExtensions
{
    /// <summary>Registers the services of the extra components (the modal service).</summary>
    /// <param name="trySingleton">Registers them once for the app (one user, e.g. a hybrid app) instead of per circuit.</param>
    public static IServiceCollection AddBitBlazorUIExtrasServices(this IServiceCollection services, bool trySingleton = false)
    {
        if (trySingleton)
        {
            services.AddSingleton<BitModalService>();
        }
        else
        {
            services.AddScoped<BitModalService>();
        }

        return services;
    }
}
