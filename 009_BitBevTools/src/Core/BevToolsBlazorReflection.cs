using System.Collections;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BevTools;

/// <summary>
/// Reads what the framework keeps private: the renderer behind a component, its component states, its
/// activator. Every read fails soft (null or false) when a framework version names things otherwise.
/// </summary>
internal static class BevToolsBlazorReflection
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    private static readonly FieldInfo? RenderHandleField = typeof(ComponentBase).GetField("_renderHandle", Private);
    private static readonly FieldInfo? HandleRendererField = typeof(RenderHandle).GetField("_renderer", Private);
    private static readonly FieldInfo? HandleComponentIdField = typeof(RenderHandle).GetField("_componentId", Private);
    private static readonly FieldInfo? StatesField = typeof(Renderer).GetField("_componentStateById", Private);
    private static readonly FieldInfo? FactoryField = typeof(Renderer).GetField("_componentFactory", Private);
    private static readonly FieldInfo? DisposedField = typeof(Renderer).GetField("_rendererIsDisposed", Private) ?? typeof(Renderer).GetField("_disposed", Private);
    private static readonly PropertyInfo? CurrentTreeProperty = typeof(ComponentState).GetProperty("CurrentRenderTree", Private | BindingFlags.Public);

    /// <summary>The renderer <paramref name="component"/> is attached to, and its id there.</summary>
    public static Renderer? ResolveRenderer(ComponentBase component, out int componentId)
    {
        componentId = -1;
        try
        {
            if (RenderHandleField?.GetValue(component) is not RenderHandle handle)
                return null;
            componentId = HandleComponentIdField?.GetValue(handle) is int id ? id : -1;
            return HandleRendererField?.GetValue(handle) as Renderer;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The renderer's live component states, or null when they cannot be read.</summary>
    public static ComponentState[]? ComponentStates(Renderer renderer)
    {
        try
        {
            if (StatesField?.GetValue(renderer) is not IDictionary states)
                return null;
            lock (states)
                return [.. states.Values.OfType<ComponentState>()];
        }
        catch
        {
            // The dictionary changed while it was read: the next refresh reads it again.
            return null;
        }
    }

    public static ComponentState? ResolveState(Renderer renderer, IComponent component)
        => ComponentStates(renderer)?.FirstOrDefault(s => ReferenceEquals(s.Component, component));

    /// <summary>The render tree builder holding the component's current frames; it changes with each render.</summary>
    public static object? CurrentTree(ComponentState state)
    {
        try
        {
            return CurrentTreeProperty?.GetValue(state);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Replaces the renderer's component activator with what <paramref name="wrap"/> makes of it (null keeps it).</summary>
    public static bool TryWrapComponentActivator(Renderer renderer, Func<IComponentActivator, IComponentActivator?> wrap)
    {
        try
        {
            var factory = FactoryField?.GetValue(renderer);
            var field = factory?.GetType().GetField("_componentActivator", Private);
            if (field?.GetValue(factory) is not IComponentActivator current)
                return false;
            if (wrap(current) is { } wrapped)
                field.SetValue(factory, wrapped);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsRendererDisposed(Renderer renderer)
    {
        try
        {
            return DisposedField?.GetValue(renderer) is true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The .NET object references the JS runtime hands out, by id.</summary>
    public static IDictionary TrackedDotNetObjectReferences(object? jsRuntime)
    {
        for (var type = jsRuntime?.GetType(); type is not null; type = type.BaseType)
        {
            if (type.GetField("_trackedRefsById", Private)?.GetValue(jsRuntime) is IDictionary table)
                return table;
        }
        return new Hashtable();
    }
}
