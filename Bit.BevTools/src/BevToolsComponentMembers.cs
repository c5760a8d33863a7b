using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// A component's abstractions — <c>[Parameter]</c>s, <c>[CascadingParameter]</c>, <c>[Inject]</c>s —
/// and a read of one for a <see cref="BevToolsComponentRecord"/>. Reflection is cached per component type.
/// </summary>
internal static class BevToolsComponentMembers
{
    private static readonly ConcurrentDictionary<Type, (PropertyInfo[] Params, PropertyInfo[] Cascading, PropertyInfo[] Injects)> Cache = new();

    public static (PropertyInfo[] Parameters, PropertyInfo[] Cascading, PropertyInfo[] Injects) Of(Type type) =>
        Cache.GetOrAdd(type, static t =>
        {
            // FlattenHierarchy affects only statics here; instance properties inherited from base
            // classes are still returned, including non-public ones, and [BevToolsIgnore] removes
            // a property from every section.
            var all = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                .Where(static p => !Attribute.IsDefined(p, typeof(BevToolsIgnoreAttribute), inherit: true))
                .ToArray();
            // Each list is sorted by name so reads and displays are stable across runs regardless
            // of reflection order.
            return (
                all.Where(static p => p.IsDefined(typeof(ParameterAttribute), inherit: true))
                    .OrderBy(static p => p.Name).ToArray(),
                all.Where(static p => p.IsDefined(typeof(CascadingParameterAttribute), inherit: true)
                    || p.IsDefined(typeof(SupplyParameterFromQueryAttribute), inherit: true)
                    || p.IsDefined(typeof(SupplyParameterFromFormAttribute), inherit: true))
                    .OrderBy(static p => p.Name).ToArray(),
                all.Where(static p => p.IsDefined(typeof(InjectAttribute), inherit: true))
                    .OrderBy(static p => p.Name).ToArray());
        });

    /// <summary>
    /// A member (the property, or a backing field) read safely — a throwing getter cannot fail the
    /// snapshot.
    /// </summary>
    public static object? SafeGet(PropertyInfo property, object? target)
    {
        try { return property.GetValue(target); }
        catch (Exception e) { return $"«threw {(e is TargetInvocationException { InnerException: { } inner } ? inner : e).GetType().Name}»"; }
    }

    public static object? SafeGet(FieldInfo field, object? target)
    {
        try { return field.GetValue(target); }
        catch (Exception e) { return $"«threw {e.GetType().Name}»"; }
    }

    /// <summary>
    /// A <c>section</c>/<c>name</c> read of a captured component — the value and the member it
    /// resolves to, or <c>found: false</c> when there is no such member (or no live instance).
    /// </summary>
    public static (object? Value, MemberInfo? Member, bool Found) Read(BevToolsComponentRecord record, string section, string name)
    {
        // With no live instance there is nothing to read, so the member is reported as not found
        // rather than as null.
        if (record.Component is not { } component)
        {
            return (null, null, false);
        }

        var (parameters, cascading, _) = Of(record.Type);
        switch (section)
        {
            // Name lookup is ordinal and case-sensitive; a name in the wrong section falls to the
            // default and is not found.
            case "parameters" when parameters.FirstOrDefault(p => p.Name == name) is { } parameter:
                return (SafeGet(parameter, component), parameter, true);
            case "cascading" when cascading.FirstOrDefault(p => p.Name == name) is { } supplied:
                return (SafeGet(supplied, component), supplied, true);
            // State entries without a backing field cannot be read and count as not found; the
            // reported member is the entry's Member, which may differ from the field read.
            case "state" when BevToolsComponentStateReader.Fields(record.Type).FirstOrDefault(f => f.Name == name) is
                { Field: not null, } backing:
                return (SafeGet(backing.Field!, component), backing.Member, true);
            default:
                return (null, null, false);
        }
    }
}
