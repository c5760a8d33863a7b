using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>Creates the app's components (through the activator it wraps) and starts tracking each one.</summary>
internal sealed class BevToolsComponentActivator(IServiceProvider services, BevToolsSession session, BevToolsOptions options, BevToolsInnerActivator? inner) : IComponentActivator
{
    public IComponent CreateInstance([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type componentType)
    {
        var component = inner is not null
            ? inner.Activator.CreateInstance(componentType)
            : BevToolsActivatorHook.CreateDefault(services, componentType);
        if (session.IsEnabled && !options.IgnoreComponentPredicates.Any(p => p(componentType))
            && session.Components.Track(component, instrumented: true) is { } record && component is ComponentBase timed)
            BevToolsBlazorReflection.TimeRenders(timed, record);
        return component;
    }

    /// <summary>Tracks a component that was created before BevTools attached.</summary>
    public void TrackExisting(IComponent component) => session.Components.Track(component, instrumented: false);
}
