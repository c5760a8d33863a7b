/*
 * Finds which known objects still reference a component that was reported disposed, and turns each
 * reference into a cause with a fix. Analyze first collects candidate holders for the component:
 * its non-transient injected services, its cascading values, NavigationManager and
 * AuthenticationStateProvider. It indexes each holder's object graph with a Walker once per Scan
 * and then looks the component up in that index. It then consults two indexes built lazily once
 * per Scan: the live components' fields and the JS runtime's reference table. Last, it checks the
 * component's own scheduled timers. Process-wide caches of field arrays and per-type decisions are
 * shared by every scan.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// Says who is still holding a component that was reported disposed, and says it in the component's own terms:
/// the service it injects, the event it subscribed to, the JS runtime's reference to one of its objects, a field
/// that still holds it, or a timer of its own that is still scheduled.
/// </summary>
/// <remarks>
/// The search covers known holders only - injected and cascading values, NavigationManager and
/// AuthenticationStateProvider, the fields of the live components and the JS runtime's
/// <see cref="DotNetObjectReference"/> table - and is bounded by depth, items per collection, objects per holder and
/// objects per scan.
/// </remarks>
internal static class BevToolsRetentionAnalyzer
{
    /// <summary>
    /// DeclaredOnly makes each type in a hierarchy yield only its own fields, so the loops that
    /// climb BaseType collect inherited fields one level at a time and never read a field twice.
    /// </summary>
    private const BindingFlags InstanceFields =
        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Process-wide caches keyed by Type and filled through GetOrAdd. They outlive any one scan or
    /// session. Fields holds the per-level field arrays, while Walkable and Carriers hold the
    /// results of IsWalkable and IsCarrier.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, FieldInfo[]> Fields = new();
    private static readonly ConcurrentDictionary<Type, bool> Walkable = new();
    private static readonly ConcurrentDictionary<Type, bool> Carriers = new();

    /// <summary>
    /// Caps the items read from one collection or delegate invocation list. NotFound quotes the
    /// same constant, so the limit stated to the user matches the walk.
    /// </summary>
    private const int MaxItemsPerCollection = 1000;

    /// <summary>
    /// State for one pass over possibly many disposed components. Handing the same instance to each
    /// Analyze call lets holder indexes, event sources, lifetimes and the live-component and JS
    /// indexes be built once and reused.
    /// </summary>
    internal sealed class Scan(BevToolsSession session, IEnumerable<IComponent>? disposed = null)
    {
        public BevToolsSession Session { get; } = session;
        /// <summary>
        /// Compared by reference, so components that override Equals are still told apart; a null
        /// argument gives an empty set, for which IndexLiveComponents finds nothing.
        /// </summary>
        internal HashSet<IComponent> Disposed { get; } = new(disposed ?? [], ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Maps each holder to its index: referenced object to the hits that reach it. Analyze
        /// fills it the first time a holder is seen.
        /// </summary>
        internal Dictionary<object, Dictionary<object, List<Hit>>> Holders { get; } = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Shared by every Walker of the scan except the live-component walk, which gets its own
        /// Budget; once it runs out, later holders are walked only up to that point.
        /// </summary>
        internal Budget Objects { get; } = new(MaxObjectsPerScan);
        /// <summary>
        /// These four stay null until first needed, then are built by Holders, Analyze and Lifetime
        /// and kept for the rest of the scan.
        /// </summary>
        internal List<(object Holder, Type ServiceType)>? EventSources { get; set; }
        internal Dictionary<object, List<BevToolsRetentionCause>>? JSReferences { get; set; }
        internal Dictionary<object, List<BevToolsRetentionCause>>? LiveComponents { get; set; }
        internal Dictionary<Type, ServiceLifetime>? Lifetimes { get; set; }
    }

    /// <summary>One place a component is referenced, and how to fix it.</summary>
    internal readonly record struct Hit(string Member, string Detail, string Suggestion, bool InCollection = false);

    /// <summary>
    /// The object count the analysis is willing to make for one holder, and the most for all of them: what turns a
    /// component that will not go away, or a heap that does not look the way the code expects, into a bounded report.
    /// </summary>
    internal sealed class Budget(int remaining)
    {
        /// <summary>
        /// Walker.Spend decrements it before testing, so it can drop below zero once exhausted;
        /// callers therefore test Remaining &lt;= 0 rather than == 0.
        /// </summary>
        public int Remaining { get; set; } = remaining;
    }

    /// <summary>
    /// Advice for a reference the bounded search cannot reach.
    /// </summary>
    internal const string HeapSnapshot =
        "Take a heap snapshot and follow the path from it to a root: dotnet-gcdump for a server process, the runtime's GC dump (collectGcDump, in a build with diagnostics) on WebAssembly.";

    /// <summary>
    /// Builds the message from the same constants the walk uses; the JS table is named as searched
    /// only if it can be read now. N formats with group separators, so MaxObjectsPerHolder prints
    /// as 20,000.
    /// </summary>
    internal static string NotFound(BevToolsSession session)
    {
        string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
        var jsTableSearched = BevToolsJSObjectReferences.Table(session) is not null;
        var jsTableHint = jsTableSearched ? "the JS runtime's DotNetObjectReference table, " : "";
        return
            "No reference to it was found within what BevTools searched: its injected singleton and scoped services, its "
            + "cascading values, NavigationManager and AuthenticationStateProvider, the fields of the components still on "
            + "the page, " + jsTableHint + "and its own timers (followed up to " + MaxDepth + " objects deep into the "
            + "application's and its libraries' own types, at most " + N(MaxItemsPerCollection) + " items of each "
            + "collection or handler list, " + N(MaxObjectsPerHolder) + " objects per holder and "
            + N(MaxObjectsPerScan) + " in all)."
            + (jsTableSearched ? "" : " The JS runtime's DotNetObjectReference table could not be read, so it was not searched.")
            + " A reference past those limits is not found, and what holds it may also be elsewhere: a static field, a "
            + "cache, a framework object, or a longer path.";
    }

    /// <summary>
    /// The Walker's default depth limit; a field read from the holder adds one level, and each
    /// collection item adds another.
    /// </summary>
    internal const int MaxDepth = 4;

    /// <summary>
    /// With these numbers, at most three holders can use up their whole per-holder cap before the
    /// scan-wide Budget stops further walking.
    /// </summary>
    private const int MaxObjectsPerHolder = 20000;
    private const int MaxObjectsPerScan = 60000;

    /// <summary>
    /// Lists the first `shown` types with their counts and summarises the rest: with 7 types and
    /// shown = 5 the text ends "and 2 more types", with 6 it ends "and 1 more type"; an empty list
    /// gives "".
    /// </summary>
    internal static string Describe(IReadOnlyList<BevToolsRetainedTypeCount> types, int shown = 5) =>
        string.Join(", ", types.Take(shown).Select(t => t.DisplayName + " " + t.Count))
        + (types.Count > shown ? " and " + (types.Count - shown) + " more type" + (types.Count - shown == 1 ? "" : "s") : "");

    public static IReadOnlyList<BevToolsRetentionCause> Analyze(Scan scan, IComponent component)
    {
        var causes = new List<BevToolsRetentionCause>();
        try
        {
            // Holders from the Microsoft.Extensions namespaces are indexed with delegatesOnly, so
            // only handlers found in their graphs count.
            foreach (var (holder, name, frameworkHolder) in Holders(scan, component))
            {
                if (!scan.Holders.TryGetValue(holder, out var index))
                {
                    // A holder's object graph is indexed once, not once per component that asked about it.
                    scan.Holders[holder] = index = BevToolsRetentionAnalyzer.IndexHolder(scan, holder, frameworkHolder);
                }
                // A holder whose graph does not reach this component contributes nothing, but its
                // index stays cached for the next component.
                if (!index.TryGetValue(component, out var hits))
                {
                    continue;
                }
                // Each cause names the holder first and then the member path inside it, joined
                // with an arrow.
                causes.AddRange(hits.Select(hit => new BevToolsRetentionCause(name + " → " + hit.Member, hit.Detail, hit.Suggestion)));
            }
            // The fields of the live components that still reference a disposed one are indexed once for the whole
            // analysis, and so is the JS runtime's reference table.
            if ((scan.LiveComponents ??= IndexLiveComponents(scan)).TryGetValue(component, out var members))
            {
                causes.AddRange(members);
            }
            if ((scan.JSReferences ??= IndexJSRuntime(scan)).TryGetValue(component, out var js))
            {
                causes.AddRange(js);
            }
            // Timers are not cached because they belong to this component alone.
            ScanOwnTimers(component, causes);
        }
        catch (Exception ex)
        {
            // Any exception ends the search for this component but keeps the causes already found,
            // adding one that names the exception type.
            causes.Add(new BevToolsRetentionCause("BevTools", "the analysis failed: " + ex.GetType().Name, "Take a heap snapshot to find what holds it."));
        }
        // Duplicates are removed by BevToolsRetentionCause's own equality, since the same
        // reference can be reported through more than one holder.
        return [.. causes.Distinct()];
    }

    // Everything that can be holding the component, each described by what it is and whether it is a service of the
    // Microsoft.Extensions libraries, whose graph is searched for handlers only.
    private static List<(object Holder, string Name, bool FrameworkHolder)> Holders(Scan scan, IComponent component)
    {
        // Built fresh for each component; seen compares by reference, so a service injected into
        // two properties is one holder.
        List<(object Holder, string Name, bool FrameworkHolder)> holders = [];
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // Only the cascading and injected properties are used; the first member of the result is
        // discarded.
        var (_, cascading, injected) = BevToolsComponentMembers.Of(component.GetType());
        foreach (var property in injected)
        {
            // A transient service is built for this injection point alone, so it is not a shared holder.
            var lifetime = Lifetime(scan, property.PropertyType);
            if (lifetime is ServiceLifetime.Transient)
            {
                continue;
            }
            Add(Read(property, component), BevToolsTypeNames.Short(property.PropertyType) + " (injected)");
        }
        foreach (var property in cascading)
        {
            Add(Read(property, component), property.Name + " (cascading " + BevToolsTypeNames.Short(property.PropertyType) + ")");
        }
        // The two event sources are resolved once per scan and offered as holders for every
        // component, because their events can carry any component's handlers.
        foreach (var (service, type) in scan.EventSources ??= EventSources(scan.Session))
        {
            Add(service, BevToolsTypeNames.Short(type));
        }
        return holders;

        void Add(object? value, string name)
        {
            // The tracking wrapper is replaced by the runtime it wraps, so that runtime's own
            // graph is the one indexed.
            if (value is BevToolsTrackingJSRuntime tracking)
            {
                value = tracking.Inner;
            }
            // Skipped: null, primitive and string values, the component itself, repeats, HTTP
            // types and service providers, and components already in the disposed set.
            if (value is null || value.GetType().IsPrimitive || value is string || value == component || !seen.Add(value)
                || IsNeverAHolder(value.GetType()) || (value is IComponent { } held && scan.Disposed.Contains(held)))
            {
                return;
            }
            // The flag is true for Microsoft.Extensions types and makes IndexHolder walk their
            // graphs for handlers only.
            holders.Add((value, name, IsExtensionsService(value.GetType())));
        }
    }

    /// <summary>
    /// A service type's registered lifetime, read once per scan from the session's service graph. Keyed registrations
    /// are left out, and a closed generic type falls back to its open definition.
    /// </summary>
    private static ServiceLifetime? Lifetime(Scan scan, Type serviceType)
    {
        if (scan.Lifetimes is null)
        {
            scan.Lifetimes = [];
            // Without a service graph the map stays empty, so every lookup returns null and no
            // injected service is skipped.
            if (scan.Session.Registry.ServiceGraph is { } graph)
            {
                foreach (var service in graph.Services.Where(s => !s.IsKeyed))
                {
                    // If a service type is registered more than once, the last registration's
                    // lifetime wins.
                    scan.Lifetimes[service.ServiceType] = service.Lifetime;
                }
            }
        }
        // Exact match first, then the open generic: a closed type with no registration of its own
        // whose open definition is registered Scoped gets Scoped.
        return scan.Lifetimes.TryGetValue(serviceType, out var lifetime) ? lifetime
            : serviceType.IsConstructedGenericType && scan.Lifetimes.TryGetValue(serviceType.GetGenericTypeDefinition(), out var open) ? open
            : null;
    }

    // The handlers the timers hold are private fields, resolved once.
    private static readonly Lazy<FieldInfo?> ElapsedHandlers = new(() =>
        typeof(System.Timers.Timer).GetField("_onIntervalElapsed", BindingFlags.Instance | BindingFlags.NonPublic));
    /// <summary>
    /// Reads the timer's scheduled callback and state through private runtime fields. If any field
    /// is missing or has an unexpected type, the function returned always answers null, so such
    /// timers are never reported.
    /// </summary>
    private static readonly Lazy<Func<System.Threading.Timer, (Delegate? Handler, object? State)?>> ScheduledTimer = new(() =>
    {
        const BindingFlags privateFields = BindingFlags.Instance | BindingFlags.NonPublic;
        var holder = typeof(System.Threading.Timer).GetField("_timer", privateFields);
        var queued = holder?.FieldType.GetField("_timer", privateFields);
        var queuedType = queued?.FieldType;
        var canceled = queuedType?.GetField("_canceled", privateFields);
        var dueTime = queuedType?.GetField("_dueTime", privateFields);
        var callback = queuedType?.GetField("_timerCallback", privateFields);
        var state = queuedType?.GetField("_state", privateFields);
        if (holder is null || queued is null || canceled?.FieldType != typeof(bool)
            || dueTime?.FieldType != typeof(uint) || callback is null || state is null)
        {
            return _ => null;
        }
        return timer =>
        {
            try
            {
                if (holder.GetValue(timer) is not { } queuedValue || queued.GetValue(queuedValue) is not { } q
                    || (bool)canceled.GetValue(q)! || (uint)dueTime.GetValue(q)! is uint.MaxValue)
                {
                    return null; // canceled, or not scheduled
                }
                // Yields the callback and its state, which Reaches checks for the component.
                return (callback.GetValue(q) as Delegate, state.GetValue(q));
            }
            catch
            {
                return null;
            }
        };
    });

    /// <summary>
    /// A getter that throws is read as null, which Holders.Add then skips.
    /// </summary>
    private static object? Read(PropertyInfo property, object target)
    {
        try { return property.GetValue(target); } catch { return null; }
    }

    /// <summary>
    /// Resolves within a BevTools work scope that is disposed when the method returns; any
    /// exception from the provider yields null.
    /// </summary>
    internal static object? GetService(BevToolsSession session, Type type)
    {
        using var _ = BevToolsSessionResolver.BeginBevToolsWork();
        try
        {
            return session.Services.GetService(type);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Type.GetType returns null when the assembly is not loaded, so an app without the
    /// Authorization package gets only NavigationManager.
    /// </summary>
    private static List<(object Holder, Type ServiceType)> EventSources(BevToolsSession session)
    {
        List<(object Holder, Type ServiceType)> list = [];
        foreach (var qn in new[]
        {
            "Microsoft.AspNetCore.Components.NavigationManager, Microsoft.AspNetCore.Components",
            "Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider, Microsoft.AspNetCore.Components.Authorization"
        })
        {
            if (Type.GetType(qn, throwOnError: false) is { } type)
            {
                // The service may still be null; the `!` only quiets the compiler, and Holders.Add
                // drops null values.
                list.Add((GetService(session, type)!, type));
            }
        }
        return list;
    }

    /// <summary>
    /// These types are rejected both as holders and as objects to walk into.
    /// </summary>
    private static bool IsNeverAHolder(Type type) =>
        type.Namespace == "System.Net.Http" || typeof(IServiceProvider).IsAssignableFrom(type);

    /// <summary>
    /// A type with no namespace yields null here, which compares unequal to true.
    /// </summary>
    private static bool IsExtensionsService(Type type) =>
        type.Namespace?.StartsWith("Microsoft.Extensions.", StringComparison.Ordinal) == true;

    /// <summary>
    /// Tuples and KeyValuePair found inside a collection are opened in place, their fields read as
    /// items at the same path and depth rather than walked as separate objects.
    /// </summary>
    private static bool IsCarrier(Type type) =>
        Carriers.GetOrAdd(type, static t =>
            typeof(ITuple).IsAssignableFrom(t)
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>));

    // Only the application's and its libraries' own types, and compiler-generated closures, are walked into.
    private static bool IsWalkable(Type type) =>
        Walkable.GetOrAdd(type, static t =>
        {
            // Delegates and components are handled by Walker.Value before this check, so they are
            // never walked; reflection objects and never-holders are excluded as well.
            if (t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string) || typeof(Delegate).IsAssignableFrom(t)
                || typeof(IComponent).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t) || IsNeverAHolder(t))
            {
                return false;
            }
            // Closures are walked even when their assembly is a framework one, because they are
            // what captures the component.
            if (t.IsDefined(typeof(CompilerGeneratedAttribute), false))
            {
                return true;
            }
            // Assembly name tests: "System.Private.CoreLib" is rejected and an application
            // assembly such as "MyApp" is accepted; BevTools' own namespace is excluded too.
            var assembly = t.Assembly.GetName().Name ?? "";
            return !assembly.StartsWith("System.", StringComparison.Ordinal) && !assembly.StartsWith("Microsoft.", StringComparison.Ordinal)
                && assembly != "System" && assembly != "mscorlib" && assembly != "netstandard" && t.Namespace != "Bit.BevTools";
        });

    private static Dictionary<object, List<Hit>> IndexHolder(Scan scan, object holder, bool delegatesOnly)
    {
        // Each holder gets a fresh walker with its own cap of 20,000 objects, which also draws
        // down the scan's shared budget.
        var walker = new Walker(MaxObjectsPerHolder, scan.Objects) { DelegatesOnly = delegatesOnly };
        walker.Walk(holder, "", 0);
        return walker.Index;
    }

    /// <summary>
    /// Only the values are yielded; dictionary keys are never searched.
    /// </summary>
    private static IEnumerable DictionaryValues(IDictionary dictionary)
    {
        foreach (DictionaryEntry entry in dictionary)
        {
            yield return entry.Value;
        }
    }

    /// <summary>
    /// Arrays of any element type qualify; the collection namespaces qualify only when the type
    /// comes from a System.* assembly or mscorlib, so a user type in those namespaces is walked as
    /// an object instead.
    /// </summary>
    private static bool IsFrameworkCollection(Type type) =>
        type.IsArray
        || type.Namespace is "System.Collections.Generic" or "System.Collections.Concurrent" or "System.Collections.Immutable" or "System.Collections.ObjectModel"
            && type.Assembly.GetName().Name is { } assembly
            && (assembly.StartsWith("System.", StringComparison.Ordinal) || assembly == "mscorlib");

    /// <summary>
    /// Classifies each handler by its target: a component is a direct subscription, a
    /// compiler-generated closure is searched for captured components, and any other object is
    /// searched one level down by IndexWrapped. A static handler has no target and is ignored.
    /// Reading stops at the 1,001st handler.
    /// </summary>
    private static void IndexDelegate(Delegate handlers, string member, Dictionary<object, List<Hit>> index)
    {
        var count = 0;
        foreach (var handler in handlers.GetInvocationList())
        {
            if (++count > MaxItemsPerCollection)
            {
                return;
            }
            if (handler.Target is IComponent component)
            {
                Note(index, component, member, "handler " + BevToolsEventCallbacks.Method(handler),
                    "Unsubscribe (-=) in Dispose: implement IDisposable and remove the handler there.");
            }
            else if (handler.Target is { } closure && closure.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
            {
                foreach (var captured in Captured(closure))
                {
                    Note(index, captured, member, BevToolsEventCallbacks.Method(handler) + ", which captures the component",
                        "Keep the handler in a field and unsubscribe it in Dispose: a lambda cannot be removed with -= unless it is the same instance.");
                }
            }
            else if (handler.Target is { } wrapper)
            {
                IndexWrapped(wrapper, member, index);
            }
        }
    }

    // A handler whose target is some other object: the delegates that object holds are what reach the component.
    private static void IndexWrapped(object wrapper, string member, Dictionary<object, List<Hit>> index)
    {
        var through = BevToolsTypeNames.Short(wrapper.GetType());
        for (var type = wrapper.GetType(); type is not null && type != typeof(object); type = type.BaseType)
        {
            foreach (var field in Fields.GetOrAdd(type, static t => t.GetFields(InstanceFields)))
            {
                if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    continue;
                }
                Delegate? handlers;
                try
                {
                    handlers = field.GetValue(wrapper) as Delegate;
                }
                catch
                {
                    continue;
                }
                foreach (var handler in handlers?.GetInvocationList().Take(MaxItemsPerCollection) ?? [])
                {
                    if (handler.Target is IComponent component)
                    {
                        Note(index, component, member, "handler " + BevToolsEventCallbacks.Method(handler) + ", through " + through,
                            "Dispose the subscription in Dispose (the IDisposable the subscribe call returned), or unsubscribe there.");
                    }
                    else if (handler.Target is { } target)
                    {
                        // Captured returns nothing for a target that is not compiler-generated, so
                        // only closures contribute here.
                        foreach (var captured in Captured(target))
                        {
                            Note(index, captured, member, BevToolsEventCallbacks.Method(handler) + ", which captures the component, through " + through,
                                "Dispose the subscription in Dispose (the IDisposable the subscribe call returned), or unsubscribe there.");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A convenience overload that builds the Hit for the overload below.
    /// </summary>
    private static void Note(Dictionary<object, List<Hit>> index, object component, string member, string detail, string suggestion) =>
        Note(index, component, new Hit(member, detail, suggestion));

    /// <summary>
    /// Keeps at most 10 hits per referenced object in one index; later hits are dropped silently.
    /// </summary>
    private static void Note(Dictionary<object, List<Hit>> index, object component, Hit hit)
    {
        if (!index.TryGetValue(component, out var hits))
        {
            index[component] = hits = [];
        }
        if (hits.Count < 10)
        {
            hits.Add(hit);
        }
    }

    // The components a compiler-generated closure captures, up to two closures deep.
    private static List<IComponent> Captured(object closure)
    {
        // The result may list the same component more than once if it is captured through several
        // fields.
        var found = new List<IComponent>();

        void Walk(object value, int depth)
        {
            var type = value.GetType();
            // Depths 0, 1 and 2 are read, so a closure and two nested closures are searched;
            // anything that is not compiler-generated ends the descent.
            if (depth > 2 || !type.IsDefined(typeof(CompilerGeneratedAttribute), false))
            {
                return;
            }
            foreach (var field in Fields.GetOrAdd(type, static t => t.GetFields(InstanceFields)))
            {
                object? fieldValue;
                try
                {
                    fieldValue = field.GetValue(value);
                }
                catch
                {
                    continue;
                }
                if (fieldValue is IComponent component)
                {
                    found.Add(component);
                }
                else if (fieldValue is not null)
                {
                    Walk(fieldValue, depth + 1);
                }
            }
        }

        // The starting value counts as depth 0.
        Walk(closure, 0);
        return found;
    }

    private static Dictionary<object, List<BevToolsRetentionCause>> IndexLiveComponents(Scan scan)
    {
        var index = new Dictionary<object, List<BevToolsRetentionCause>>(ReferenceEqualityComparer.Instance);
        // Without any disposed component there is nothing to attribute, so the live components are
        // not walked.
        if (scan.Disposed.Count == 0)
        {
            return index;
        }
        // One budget of 20,000 objects is shared by all live components, separate from the scan's
        // shared budget.
        var budget = new Budget(MaxObjectsPerHolder);
        foreach (var record in scan.Session.Components.All)
        {
            // Skips disposed records, BevTools' own components and records without an instance.
            if (record.IsDisposed || record.IsBevTools || record.Component is not { } live)
            {
                continue;
            }
            if (budget.Remaining <= 0)
            {
                break;
            }
            // Reads only each live component's direct fields and the collections they hold. A
            // field sits at depth 1, so its items at depth 2 are still noted if they are
            // components or carriers of them, while nested collections stop at the depth check.
            var walker = new Walker(MaxObjectsPerHolder, budget) { FollowDelegates = false, WalkObjects = false, MaxDepth = 1 };
            walker.Walk(live, "", 0);
            foreach (var (held, hits) in walker.Index)
            {
                // The walker notes every component a field holds; only those in the disposed set
                // matter here.
                if (held is not IComponent component || !scan.Disposed.Contains(component))
                {
                    continue;
                }
                if (!index.TryGetValue(held, out var causes))
                {
                    index[held] = causes = [];
                }
                // Caps causes at 10 per disposed component across all live components; once 10 are
                // held, Take(0) adds none.
                foreach (var hit in hits.Take(10 - causes.Count))
                {
                    causes.Add(new BevToolsRetentionCause(
                        record.DisplayName + " (still rendered) → " + hit.Member,
                        hit.InCollection
                            ? "a collection that still contains the removed component"
                            : "a field that still references the removed component, as an @ref does",
                        hit.InCollection
                            ? "Remove the component from the collection when the markup stops rendering it (or keep its data instead of the component)."
                            : "Clear the field when the markup stops rendering the component (or keep its data instead of the component): Blazor never clears an @ref.")
                    {
                        Bounded = !hit.InCollection
                    });
                }
            }
        }
        return index;
    }

    private static Dictionary<object, List<BevToolsRetentionCause>> IndexJSRuntime(Scan scan)
    {
        var index = new Dictionary<object, List<BevToolsRetentionCause>>(ReferenceEqualityComparer.Instance);

        void Add(object held, string detail, string suggestion)
        {
            // The first cause found for an object is kept, and later references to it are ignored.
            if (!index.ContainsKey(held))
            {
                index[held] = [new BevToolsRetentionCause("the JS runtime", detail, suggestion)];
            }
        }

        // If the table cannot be read, the index stays empty; NotFound states this separately.
        if (BevToolsJSObjectReferences.Table(scan.Session) is not { } table)
        {
            return index;
        }
        var count = 0;
        foreach (var reference in DictionaryValues(table))
        {
            // At most 10,000 references are examined.
            if (++count > 10000)
            {
                break;
            }
            var target = BevToolsJSObjectReferences.Target(reference);
            // References whose target is one of BevTools' own objects are skipped.
            if (target is not null && target.GetType().Namespace == "Bit.BevTools")
            {
                continue;
            }
            var detail = "a " + BevToolsTypeNames.Short(reference.GetType()) + " passed to JavaScript and never disposed";
            if (target is IComponent component)
            {
                Add(component, detail, "Dispose the DotNetObjectReference in Dispose/DisposeAsync (and tell the JS side to drop it).");
            }
            else if (target is not null && scan.Objects.Remaining > 0)
            {
                var walker = new Walker(MaxObjectsPerHolder, scan.Objects);
                walker.Walk(target, "", 0);
                // A compiler-generated target's type name is omitted from the detail, and for
                // other targets only the first hit's path is quoted.
                var named = !target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false);
                foreach (var (held, hits) in walker.Index)
                {
                    Add(held,
                        detail + (named ? ", whose target holds it (" + BevToolsTypeNames.Short(target.GetType()) + "." + hits[0].Member + ")" : ""),
                        "Dispose the DotNetObjectReference, or what the component got from the library that created it, in Dispose/DisposeAsync.");
                }
            }
        }
        return index;
    }

    private static void ScanOwnTimers(IComponent component, List<BevToolsRetentionCause> causes)
    {
        // Climbs the component's own types but stops before ComponentBase and object, so only
        // fields the application declared are checked.
        for (var type = component.GetType(); type is not null && type != typeof(ComponentBase) && type != typeof(object); type = type.BaseType)
        {
            foreach (var field in Fields.GetOrAdd(type, static t => t.GetFields(InstanceFields)))
            {
                object? value;
                try
                {
                    value = field.GetValue(component);
                }
                catch
                {
                    continue;
                }
                // A System.Timers.Timer counts only while Enabled, and a System.Threading.Timer
                // only while queued and not canceled; either way its callback or state must reach
                // the component.
                var scheduled = value switch
                {
                    System.Timers.Timer { Enabled: true } timer =>
                        ElapsedHandlers.Value?.GetValue(timer) is Delegate elapsed && Reaches(elapsed, null, component),
                    System.Threading.Timer timer =>
                        ScheduledTimer.Value(timer) is { } queued && Reaches(queued.Handler, queued.State, component),
                    _ => false,
                };
                if (scheduled)
                {
                    // A backing field is named after its property through MemberName.
                    causes.Add(new BevToolsRetentionCause("its own field " + MemberName(field),
                        BevToolsTypeNames.Short(value!.GetType()) + " still scheduled, with a callback that reaches the component",
                        "Stop and dispose the timer in Dispose."));
                }
            }
        }
    }

    private static bool Reaches(Delegate? callbacks, object? state, IComponent component)
    {
        // State is checked first: the component itself or a closure capturing it. Then each
        // callback counts if it is an instance method on the component or a closure capturing it.
        if (ReferenceEquals(state, component) || state is not null && Captured(state).Contains(component))
        {
            return true;
        }
        if (callbacks is null)
        {
            return false;
        }
        foreach (var callback in callbacks.GetInvocationList())
        {
            if (ReferenceEquals(callback.Target, component)
                || callback.Target is { } target && Captured(target).Contains(component))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Collects every component referenced by Component frames in each renderer's per-component
    /// frame buffers and in its batch reference frames, compared by reference.
    /// </summary>
    public static HashSet<IComponent> HeldByRenderer(BevToolsSession session)
    {
        var held = new HashSet<IComponent>(ReferenceEqualityComparer.Instance);

        void Collect(RenderTreeFrame[] frames)
        {
            for (var i = 0; i < frames.Length; i++)
            {
                // Only Component frames that carry a non-null instance are collected.
                if (frames[i].FrameType == RenderTreeFrameType.Component && frames[i].Component is { } component)
                {
                    held.Add(component);
                }
            }
        }

        foreach (var renderer in session.Components.Renderers)
        {
            // A renderer whose component states cannot be read is skipped.
            if (BevToolsBlazorReflection.ComponentStates(renderer) is not { } states)
            {
                continue;
            }
            foreach (var state in states)
            {
                foreach (var buffer in BevToolsBlazorReflection.FrameBuffers(state))
                {
                    Collect(buffer);
                }
            }
            if (BevToolsBlazorReflection.BatchReferenceFrames(renderer) is { } batch)
            {
                Collect(batch);
            }
        }
        return held;
    }

    // A property's backing field is reported by the property's name.
    private static string MemberName(FieldInfo field)
    {
        // Worked example: "<Counter>k__BackingField" gives "Counter". The end > 1 test keeps names
        // such as "<>x" unchanged instead of producing an empty name.
        var name = field.Name;
        if (name.StartsWith('<'))
        {
            var end = name.IndexOf('>');
            if (end > 1)
            {
                return name.Substring(1, end - 1);
            }
        }
        return name;
    }

    private sealed class Walker(int cap, Budget? pool = null)
    {
        /// <summary>
        /// Records the shallowest depth at which each object was entered, compared by reference.
        /// </summary>
        private readonly Dictionary<object, int> _visited = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// The per-walker count, separate from the optional shared pool.
        /// </summary>
        private int _left = cap;

        /// <summary>
        /// DelegatesOnly records handlers but neither notes components nor opens collections or
        /// objects. FollowDelegates and WalkObjects switch off handler indexing and object walking
        /// respectively.
        /// </summary>
        public bool DelegatesOnly { get; init; }
        public bool FollowDelegates { get; init; } = true;
        public bool WalkObjects { get; init; } = true;
        public int MaxDepth { get; init; } = BevToolsRetentionAnalyzer.MaxDepth;
        public Dictionary<object, List<Hit>> Index { get; } = new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Spends one object from the walker's own cap and then from the pool. When the walker's
        /// cap is gone, the pool is left untouched.
        /// </summary>
        private bool Spend()
        {
            if (--_left < 0)
            {
                return false;
            }
            return pool is null || --pool.Remaining >= 0;
        }

        private bool HasBudget => _left > 0 && (pool is null || pool.Remaining > 0);

        // An object seen before is walked again only when it is now reached at a shallower depth.
        private bool Enter(object value, int depth, bool spend)
        {
            // A revisit spends nothing but needs budget left. Example: an object first reached at
            // depth 4 has its fields cut off at depth 5; reached again at depth 2, it is walked
            // again with more depth to spare.
            if (_visited.TryGetValue(value, out var seenAt))
            {
                if (depth >= seenAt || !HasBudget)
                {
                    return false;
                }
                _visited[value] = depth;
                return true;
            }
            _visited[value] = depth;
            // Collections pass spend: false, because their items are charged one by one in Items
            // instead.
            return !spend || Spend();
        }

        public void Walk(object value, string path, int depth)
        {
            if (!Enter(value, depth, spend: true))
            {
                return;
            }
            Fields(value, path, depth, carrier: false);
        }

        private void Fields(object value, string path, int depth, bool carrier)
        {
            // Stops at ValueType as well as object, so struct carriers contribute only their own
            // fields.
            for (var type = value.GetType(); type is not null && type != typeof(object) && type != typeof(ValueType); type = type.BaseType)
            {
                foreach (var field in BevToolsRetentionAnalyzer.Fields.GetOrAdd(type, static t => t.GetFields(InstanceFields)))
                {
                    var fieldType = field.FieldType;
                    // Fields that can hold no reference are skipped before reading; ref-like
                    // fields cannot be boxed through reflection.
                    if (fieldType.IsPrimitive || fieldType.IsEnum || fieldType.IsPointer || fieldType == typeof(string) || fieldType.IsByRefLike)
                    {
                        continue;
                    }
                    object? fieldValue;
                    try
                    {
                        fieldValue = field.GetValue(value);
                    }
                    catch
                    {
                        continue;
                    }
                    // A carrier's fields take the collection's path and depth unchanged and count
                    // as collection hits.
                    if (carrier)
                    {
                        Value(fieldValue, path, depth, inCollection: true);
                    }
                    else
                    {
                        // The path grows by member name, for example "Cache" then "Cache.Items",
                        // and "[]" is appended when a collection is entered; each field adds one
                        // depth level.
                        Value(fieldValue, path.Length == 0 ? MemberName(field) : path + "." + MemberName(field), depth + 1, inCollection: false);
                    }
                }
            }
        }

        private void Value(object? value, string path, int depth, bool inCollection)
        {
            if (value is null)
            {
                return;
            }
            // Delegates are never walked as objects: they are either indexed as handlers or
            // ignored.
            if (value is Delegate handlers)
            {
                if (FollowDelegates)
                {
                    IndexDelegate(handlers, path, Index);
                }
                return;
            }
            // Components are noted, never entered, and this happens before the depth check, so a
            // component one level past MaxDepth is still found.
            if (value is IComponent component)
            {
                if (!DelegatesOnly)
                {
                    Note(Index, component, inCollection
                        ? new Hit(path, "a collection that still contains the component", "Remove the component from it in Dispose.", true)
                        : new Hit(path, "a field that holds the component itself", "Clear the field when the component is disposed, or hold it weakly."));
                }
                return;
            }
            var type = value.GetType();
            // EventCallback structs are unwrapped to their delegate, which is indexed like any
            // other handler.
            if (type == typeof(EventCallback) || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EventCallback<>))
            {
                if (FollowDelegates && BevToolsBlazorReflection.EventCallbackDelegate(value) is { } callback)
                {
                    IndexDelegate(callback, path, Index);
                }
                return;
            }
            if (DelegatesOnly)
            {
                return;
            }
            // Carriers are opened only when they come from a collection; a tuple held directly in
            // a field is treated as any other object.
            if (inCollection && IsCarrier(type))
            {
                Fields(value, path, depth, carrier: true);
                return;
            }
            if (depth > MaxDepth)
            {
                return;
            }
            // Dictionaries are matched before plain IEnumerable so that only values are searched
            // rather than key/value pairs.
            if (value is IDictionary dictionary && IsFrameworkCollection(type))
            {
                if (Enter(value, depth, spend: false))
                {
                    Items(DictionaryValues(dictionary), path + "[]", depth);
                }
            }
            else if (value is IEnumerable items && IsFrameworkCollection(type))
            {
                if (Enter(value, depth, spend: false))
                {
                    Items(items, path + "[]", depth);
                }
            }
            else if (WalkObjects && IsWalkable(type))
            {
                Walk(value, path, depth);
            }
        }

        private void Items(IEnumerable items, string path, int depth)
        {
            var count = 0;
            try
            {
                // An exception while enumerating, for instance from a collection changed during
                // the walk, ends the collection silently and keeps the hits already noted.
                foreach (var item in items)
                {
                    // Each item costs one object from the budget, and reading stops at the 1,001st
                    // item.
                    if (++count > MaxItemsPerCollection || !Spend())
                    {
                        return;
                    }
                    // Items are one level deeper than their collection.
                    Value(item, path, depth + 1, inCollection: true);
                }
            }
            catch
            {
            }
        }
    }
}
