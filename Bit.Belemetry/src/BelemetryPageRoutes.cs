using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace Bit.Belemetry;

/// <summary>
/// Route templates of the application's pages (<c>/product/{Id:int}</c>): every <c>@page</c> the
/// application compiled, in its own assembly and in the component libraries it references.
/// Framework assemblies are skipped.
/// </summary>
/// <remarks>
/// Discovered from the assemblies by reflection. Discovery runs at most once, on first use; an
/// assembly whose types cannot be enumerated contributes nothing.
/// </remarks>
internal static class BelemetryPageRoutes
{
    /// <summary>Discovery runs at most once; the result is shared by every read.</summary>
    private static readonly Lazy<(string[] Routes, bool Incomplete)> _discovered = new(() => (Discover(Roots(), out var incomplete), incomplete));

    /// <summary>
    /// The route templates of the application's pages. Empty when the app serves no pages at all
    /// (a console or worker).
    /// </summary>
    public static IReadOnlyList<string> Discovered => _discovered.Value.Routes;

    /// <summary>
    /// Set when the references of an assembly could not be read: the templates reachable only
    /// through them are absent, so the discovered list may be incomplete.
    /// </summary>
    public static bool DiscoveryIncomplete => _discovered.Value.Incomplete;

    // The entry assembly carries the app's pages. Where the host left no entry assembly, every
    // assembly the app loaded is offered instead, except those known not to reference the
    // components library.
    private static Assembly[] Roots()
    {
        var entry = Assembly.GetEntryAssembly();

        if (entry is not null)
        {
            return [entry];
        }

        try
        {
            // UsesComponents returns null when references cannot be read; comparing with false
            // keeps such an assembly as a root rather than dropping pages it might carry.
            return [.. AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetName().Name is not null && !IsSkipped(a.GetName()) && UsesComponents(a) != false)];
        }
        catch (Exception)
        {
            // With no assemblies to offer, discovery yields an empty list instead of throwing from
            // the lazy initializer, which would otherwise rethrow the same error on every read.
            return [];
        }
    }

    /// <summary>
    /// The route templates of pages in the roots or in the assemblies they reference;
    /// <see cref="Read"/> is the read of the given assemblies alone. The references of the roots
    /// and of every assembly that uses components are walked further.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "A reference the trimmer removed fails to load and is skipped: it routes no page anyone can visit. References that cannot be read keep the assembly's own routes and mark the discovery incomplete, which is reported.")]
    public static string[] Discover(Assembly[] roots, out bool incomplete)
    {
        incomplete = false;

        List<string> routes = [];

        // Templates are deduplicated ignoring case across all assemblies, so "/Home" and "/home"
        // are reported once, in the form first found.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);

        // The flag marks a root: a root's references are walked even when the root does not use
        // components, since the entry assembly may only reach its pages through libraries.
        Queue<(Assembly, bool)> work = new();

        foreach (var root in roots)
        {
            // Assemblies are identified by simple name, ignoring case, so a root named twice, or a
            // reference reached by two paths, is walked once; an unnamed root is recorded under
            // the empty name.
            if (visited.Add(root.GetName().Name ?? string.Empty))
            {
                work.Enqueue((root, true));
            }
        }

        while (work.TryDequeue(out var item))
        {
            var (assembly, isRoot) = item;

            AssemblyName[] references;

            try
            {
                references = assembly.GetReferencedAssemblies();
            }
            catch (Exception)
            {
                // One it cannot walk keeps its own routes, says the discovery is incomplete, and
                // its references stay out of the walk.
                incomplete = true;
                AddRoutes(assembly, routes, seen);
                continue;
            }

            // A library that renders pages must reference the components assembly, so one without
            // that reference holds no page and is not read for routes.
            var usesComponents = references.Any(r => string.Equals(r.Name, _componentsName, StringComparison.OrdinalIgnoreCase));

            if (usesComponents)
            {
                AddRoutes(assembly, routes, seen);
            }

            // Only the roots and the assemblies that use components lead to further assemblies.
            if (!usesComponents && !isRoot)
            {
                continue;
            }

            foreach (var reference in references)
            {
                var name = reference.Name;

                // Marking the name visited before loading means a reference that fails to load is
                // not retried when another assembly names it again.
                if (name is null || IsSkipped(reference) || !visited.Add(name))
                {
                    continue;
                }

                try
                {
                    work.Enqueue((Assembly.Load(reference), false));
                }
                catch (Exception)
                {
                    // One it cannot load keeps nothing.
                }
            }
        }

        return [.. routes];
    }

    /// <summary>
    /// The route templates of the pages in the given assemblies.
    /// </summary>
    public static string[] Read(IEnumerable<Assembly> assemblies)
    {
        List<string> routes = [];

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // Distinct removes the same assembly object given twice; templates repeated across
        // different assemblies are removed by the shared set.
        foreach (var assembly in assemblies.Distinct())
        {
            AddRoutes(assembly, routes, seen);
        }

        return [.. routes];
    }

    /// <summary>
    /// Whether the assembly names the components library among its references; null when its
    /// references cannot be read.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "A reference the trimmer removed fails to load and is skipped: it routes no page anyone can visit. References that cannot be read keep the assembly's own routes and mark the discovery incomplete, which is reported.")]
    private static bool? UsesComponents(Assembly assembly)
    {
        try
        {
            return assembly.GetReferencedAssemblies().Any(r => string.Equals(r.Name, _componentsName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // This package's own assembly and the framework's are left out of the walk.
    private static bool IsSkipped(AssemblyName name)
    {
        return name.Name == _ownName || IsFramework(name);
    }

    /// <summary>
    /// Whether the name is signed with one of the framework's public key tokens. An unsigned name,
    /// or one whose token cannot be read, is not a framework name.
    /// </summary>
    internal static bool IsFramework(AssemblyName name)
    {
        byte[]? token;

        try
        {
            token = name.GetPublicKeyToken();
        }
        catch (Exception)
        {
            return false;
        }

        // A public key token is eight bytes, so any other length, including the empty token of an
        // unsigned name, is treated as not framework.
        return token is { Length: 8 } && _frameworkKeyTokens.Contains(Convert.ToHexStringLower(token));
    }

    /// <summary>
    /// The public key tokens of the framework's assemblies, in lower-case hex.
    /// </summary>
    private static readonly HashSet<string> _frameworkKeyTokens = ["b77a5c561934e089", "b03f5f7f11d50a3a", "cc7b13ffcd2ddd51", "7cec85d7bea7798e", "adb9793829ddae60", "31bf3856ad364e35"];

    /// <summary>The name of the assembly that defines <see cref="IComponent"/>: an assembly referencing it may carry pages.</summary>
    private static readonly string _componentsName = typeof(IComponent).Assembly.GetName().Name!;

    /// <summary>This package's own assembly: it carries no routes and the walk does not enter it.</summary>
    private static readonly string _ownName = typeof(BelemetryPageRoutes).Assembly.GetName().Name!;

    // Public exported types only: the `IComponent` implementers `@page` compiles, with the
    // templates of their `RouteAttribute`s, each template once.
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "As for the Blazor router, which finds its routes the same way: an app's own assemblies are not trimmed, and a component the trimmer removed is a page nobody can visit.")]
    private static void AddRoutes(Assembly assembly, List<string> routes, HashSet<string> seen)
    {
        Type[] types;

        try
        {
            types = assembly.GetExportedTypes();
        }
        catch (Exception)
        {
            // An assembly whose exported types cannot be listed adds nothing, and this does not
            // mark the discovery incomplete.
            return;
        }

        foreach (var type in types)
        {
            if (typeof(IComponent).IsAssignableFrom(type))
            {
                try
                {
                    // Inherited route attributes are ignored, so a page derived from another page
                    // contributes only the templates it declares itself.
                    foreach (RouteAttribute attribute in type.GetCustomAttributes<RouteAttribute>(inherit: false))
                    {
                        // Blank templates are dropped and never enter the seen set.
                        if (!string.IsNullOrWhiteSpace(attribute.Template) && seen.Add(attribute.Template))
                        {
                            routes.Add(attribute.Template);
                        }
                    }
                }
                catch (Exception)
                {
                    // A type whose attributes cannot be read contributes nothing.
                }
            }
        }
    }
}
