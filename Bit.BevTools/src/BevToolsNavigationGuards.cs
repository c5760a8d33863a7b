using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace Bit.BevTools;

/// <summary>
/// A registration that can stop the runtime from changing the view, and so can keep it from updating.
/// </summary>
/// <param name="Kind">What kind of hook this is.</param>
/// <param name="Description">What it does.</param>
/// <param name="OwnerInstanceId">The live instance that registered it, or <c>null</c>.</param>
/// <param name="OwnerName">The display name of that instance.</param>
public sealed record BevToolsNavigationGuard(string Kind, string Description, long? OwnerInstanceId, string? OwnerName);

/// <summary>
/// Finds the hooks that were registered with the runtime — <see cref="NavigationLock"/> requests and
/// <see cref="NavigationManager.LocationChanging"/> handlers — together with the component that registered each of them.
/// </summary>
/// <remarks>
/// Reading them only <em>describes</em> what was registered — it does not run anything.
/// </remarks>
internal static class BevToolsNavigationGuards
{
    /// <summary>
    /// Reads a non-public field of the runtime; when the field is absent this stays null and
    /// handlers are simply not listed.
    /// </summary>
    private static readonly FieldInfo? HandlersField =
        typeof(NavigationManager).GetField("_locationChangingHandlers", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>Whether the hooks can be read in this runtime.</summary>
    public static bool IsAvailable => HandlersField is not null;

    /// <summary>The hooks that were registered with the runtime.</summary>
    public static IReadOnlyList<BevToolsNavigationGuard> Read(BevToolsSession session)
    {
        var guards = new List<BevToolsNavigationGuard>();
        // Compares by reference, so a component that overrides Equals cannot hide or merge another
        // lock instance.
        var vouched = new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (var component in session.Components.All)
        {
            // Disposed instances and BevTools' own components are ignored so only live app
            // registrations appear.
            if (component.IsDisposed || component.IsBevTools || component.Component is not NavigationLock navigationLock) continue;

            vouched.Add(navigationLock);
            var reasons = new List<string>();
            if (navigationLock.ConfirmExternalNavigation) reasons.Add("asks the browser to confirm leaving the site");
            if (navigationLock.OnBeforeInternalNavigation.HasDelegate)
                reasons.Add("runs " + BevToolsEventCallbacks.Describe(navigationLock.OnBeforeInternalNavigation) + " before every navigation within the app, which can prevent it");

            var owner = Owner(component);
            guards.Add(new BevToolsNavigationGuard(
                "NavigationLock",
                reasons.Count == 0 ? "registered, and does nothing (no confirmation, no callback)" : string.Join("; ", reasons),
                owner?.InstanceId,
                owner?.DisplayName));
        }

        // Handler delegates whose target is a NavigationLock found above are skipped, so each lock
        // is listed once, under the component that renders it, rather than again as an anonymous
        // handler.
        if (session.Services.GetService(typeof(NavigationManager)) is NavigationManager navigation
            && SafeHandlers(navigation) is { } handlers)
        {
            foreach (var handler in handlers.OfType<Delegate>())
            {
                var target = handler.Target;
                if (target is not null && vouched.Contains(target)) continue;

                var owner = OwnerOf(session, handler);
                guards.Add(new BevToolsNavigationGuard(
                    "LocationChanging handler",
                    BevToolsEventCallbacks.Method(handler) + " runs before every navigation within the app, and can prevent it",
                    owner?.InstanceId,
                    owner?.DisplayName));
            }
        }

        return guards;
    }

    /// <summary>The registered handlers, or <c>null</c> when they cannot be read.</summary>
    private static System.Collections.IList? SafeHandlers(NavigationManager navigation)
    {
        try
        {
            // The list is copied to an array so the caller's enumeration cannot fail when handlers
            // are added or removed while it runs; any reflection failure is reported as "cannot be
            // read" rather than thrown.
            return HandlersField?.GetValue(navigation) is System.Collections.IList list ? list.Cast<object>().ToArray() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The nearest ancestor that is neither hidden nor part of BevTools.</summary>
    private static BevToolsComponentRecord? Owner(BevToolsComponentRecord record)
    {
        // The lock itself is skipped by starting at its parent: the owner is the component that
        // placed the lock, not the lock.
        for (var ancestor = record.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (!ancestor.IsHidden && !ancestor.IsBevTools) return ancestor;
        }

        return null;
    }

    /// <summary>
    /// The component a handler belongs to: its target when that is a component, or else a component held in a field of its
    /// compiler-generated target.
    /// </summary>
    private static BevToolsComponentRecord? OwnerOf(BevToolsSession session, Delegate handler)
    {
        var target = handler.Target;
        if (target is IComponent component && session.Components.TryGet(component, out var record)) return record;
        // Only compiler-generated targets (lambda closures) are searched, because a hand-written
        // class could hold unrelated components in its fields.
        if (target is null || !target.GetType().IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), inherit: false)) return null;

        // The first field holding a tracked component wins, so a closure capturing several
        // components is attributed to whichever field reflection returns first.
        foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.GetValue(target) is IComponent captured && session.Components.TryGet(captured, out record)) return record;
        }

        return null;
    }
}
