using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// A component activation laid out as a timeline bar; <see cref="Depth"/> is its nesting level.
/// </summary>
internal sealed record BevToolsTimelineBar(long InstanceId, string Name, int Depth, double StartMs, double DurationMs);

/// <summary>
/// A component's render count and total render time.
/// </summary>
public sealed record BevToolsPrerenderComponent(string Name, int Renders, double TotalMs);

/// <summary>
/// Persists the session summary when prerendering ends and takes it back once interactive.
/// </summary>
internal static class BevToolsPrerenderHandoff
{
    public static IDisposable? RegisterWhilePrerendering(
        BevToolsSession session, IServiceProvider services, ComponentBase host, Microsoft.AspNetCore.Components.NavigationManager navigation)
    {
        // Nothing is registered unless values may be read in full and the service
        // exists.
        if (session.ValueAccess != BevToolsValueAccess.Full
            || services.GetService(typeof(PersistentComponentState)) is not PersistentComponentState state)
        {
            return null;
        }

        // Resolved once at registration, not when persisting.
        var renderMode = InteractiveRenderModeOf(host);

        try
        {
            Func<Task> persist = () =>
            {
                string? route = null;
                try
                {
                    // Read when prerendering ends, so this is the final URL, and it is redacted
                    // before storage.
                    route = session.Redactor.RedactUrl("/" + navigation.ToBaseRelativePath(navigation.Uri));
                }
                catch
                {
                    // a route outside the base URI stays null
                }

                // The key must match the one in TakeWhenInteractive.
                state.PersistAsJson("bit-bevtools:prerender", BevToolsPrerenderSummary.From(session, route, BevToolsRenderModes.Describe(renderMode)));
                return Task.CompletedTask;
            };

            // When a render mode is found, the summary is persisted for that mode. The caller
            // disposes the result to unregister.
            return renderMode is null ? state.RegisterOnPersisting(persist) : state.RegisterOnPersisting(persist, renderMode);
        }
        catch
        {
            // Any failure means no registration and a null result.
            return null;
        }
    }

    /// <summary>
    /// Takes the persisted prerender summary, once, when interactive.
    /// </summary>
    public static BevToolsPrerenderSummary? TakeWhenInteractive(IServiceProvider services)
    {
        try
        {
            // TryTakeFromJson removes the entry, so a later call returns null.
            return services.GetService(typeof(PersistentComponentState)) is PersistentComponentState state
                && state.TryTakeFromJson<BevToolsPrerenderSummary>("bit-bevtools:prerender", out var summary)
                    ? summary
                    : null;
        }
        catch
        {
            return null;
        }
    }

    private static IComponentRenderMode? InteractiveRenderModeOf(ComponentBase host)
    {
        // Walks up the parent chain to the nearest assigned render mode.
        var renderer = BevToolsBlazorReflection.ResolveRenderer(host, out _);
        if (renderer is null)
        {
            return null;
        }

        var state = BevToolsBlazorReflection.ResolveState(renderer, host);

        // Starts at the host itself. The 256-step cap bounds the walk if the chain never ends.
        for (var steps = 0; state is not null && steps < 256; state = state.ParentComponentState, steps++)
        {
            if (BevToolsBlazorReflection.AssignedRenderMode(renderer, state.Component) is { } mode)
            {
                return mode;
            }
        }

        return null;
    }
}
