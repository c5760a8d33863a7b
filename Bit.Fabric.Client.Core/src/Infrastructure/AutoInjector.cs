using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Bit.Fabric.Shared.Infrastructure.Attributes;

namespace Bit.Fabric.Client.Core.Infrastructure;

/// <summary>
/// Fills the fields and properties marked with <see cref="AutoInjectAttribute"/> from a service
/// provider: of components through <see cref="AutoInjectComponentActivator"/>, of services through
/// <see cref="AddAutoInjection"/> or a call of <see cref="Inject"/>.
/// </summary>
public static class AutoInjector
{
    private static readonly ConcurrentDictionary<Type, (Type Type, Action<object, object?> Set)[]> members = new();

    /// <summary>
    /// The marked members of the type and of its bases, private ones included.
    /// </summary>
    public static (Type Type, Action<object, object?> Set)[] MembersOf(Type type) => members.GetOrAdd(type, static type =>
    {
        var found = new List<(Type, Action<object, object?>)>();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var current = type; current is not null && current != typeof(object); current = current.BaseType)
        {
            foreach (var field in current.GetFields(flags).Where(f => f.IsDefined(typeof(AutoInjectAttribute))))
            {
                found.Add((field.FieldType, field.SetValue));
            }
            foreach (var property in current.GetProperties(flags).Where(p => p.IsDefined(typeof(AutoInjectAttribute)) && p.CanWrite))
            {
                found.Add((property.PropertyType, property.SetValue));
            }
        }
        return [.. found];
    });

    /// <summary>
    /// A member whose service is not registered fails here, as a missing [Inject] service does.
    /// </summary>
    public static T Inject<T>(T target, IServiceProvider services) where T : notnull
    {
        foreach (var (serviceType, set) in MembersOf(target.GetType()))
        {
            set(target, services.GetRequiredService(serviceType));
        }
        return target;
    }

    /// <summary>
    /// Makes every registration whose implementation has marked members inject them right after the
    /// container creates the instance. Call it after the registrations it should cover.
    /// </summary>
    public static IServiceCollection AddAutoInjection(this IServiceCollection services)
    {
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            if (descriptor.IsKeyedService)
                continue;

            if (descriptor.ImplementationType is { } implementationType && MembersOf(implementationType).Length > 0)
            {
                services[i] = ServiceDescriptor.Describe(descriptor.ServiceType,
                    sp => Inject(ActivatorUtilities.CreateInstance(sp, implementationType), sp), descriptor.Lifetime);
            }
            else if (descriptor.ImplementationFactory is { } factory && descriptor.ServiceType.Assembly == typeof(AutoInjector).Assembly)
            {
                services[i] = ServiceDescriptor.Describe(descriptor.ServiceType, sp => Inject(factory(sp), sp), descriptor.Lifetime);
            }
        }

        // Components are created by the renderer, whose activator is taken from the scope.
        services.AddScoped<IComponentActivator, AutoInjectComponentActivator>();

        return services;
    }
}

/// <summary>
/// Creates components as the framework does, then fills their <see cref="AutoInjectAttribute"/>
/// members from the renderer's scope.
/// </summary>
public class AutoInjectComponentActivator(IServiceProvider services) : IComponentActivator
{
    public IComponent CreateInstance(Type componentType)
    {
        var component = (IComponent)ActivatorUtilities.CreateInstance(services, componentType);
        return AutoInjector.Inject(component, services);
    }
}
