using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// The app's *previous* `IComponentActivator`, kept as a service of its own so it can be wrapped.
/// </summary>
internal sealed class BevToolsInnerActivator(
    IComponentActivator activator
)
{
    public IComponentActivator Activator
    {
        get;
    } = activator;

    /// <summary>
    /// Moves the last non-keyed `IComponentActivator` registration aside, re-registered as a
    /// `BevToolsInnerActivator` with its instance, factory or type and its lifetime.
    /// </summary>
    internal static void MoveExisting(
        IServiceCollection services
    )
    {
        // Only the last registration is moved; with several, that is the one a non-enumerable
        // resolve returns, and any earlier ones stay registered as they are.
        var existing = services.LastOrDefault(d =>
            d.ServiceType == typeof(IComponentActivator) && !d.IsKeyedService);

        if (existing?.ImplementationInstance is IComponentActivator instance)
        {
            services.Remove(existing);
            // An instance registration is always kept as a singleton wrapper around that same
            // instance.
            services.Add(ServiceDescriptor.Singleton(new BevToolsInnerActivator(instance)));
            return;
        }

        if (existing?.ImplementationFactory is { } factory)
        {
            services.Remove(existing);
            services.Add(new ServiceDescriptor(typeof(BevToolsInnerActivator),
                sp => new BevToolsInnerActivator((IComponentActivator)factory(sp)),
                existing.Lifetime));
            return;
        }

        if (existing?.ImplementationType is { } type)
        {
            services.Remove(existing);
            // `ActivatorUtilities` builds the type from the container even though the type itself
            // is no longer registered.
            services.Add(new ServiceDescriptor(typeof(BevToolsInnerActivator),
                sp => new BevToolsInnerActivator((IComponentActivator)ActivatorUtilities.CreateInstance(sp, type)),
                existing.Lifetime));
        }
    }
}
