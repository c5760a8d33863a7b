using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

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
            && session.Components.Track(component, instrumented: true) is { } record)
        {
            if (component is ComponentBase timed)
                BevToolsBlazorReflection.TimeRenders(timed, record);
            // The renderer injects the component's services right after this returns: its IJSRuntime is swapped
            // for the tracking runtime once that is done, before the component's next turn on the dispatcher.
            if (!record.IsBevTools)
                SynchronizationContext.Current?.Post(_ => TrackJSRuntime(component, record), null);
        }
        return component;
    }

    private void TrackJSRuntime(IComponent component, BevToolsComponentRecord record)
    {
        // Components inside BevTools' own panel make its calls, not the app's.
        if (component is ComponentBase attached && BevToolsBlazorReflection.ResolveRenderer(attached, out _) is { } renderer)
        {
            for (var state = BevToolsBlazorReflection.ResolveState(renderer, component)?.ParentComponentState; state is not null; state = state.ParentComponentState)
            {
                if (BevToolsActivityObserver.IsBevToolsOwnComponent(state.Component.GetType().FullName ?? ""))
                    return;
            }
        }
        foreach (var property in BevToolsComponentMembers.Of(component.GetType()).Injects.Where(p => p.PropertyType == typeof(IJSRuntime)))
        {
            if (BevToolsComponentMembers.SafeGet(property, component) is IJSRuntime runtime)
                property.GetSetMethod(nonPublic: true)?.Invoke(component, [BevToolsTrackingJSRuntime.Create(runtime, session, record)]);
        }
    }

    /// <summary>Tracks a component that was created before BevTools attached.</summary>
    public void TrackExisting(IComponent component) => session.Components.Track(component, instrumented: false);
}
