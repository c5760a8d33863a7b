using Bit.Belemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Bit.BevTools;

#nullable enable

/// <summary>
/// Belemetry adapter for BevTools: exposes diagnostics captured in this app through the component picker, adds an
/// in-panel Belemetry tab, and keeps BevTools's own components out of Belemetry's diagnostics.
/// </summary>
public sealed class BevToolsBelemetryComponentContext : IBelemetryComponentContextProvider
{
    /// <summary>
    /// Scoped, so each circuit's provider resolves the BevToolsSession of its own scope.
    /// </summary>
    public BevToolsBelemetryComponentContext(IServiceProvider services)
    {
        _services = services;
    }

    private readonly IServiceProvider _services;

    /// <inheritdoc />
    public string Name => "BevTools";

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<BelemetryComponentInfo>> DescribeAsync(BelemetryComponentContextRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The session is optional: without BevTools services, or with a disabled or disposed
        // session, the answer is an empty list, not an error.
        var session = _services.GetService<BevToolsSession>();
        if (session is null || !session.IsEnabled || session.IsDisposed)
        {
            return ValueTask.FromResult((IReadOnlyList<BelemetryComponentInfo>)[]);
        }

        // refresh the session's component list so the answer covers what is on screen right now.
        session.Components.Refresh(render: true);
        var described = new List<BelemetryComponentInfo>();
        // A MaxComponents of zero or less still lets the first requested type through; types past
        // the limit are ignored, in request order.
        foreach (var typeName in request.ComponentTypes.Take(Math.Max(1, request.MaxComponents)))
        {
            var instances = Find(session, typeName);
            if (instances.Count == 0)
            {
                // no live instance in this scope: provide nothing for this type.
                continue;
            }

            // several instances of a type can be alive; the most recently rendered one is the actionable one.
            var record = instances.OrderByDescending(r => r.LastRenderTicks).First();
            described.Add(new BelemetryComponentInfo
            {
                Type = typeName,
                Ancestors = Ancestors(record),
                RenderCount = record.RenderCount,
                RenderMilliseconds = record.TotalRenderMs,
                Association = "provider",
                Source = Name,
            });
        }

        return ValueTask.FromResult((IReadOnlyList<BelemetryComponentInfo>)described);
    }

    /// <summary>
    /// Shared with the panel's component links, so both skip disposed instances and BevTools's own
    /// components the same way. Matching is ordinal on the full type name; a record whose type has
    /// no FullName never matches.
    /// </summary>
    internal static List<BevToolsComponentRecord> Find(BevToolsSession session, string typeName)
    {
        return session.Components.All
            .Where(r => !r.IsDisposed && !r.IsBevTools && string.Equals(r.Type.FullName, typeName, StringComparison.Ordinal))
            .ToList();
    }

    private static List<string> Ancestors(BevToolsComponentRecord record)
    {
        var ancestors = new List<string>();
        // The walk stops after 32 kept ancestors, which bounds the result on deep trees and on a
        // parent chain that loops back on itself.
        for (var current = record.Parent; current is not null && ancestors.Count < 32; current = current.Parent)
        {
            // BevTools components are skipped but the walk goes on through them to the app
            // components above.
            if (!current.IsBevTools)
            {
                ancestors.Add(current.Type.FullName ?? current.TypeName);
            }
        }

        // Collected from the parent upward; reversed so the list runs from the root down to the
        // direct parent, e.g. App, Layout, Page.
        ancestors.Reverse();
        return ancestors;
    }
}

/// <summary>Keeps BevTools's own components out of Belemetry's diagnostics.</summary>
internal sealed class BevToolsBelemetryComponentFilter : IBelemetryDiagnosticComponentFilter
{
    /// <summary>
    /// Registered as a singleton, so it holds no session; it resolves the current one on each call.
    /// </summary>
    public bool IsExcluded(string componentType)
    {
        if (BevToolsActivityObserver.IsBevToolsOwnComponent(componentType))
        {
            return true;
        }

        // components that only appear inside the BevTools panel are excluded as well.
        var session = BevToolsSessionResolver.Resolve();
        // With no resolvable session, only the type-name check above can exclude a component.
        return session is not null && session.Components.IsBevToolsOnlyType(BevToolsActivityObserver.TypeKey(componentType));
    }
}

/// <summary>Panel extension registration.</summary>
public sealed class BevToolsBelemetryExtension : IBevToolsExtension
{
    public const string PanelId = "belemetry";

    public string Name => "Belemetry production diagnostics";

    public void Configure(IBevToolsExtensionBuilder builder)
    {
        builder.AddPanel(new BevToolsPanelDescriptor(
            PanelId,
            "Support",
            typeof(BevToolsBelemetryPanel),
            60));
    }
}

/// <summary>
/// Registration entry points. <c>AddBitBevToolsBelemetry</c> registers the BevTools services and applies
/// <c>AddBelemetry</c> after the caller's own configuration.
/// </summary>
public static class BitBevToolsBelemetry
{
    /// <summary>
    /// The caller's configure runs first and AddBelemetry after it, so the panel and services are
    /// added whatever the caller set, and a caller who also called AddBelemetry gets no second
    /// extension.
    /// </summary>
    public static IServiceCollection AddBitBevToolsBelemetry(this IServiceCollection services, Action<BevToolsOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        BitBevTools.AddBitBevToolsServices(services, options =>
        {
            configure?.Invoke(options);
            AddBelemetry(options);
        });

        return services;
    }

    /// <summary>Adds the panel, the component-context provider and the component filter.</summary>
    public static BevToolsOptions AddBelemetry(this BevToolsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Guards against a duplicate panel when AddBelemetry is applied more than once.
        if (!options.Extensions.OfType<BevToolsBelemetryExtension>().Any())
        {
            options.Extensions.Add(new BevToolsBelemetryExtension());
        }

        // Unlike the extension, this registration is added on every call; TryAddEnumerable keeps
        // repeated runs from registering the same implementation twice.
        options.ServiceRegistrations.Add(static services =>
        {
            services.TryAddEnumerable(ServiceDescriptor.Scoped<IBelemetryComponentContextProvider, BevToolsBelemetryComponentContext>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IBelemetryDiagnosticComponentFilter, BevToolsBelemetryComponentFilter>());
        });

        return options;
    }
}
