namespace Microsoft.Extensions.DependencyInjection;

public static class BitBrouterServiceCollectionExtensions
{
    /// <summary>
    /// The router needs only the framework's NavigationManager and navigation interception, which
    /// every Blazor host registers; nothing is added here.
    /// </summary>
    public static IServiceCollection AddBitBrouterServices(this IServiceCollection services)
    {
        return services;
    }
}
