using Bit.Fabric.Client.Core.Infrastructure.Services;

namespace Bit.Fabric.Shared.Apis;

public static class AppControllerServiceCollectionExtensions
{
    /// <summary>
    /// Registers a proxy (<see cref="AppControllerProxy"/>) over the scope's HttpClient for each
    /// controller interface of the shared assembly.
    /// </summary>
    public static IServiceCollection AddTypedHttpClients(this IServiceCollection services)
    {
        foreach (var controllerType in typeof(IAppController).Assembly.GetTypes()
            .Where(t => t.IsInterface && t != typeof(IAppController) && typeof(IAppController).IsAssignableFrom(t)))
        {
            services.AddScoped(controllerType, sp => AppControllerProxy.Create(controllerType, sp.GetRequiredService<HttpClient>()));
        }

        return services;
    }
}
