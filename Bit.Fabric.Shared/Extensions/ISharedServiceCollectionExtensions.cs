using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The services every project of the app (client or server) stands on.
/// </summary>
public static class ISharedServiceCollectionExtensions
{
    public static IServiceCollection AddSharedProjectServices(this IServiceCollection services, IConfiguration configuration)
    {
        // IStringLocalizer<AppStrings> reads Resources/AppStrings.resx.
        services.AddLocalization();

        services.AddAuthorizationCore(options =>
        {
            // The pages of a workspace need a selected tenant (the "t-id" claim of the access token).
            options.AddPolicy("TENANT_SELECTED", policy => policy.RequireClaim("t-id"));
            // Given for a short while after the user confirmed who they are (e.g. by a second factor).
            options.AddPolicy("ELEVATED_ACCESS", policy => policy.RequireClaim("elevated-access"));
            // Feature "1.4": managing every tenant (the global admin's), held as a "feat" claim of the access token.
            options.AddPolicy("1.4", policy => policy.RequireClaim("feat", "1.4"));
        });

        return services;
    }
}
