/*
 * Registers the four browser wrappers as scoped services, so each DI scope gets its own instances
 * with that scope's IJSRuntime.
 */
using Bit.Butil;

namespace Microsoft.Extensions.DependencyInjection;

public static class BitButilServiceCollectionExtensions
{
    public static IServiceCollection AddBitButilServices(this IServiceCollection services)
    {
        services.AddScoped<Clipboard>();
        services.AddScoped<History>();
        services.AddScoped<LocalStorage>();
        services.AddScoped<UserAgent>();

        return services;
    }
}
