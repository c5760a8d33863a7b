using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;

namespace Bit.BevTools;

/// <summary>
/// Reads a component's event-handler bindings from the renderer's <b>render tree</b> —
/// the markup the component rendered, with its event attributes wired up to delegates.
/// </summary>
/// <remarks>
/// Reads the renderer's <i>current</i> render tree. It never constructs or renders a
/// component, so a stateful one is not disturbed.
/// </remarks>
internal static class BevToolsComponentWiringReader
{
    /// <summary>
    /// The most bindings that are listed; the total still counts all of them.
    /// </summary>
    private const int MaxBindings = 200;

    /// <summary>Reads the wiring of <paramref name="record"/>'s current markup.</summary>
    /// <remarks><paramref name="childByComponentId"/> resolves a child component's
    /// render-tree id to its record.</remarks>
    public static BevToolsComponentWiring Read(
        BevToolsComponentRecord record,
        Func<int, BevToolsComponentRecord?> childByComponentId)
    {
        if (!BevToolsBlazorReflection.CanReadRenderTree)
        {
            return BevToolsComponentWiring.NotReadable(
                "The renderer's render tree could not be accessed on this framework version.");
        }

        var renderer = record.Renderer;
        var instance = record.Component;
        // Either reference missing means the component never rendered or was torn down; the
        // record's IsDisposed flag picks which message is shown.
        if (renderer is null || instance is null)
        {
            return BevToolsComponentWiring.NotReadable(
                record.IsDisposed ? "The component was disposed." : "The component has not rendered yet.");
        }

        var state = BevToolsBlazorReflection.ResolveState(renderer, instance);
        // Frames come only from the renderer's existing state for this instance; a null state or
        // null frames means nothing is readable.
        var frames = state is null ? null : BevToolsBlazorReflection.CurrentFrames(state);
        if (frames is null)
        {
            return BevToolsComponentWiring.NotReadable(
                "The renderer does not hold a render tree for this component "
                + "(not rendered yet, or disposed).");
        }

        var bindings = new List<BevToolsEventBinding>();
        var total = 0;

        // An attribute belongs to the element or component frame just before it.
        // Anything else breaks the walk.
        var owner = -1;
        for (var index = 0; index < frames.Length; index++)
        {
            ref readonly var frame = ref frames[index];
            switch (frame.FrameType)
            {
                case RenderTreeFrameType.Element or RenderTreeFrameType.Component:
                    owner = index;
                    continue;
                // An attribute counts only while a preceding element or component frame is still
                // open; owner is -1 after any other frame type, so stray attributes are skipped.
                case RenderTreeFrameType.Attribute when owner >= 0:
                    break;
                default:
                    // Text, markup, region and other frames end the attribute run, so later
                    // attributes cannot be credited to an earlier element.
                    owner = -1;
                    continue;
            }
            ref readonly var element = ref frames[owner];

            var binding = element.FrameType == RenderTreeFrameType.Element
                ? ElementBinding(frames, owner, frame)
                : ChildBinding(element, frame, childByComponentId);
            if (binding is null)
            {
                continue;
            }

            // Counted before the cap check, so with 250 handlers the list holds 200 and total
            // reports 250.
            total++;

            // Scan the whole tree — `total` stays the true count; only the list caps.
            if (bindings.Count < MaxBindings)
            {
                bindings.Add(binding);
            }
        }

        return new BevToolsComponentWiring(bindings, total, null);
    }

    // ---- classification ------------------------------------------------------------

    /// <summary>The binding an event attribute on a real element is.</summary>
    /// <returns><see langword="null"/> when the attribute is not an event handler.</returns>
    private static BevToolsEventBinding? ElementBinding(
        RenderTreeFrame[] frames, int elementIndex, in RenderTreeFrame attribute)
    {
        // Keep an attribute only if the renderer assigned it an event-handler id, or its name
        // starts with "on" and its value is a delegate or EventCallback; anything else is plain
        // markup.
        if (attribute.AttributeEventHandlerId == 0
            && (!attribute.AttributeName.StartsWith("on", StringComparison.Ordinal)
                || !IsCallable(attribute.AttributeValue)))
        {
            return null;
        }

        var element = DescribeElement(frames, elementIndex);
        var eventName = attribute.AttributeEventUpdatesAttributeName;

        // An event handler that writes an attribute back is how `@bind` is rendered;
        // report it as the directive.
        if (eventName is { Length: > 0 })
        {
            // An EventCallback carries its delegate inside.
            var delegateValue = attribute.AttributeValue as Delegate
                ?? (IsCallable(attribute.AttributeValue)
                    ? BevToolsBlazorReflection.EventCallbackDelegate(attribute.AttributeValue)
                    : null);
            var setter = delegateValue is null
                ? null
                : BevToolsBlazorReflection.BindSetter(delegateValue);

            // A compiler-generated setter (its name starts with '<') has no user method
            // to name, so the binding is described in general terms.
            if (setter is null || setter.Method.Name.StartsWith('<'))
            {
                return new BevToolsEventBinding(
                    element, attribute.AttributeName,
                    $"@bind-{eventName}: writes the element's {eventName} back into the component",
                    BevToolsEventBindingKind.Bind);
            }

            return new BevToolsEventBinding(
                element, attribute.AttributeName,
                $"@bind-{eventName} → {BevToolsEventCallbacks.Method(setter)}",
                BevToolsEventBindingKind.Bind) { HandlerMethod = setter.Method };
        }

        var binding = new BevToolsEventBinding(
            element, attribute.AttributeName, DescribeHandler(attribute.AttributeValue),
            BevToolsEventBindingKind.DomEvent);
        // Set after construction because HandlerMethodOf may return null for a value that is not a
        // delegate or EventCallback.
        binding = binding with { HandlerMethod = HandlerMethodOf(attribute.AttributeValue) };

        return binding;
    }

    /// <summary>
    /// The binding a callback passed as a child component's parameter is.
    /// </summary>
    /// <returns><see langword="null"/> for an ordinary parameter value.</returns>
    private static BevToolsEventBinding? ChildBinding(
        in RenderTreeFrame component, in RenderTreeFrame attribute,
        Func<int, BevToolsComponentRecord?> childByComponentId)
    {
        var value = attribute.AttributeValue;
        // RenderFragment and RenderFragment<T> parameters are delegates that draw child content,
        // not callbacks, so they are excluded along with null and non-callable values.
        if (value is null or RenderFragment || !IsCallable(value) || IsRenderFragment(value.GetType()))
        {
            return null;
        }

        // A component frame whose ComponentId is not positive has no instance to resolve, so the
        // name falls back to the short type name.
        var child = component.ComponentId > 0 ? childByComponentId(component.ComponentId) : null;
        var target = child?.DisplayName
            ?? BevToolsTypeNames.Short(component.ComponentType);

        return new BevToolsEventBinding(
            target, attribute.AttributeName, DescribeHandler(value),
            BevToolsEventBindingKind.ChildCallback, child?.InstanceId)
        {
            HandlerMethod = HandlerMethodOf(value),
        };
    }

    /// <summary>
    /// A live delegate's method, or <see langword="null"/> for any other handler value
    /// (an <see cref="EventCallback"/> is a struct, not a delegate).
    /// </summary>
    private static MethodInfo? HandlerMethodOf(object? value) => value switch
    {
        Delegate d => d.Method,
        _ when IsCallable(value) => BevToolsBlazorReflection.EventCallbackDelegate(value)?.Method,
        _ => null,
    };

    // ---- describing ------------------------------------------------------------------

    /// <summary><c>&lt;input#name&gt;</c>, or <c>&lt;input.form-control&gt;</c> when the element has no id.</summary>
    internal static string DescribeElement(RenderTreeFrame[] frames, int elementIndex)
    {
        ref readonly var element = ref frames[elementIndex];
        string? id = null, cssClass = null;

        // Clamped to the array length so a subtree length that runs past the end of the frames
        // cannot index out of range.
        var end = Math.Min(frames.Length, elementIndex + element.ElementSubtreeLength);
        // Attributes always come directly after their element frame, so the scan stops at the
        // first frame that is not an attribute.
        for (var i = elementIndex + 1; i < end && frames[i].FrameType == RenderTreeFrameType.Attribute; i++)
        {
            var attribute = frames[i];
            // Non-string and empty values are skipped, so an empty id does not hide a usable
            // class.
            if (attribute.AttributeValue is not string value || value.Length == 0)
            {
                continue;
            }
            if (attribute.AttributeName == "id")
            {
                id = value;
            }
            else if (attribute.AttributeName == "class")
            {
                // Only the first class token is used; for class="form-control is-valid" the tag
                // becomes <input.form-control>.
                var space = value.IndexOf(' ');
                cssClass = space < 0 ? value : value[..space];
            }
        }

        var tag = $"<{element.ElementName}";
        // An id wins over a class, e.g. <input#name> even when a class is also present.
        if (id is not null)
        {
            tag += $"#{id}";
        }
        else if (cssClass is not null)
        {
            tag += $".{cssClass}";
        }
        return tag + ">";
    }

    /// <summary>
    /// Whether the value is a delegate or an <see cref="EventCallback"/>.
    /// </summary>
    private static bool IsCallable(object? value)
        => value is Delegate
            || value?.GetType() is { } type
                && (type == typeof(EventCallback)
                    || (type.IsGenericType
                        && type.GetGenericTypeDefinition() == typeof(EventCallback<>)));

    /// <summary>A child's <c>RenderFragment</c> is a delegate to draw UI, not a handler.</summary>
    private static bool IsRenderFragment(Type type)
        => type == typeof(RenderFragment)
            || (type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(RenderFragment<>));

    /// <summary>The method a handler value calls, or the type of a value that is not callable.</summary>
    public static string DescribeHandler(object? value)
    {
        if (value is null) return "null";
        if (value is Delegate single)
        {
            return BevToolsEventCallbacks.Method(single);
        }
        // An EventCallback is not a delegate; name the delegate it carries.
        if (IsCallable(value))
        {
            var inner = BevToolsBlazorReflection.EventCallbackDelegate(value);
            // Falls back to a generic description when the delegate inside the EventCallback
            // cannot be extracted.
            return inner is not null ? BevToolsEventCallbacks.Method(inner) : BevToolsEventCallbacks.Describe(value);
        }
        // A non-callable value is described by its short type name instead of a method.
        return BevToolsTypeNames.Short(value.GetType());
    }
}
