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
    private static readonly FieldInfo? NextTreeField = typeof(ComponentState).GetField("_nextRenderTree", Private);
    private static readonly FieldInfo? BatchBuilderField = typeof(Renderer).GetField("_batchBuilder", Private);
    private static readonly FieldInfo? InitializedField = typeof(ComponentBase).GetField("_initialized", Private);
    private static readonly FieldInfo? AfterRenderField = typeof(ComponentBase).GetField("_hasCalledOnAfterRender", Private);
    private static readonly PropertyInfo? AssignedRenderModeProperty = typeof(ComponentBase).GetProperty("AssignedRenderMode", Private | BindingFlags.Public);
    private static readonly FieldInfo? RenderFragmentField = typeof(ComponentBase).GetField("_renderFragment", Private);

    /// <summary>Whether a component's current render tree can be read on this framework version.</summary>
    public static bool CanReadRenderTree => CurrentTreeProperty is not null;

    /// <summary>Whether the renderer's component states, and through them parents, can be read.</summary>
    public static bool CanResolveHierarchy => StatesField is not null;

    /// <summary>ComponentBase's "OnInitialized ran" flag, or null when the field is not there.</summary>
    public static readonly Func<ComponentBase, bool>? GetInitialized = InitializedField is null ? null : component => InitializedField.GetValue(component) is true;

    /// <summary>ComponentBase's "a render is queued" flag.</summary>
    public static readonly FieldInfo? HasPendingQueuedRenderField = typeof(ComponentBase).GetField("_hasPendingQueuedRender", Private);

    public static bool? HasCalledOnAfterRender(ComponentBase component) => AfterRenderField?.GetValue(component) as bool?;

    /// <summary>
    /// Times each render of <paramref name="component"/>: the render fragment it hands the renderer is replaced by
    /// one that measures the original.
    /// </summary>
    public static void TimeRenders(ComponentBase component, BevToolsComponentRecord record)
    {
        if (RenderFragmentField?.GetValue(component) is not RenderFragment render)
            return;
        RenderFragmentField.SetValue(component, (RenderFragment)(builder =>
        {
            var started = BevToolsComponentRecord.Now;
            try
            {
                render(builder);
            }
            finally
            {
                record.NoteRenderTime(started, BevToolsComponentRecord.Now);
            }
        }));
    }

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

    /// <summary>The component's current frames, in place (no copy), or null when they cannot be read.</summary>
    public static ArrayRange<RenderTreeFrame>? CurrentFramesInPlace(ComponentState state)
        => CurrentTree(state) is RenderTreeBuilder builder ? builder.GetFrames() : null;

    /// <summary>A copy of the component's current frames.</summary>
    public static RenderTreeFrame[]? CurrentFrames(ComponentState state)
        => CurrentFramesInPlace(state) is { } range ? range.Array.AsSpan(0, range.Count).ToArray() : null;

    /// <summary>The frame arrays a component state holds (its current and next render trees), whole.</summary>
    public static IEnumerable<RenderTreeFrame[]> FrameBuffers(ComponentState state)
    {
        if (CurrentTree(state) is RenderTreeBuilder current)
            yield return current.GetFrames().Array;
        RenderTreeBuilder? next = null;
        try
        {
            next = NextTreeField?.GetValue(state) as RenderTreeBuilder;
        }
        catch
        {
        }
        if (next is not null)
            yield return next.GetFrames().Array;
    }

    /// <summary>The renderer's buffer of reference frames (the frames a batch sends along), whole.</summary>
    public static RenderTreeFrame[]? BatchReferenceFrames(Renderer renderer)
    {
        try
        {
            var builder = BatchBuilderField?.GetValue(renderer);
            var buffer = builder?.GetType().GetProperty("ReferenceFramesBuffer", Private | BindingFlags.Public)?.GetValue(builder);
            return buffer?.GetType().GetProperty("Buffer", Private | BindingFlags.Public)?.GetValue(buffer) as RenderTreeFrame[];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The delegate inside an EventCallback or EventCallback&lt;T&gt;, or null.</summary>
    public static Delegate? EventCallbackDelegate(object? callback)
    {
        if (callback is null)
            return null;
        var type = callback.GetType();
        if (type != typeof(EventCallback) && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventCallback<>)))
            return null;
        return type.GetField("Delegate", Private | BindingFlags.Public)?.GetValue(callback) as Delegate;
    }

    /// <summary>
    /// The app's setter behind a delegate the framework made for <c>@bind</c> (a binder closure holding it), or null
    /// when <paramref name="handler"/> is no such delegate.
    /// </summary>
    public static Delegate? BindSetter(Delegate handler)
    {
        var target = handler.Target;
        var closure = target?.GetType();
        if (closure is null || !(closure.DeclaringType?.Namespace ?? closure.Namespace ?? "").StartsWith("Microsoft.AspNetCore.Components", StringComparison.Ordinal))
            return null;
        return closure.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType))
            .Select(f => f.GetValue(target) as Delegate)
            .FirstOrDefault(d => d is not null && d.Method.DeclaringType?.Namespace?.StartsWith("Microsoft.AspNetCore.Components", StringComparison.Ordinal) != true);
    }

    /// <summary>The render mode the component was given (by its parent's @rendermode or its own attribute), or null.</summary>
    public static IComponentRenderMode? AssignedRenderMode(Renderer renderer, IComponent component)
    {
        try
        {
            return component is ComponentBase baseComponent ? AssignedRenderModeProperty?.GetValue(baseComponent) as IComponentRenderMode : null;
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
