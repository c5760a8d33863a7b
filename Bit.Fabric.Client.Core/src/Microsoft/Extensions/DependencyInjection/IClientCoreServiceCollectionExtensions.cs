/*
 * Registers the client-side services in the dependency injection container: the shared project
 * services first, then UI, JS-interop, auth, storage, telemetry, options and HTTP services, with
 * AddAutoInjection called last. One flag, true in development or under Blazor Hybrid, decides
 * whether BevTools registers at startup, whether Belemetry diagnostics are on, and whether
 * services that call JS get a BevTools-tracked IJSRuntime. The AddSessioned helpers give a service
 * one instance per app under Blazor Hybrid and one per scope elsewhere. Outgoing HTTP calls pass
 * through a chain of delegating handlers built by a scoped factory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Bit.BlazorUI;
using Bit.Butil;
using Bit.Brouter;
using Bit.Belemetry;
using Bit.BevTools;
using Bit.Fabric.Shared.Infrastructure.Services;
using Bit.Fabric.Client.Core;
using Bit.Fabric.Client.Core.Infrastructure;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
using Bit.Fabric.Client.Core.Infrastructure.Services.HttpMessageHandlers;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
using Bit.Fabric.Shared.Apis;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// This class is used to define the services used by any client side project.
/// </summary>
public static class IClientCoreServiceCollectionExtensions
{
    /// <summary>
    /// Adds the current project services used by the .NET dependency injection system
    /// </summary>
    /// <param name="services"></param>
    /// <returns>IServiceCollection</returns>
    public static IServiceCollection AddClientCoreProjectServices(this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSharedProjectServices(configuration);

        services.AddTransient<IPrerenderStateService, NoOpPrerenderStateService>();

        // For example, a production browser build gives false here: no BevTools at startup,
        // Belemetry diagnostics off, and the plain IJSRuntime for ThemeService, TimeZoneService
        // and BrowserStorageService.
        bool bevToolsAtStartup = AppEnvironment.IsDevelopment() || AppPlatform.IsBlazorHybrid;

        // ActivatorUtilities takes the runtime passed here for the constructor's IJSRuntime
        // parameter and resolves the other parameters from the provider.
        services.AddScoped(sp => ActivatorUtilities.CreateInstance<ThemeService>(sp, sp.GetAppJSRuntime(bevToolsAtStartup)));
        services.AddScoped<CultureService>();
        services.AddScoped(sp => ActivatorUtilities.CreateInstance<TimeZoneService>(sp, sp.GetAppJSRuntime(bevToolsAtStartup)));
        // Microsoft's lazy assembly loader for on-demand .NET component bundles.
        services.AddScoped<LazyAssemblyLoader>();

        services.AddBitBevToolsLoaderServices(options =>
        {
            options.RegisterAtStartup = bevToolsAtStartup;
            // The loader registers at startup only under the same flag, and its badge stays
            // hidden.
            options.ShowBadge = false;
        });

        Belemetry.AddBitBelemetryServices(services, options =>
        {
            options.Consent.Default = BelemetryFeatures.ModificationHistoryAndDiagnosticInformationPack;
            // Every install starts with the listed consent pack, while diagnostics follow the
            // BevTools flag.
            options.Diagnostics.Enabled = bevToolsAtStartup;
        });

        if (bevToolsAtStartup)
        {
            // Goes through the non-inlined helper below, so the BevTools Belemetry registration is
            // reached only when the flag is true.
            services.AddBevToolsBelemetry();
        }

        services.AddScoped<SignInModalService>();
        services.AddScoped<AccountSwitchService>();
        services.AddScoped<ImageEditorService>();

        services.AddScoped<IAuthTokenProvider, ClientSideAuthTokenProvider>();

        services.AddScoped<IExternalNavigationService, DefaultExternalNavigationService>();


        services.AddScoped<FileSaveService>();

        services.AddScoped<ConsentService>();
        services.AddScoped<HomeOnboardingService>();

        // This AppContext switch is process-wide, so it is already on before any component reads
        // it.
        AppContext.SetSwitch("Bit.Bonboarding.LazyLoad", isEnabled: true);

        // A configured absolute address is captured once and returned as is; a relative or missing
        // value fails TryCreate, and the fallback reads the scope's HttpClient.BaseAddress on each
        // GetAddress call.
        if (Uri.TryCreate(configuration.GetServerAddress(), UriKind.Absolute, out Uri? serverAddress))
        {
            services.AddScoped(sp => new AbsoluteServerAddressProvider
            {
                GetAddress = () => serverAddress
            });
        }
        else
        {
            services.AddScoped(sp => new AbsoluteServerAddressProvider
            {
                GetAddress = () => sp.GetRequiredService<HttpClient>().BaseAddress
            });
        }

        // Under Blazor Hybrid these become app-wide singletons, so their state is shared across
        // the whole app instead of per scope.
        services.AddSessioned<PubSubService>();
        services.AddSessioned<SnackBarService>();
        services.AddSessioned<ElevatedAccessService>();
        services.AddSessioned<AccountPinCipher>();
        services.AddSessioned<NotificationPreferenceService>();
        services.AddSessioned<ILocalHttpServer, NoOpLocalHttpServer>();
        services.AddSessioned<ITelemetryContext, AppTelemetryContext>();
        services.AddSessioned<ClientExceptionHandlerBase>();
        services.AddSessioned<IStorageService>(sp => ActivatorUtilities.CreateInstance<BrowserStorageService>(sp, sp.GetAppJSRuntime(bevToolsAtStartup)));
        services.AddSessioned<IPushNotificationService, WebPushNotificationService>();
        services.AddSessioned<AuthenticationStateProvider>(sp =>
        {
            // AuthManager is built with the provider, its auto-injected members are filled, and
            // OnInit runs before the instance is handed out as the AuthenticationStateProvider.
            var authManager = AutoInjector.Inject(ActivatorUtilities.CreateInstance<AuthManager>(sp), sp);

            authManager.OnInit();

            return authManager;
        });
        // Resolving through AuthenticationStateProvider gives both service types the same instance
        // per lifetime; the cast depends on the factory above returning an AuthManager.
        services.AddSessioned<AuthManager>(sp => (AuthManager)sp.GetRequiredService<AuthenticationStateProvider>());
        // ClientCoreSettings is the value of the options bound from the root configuration;
        // ClientCoreSettingsValidator checks it, and ValidateOnStart runs that check when the host
        // starts, not on first use.
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<ClientCoreSettings>>().Value);
        services.AddSingleton<IValidateOptions<ClientCoreSettings>, ClientCoreSettingsValidator>();
        services.AddOptions<ClientCoreSettings>()
            .Bind(configuration)
            .ValidateOnStart();

        services.AddBitButilServices();

        services.AddBitBrouterServices();

        // The Hybrid flag is passed on so the extras services can adapt to the hosting model.
        services.AddBitBlazorUIExtrasServices(AppPlatform.IsBlazorHybrid);
        AppThemePresets.RegisterSurfaces();

        services.AddScoped(serviceProvider =>
        {
            // The factory receives an optional transport handler; when none is given, a default is
            // created for the platform.
            return new HttpMessageHandlersChainFactory(transportHandler =>
            {
                if (transportHandler is null)
                {
                    // The browser gets HttpClientHandler; elsewhere SocketsHttpHandler allows
                    // extra HTTP/2 and HTTP/3 connections, recycles pooled connections after 15
                    // minutes, decompresses every supported encoding and limits TLS to 1.2 and
                    // 1.3.
                    transportHandler = AppPlatform.IsBrowser
                        ? new HttpClientHandler()
                        : new SocketsHttpHandler
                        {
                            EnableMultipleHttp2Connections = true,
                            EnableMultipleHttp3Connections = true,
                            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                            AutomaticDecompression = System.Net.DecompressionMethods.All,
                            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                            {
                                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                            }
                        };
                }

                // A request passes Logging, Cache, RequestHeaders, Auth, Retry and Exception in
                // that order before the transport, and the response returns in reverse; each
                // handler gets its other constructor arguments from the scope.
                return ActivatorUtilities.CreateInstance<LoggingDelegatingHandler>(serviceProvider,
                    ActivatorUtilities.CreateInstance<CacheDelegatingHandler>(serviceProvider,
                        ActivatorUtilities.CreateInstance<RequestHeadersDelegatingHandler>(serviceProvider,
                            ActivatorUtilities.CreateInstance<AuthDelegatingHandler>(serviceProvider,
                                ActivatorUtilities.CreateInstance<RetryDelegatingHandler>(serviceProvider,
                                    ActivatorUtilities.CreateInstance<ExceptionDelegatingHandler>(serviceProvider, transportHandler))))));
            });
        });
        services.AddTypedHttpClients();

        // SignalR reconnection for the hub connection uses this retry policy.
        services.AddScoped<IRetryPolicy, SignalRInfiniteRetryPolicy>();
        services.AddSessioned<AppHubConnection>();
        services.AddMemoryCache();
        // Every render root (the layout, the head outlet, the pages' sections) sees the auth state.
        services.AddCascadingAuthenticationState();

        // Fills the [AutoInject] members of the services above and of every component.
        services.AddAutoInjection();

        return services;
    }

    /// <summary>
    /// Kept out of inlining so the BevTools Belemetry types are reached only through the flagged
    /// call above.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddBevToolsBelemetry(this IServiceCollection services)
    {
        services.AddBitBevToolsBelemetry();
    }

    /// <summary>
    /// The scope's IJSRuntime for the app's services that call JS. With BevTools registered at
    /// startup it is wrapped with the scope's session, so their calls show in the panel's JS interop tab.
    /// </summary>
    private static IJSRuntime GetAppJSRuntime(this IServiceProvider sp, bool bevToolsAtStartup)
    {
        var jsRuntime = sp.GetRequiredService<IJSRuntime>();
        return bevToolsAtStartup ? jsRuntime.TrackedByBevTools(sp) : jsRuntime;
    }

    /// <summary>
    /// NoInlining keeps BevToolsSession in its own method, so it is reached only when
    /// bevToolsAtStartup is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IJSRuntime TrackedByBevTools(this IJSRuntime jsRuntime, IServiceProvider sp)
    {
        // When no BevToolsSession is registered in this provider, the untracked runtime comes back
        // unchanged.
        return sp.GetService<BevToolsSession>() is { } session ? jsRuntime.WithBevToolsTracking(session) : jsRuntime;
    }

    /// <summary>
    /// Under Blazor Hybrid the implementation is one app-wide singleton; otherwise each scope gets
    /// its own instance.
    /// </summary>
    internal static IServiceCollection AddSessioned<TService, TImplementation>(this IServiceCollection services) where TService : class where TImplementation : class, TService
    {
        return AppPlatform.IsBlazorHybrid
            ? services.AddSingleton<TService, TImplementation>()
            : services.AddScoped<TService, TImplementation>();
    }

    /// <summary>
    /// The factory runs once per app under Blazor Hybrid and once per scope elsewhere, so any setup
    /// it does repeats per scope only outside Hybrid.
    /// </summary>
    internal static IServiceCollection AddSessioned<TService>(this IServiceCollection services, Func<IServiceProvider, TService> implementationFactory) where TService : class
    {
        services.Add(AppPlatform.IsBlazorHybrid
            ? ServiceDescriptor.Singleton(implementationFactory)
            : ServiceDescriptor.Scoped(implementationFactory));

        return services;
    }

    /// <summary>
    /// The concrete type is registered as itself; the attribute keeps its public constructors when
    /// trimming, so the container can still create it.
    /// </summary>
    internal static void AddSessioned<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TService>(this IServiceCollection services) where TService : class
    {
        if (AppPlatform.IsBlazorHybrid)
        {
            services.AddSingleton<TService, TService>();
        }
        else
        {
            services.AddScoped<TService, TService>();
        }
    }
}
