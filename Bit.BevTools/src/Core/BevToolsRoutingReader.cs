/*
 * Builds a routing snapshot. It picks the assemblies to scan (the rendering Router's, else those
 * of the live routed pages, else the entry assembly) and gathers each exported, non-abstract
 * component that declares a RouteAttribute, with its authorization, render mode and layout. It
 * sorts them by first template and resolves the current URI against them. Match and Satisfies read
 * a subset of the route template syntax; the current route prefers a template whose page is
 * rendering.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.BevTools;

/// <summary>
/// Reads the app's route table (the <c>@page</c> components of the router's assemblies) and resolves the
/// browser's current URI against it.
/// </summary>
internal static class BevToolsRoutingReader
{
    public static BevToolsRoutingSnapshot Read(BevToolsSession session)
    {
        var (assemblies, source) = RouteAssemblies(session);
        var routes = new List<BevToolsRouteEntry>();
        foreach (var assembly in assemblies)
        {
            Type[] types;
            try
            {
                // GetExportedTypes can throw for some assemblies; such an assembly is skipped so
                // the rest of the route table is still read.
                types = assembly.GetExportedTypes();
            }
            catch
            {
                continue;
            }
            foreach (var type in types.Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                // Routes are read with inherit false, so only the type's own @page templates
                // count, while the authorization, render mode and layout attributes below are read
                // with inheritance.
                var templates = type.GetCustomAttributes<RouteAttribute>(false).Select(r => r.Template).ToList();
                if (templates.Count == 0)
                    continue;
                routes.Add(new BevToolsRouteEntry(
                    templates,
                    type.FullName,
                    BevToolsTypeNames.Short(type),
                    assembly.GetName().Name,
                    [.. type.GetCustomAttributes<AuthorizeAttribute>(true).Select(Describe)],
                    type.IsDefined(typeof(AllowAnonymousAttribute), true),
                    type.GetCustomAttribute<RenderModeAttribute>(true)?.Mode.GetType().Name,
                    type.GetCustomAttribute<LayoutAttribute>(true)?.LayoutType.FullName));
            }
        }
        routes.Sort((a, b) => string.CompareOrdinal(a.Templates?.FirstOrDefault(), b.Templates?.FirstOrDefault()));
        // An assembly with no name is listed as an empty string.
        return new BevToolsRoutingSnapshot(Current(session, routes), routes, [.. assemblies.Select(a => a.GetName().Name ?? "")], source);
    }

    /// <summary>The router's AppAssembly and AdditionalAssemblies when a Router renders; else the assemblies of the live pages.</summary>
    private static (List<Assembly> Assemblies, string Source) RouteAssemblies(BevToolsSession session)
    {
        var live = session.Components.All.Where(c => !c.IsDisposed).ToList();
        if (live.Select(c => c.Component).OfType<Router>().FirstOrDefault() is { } router)
        {
            var assemblies = new List<Assembly>();
            if (router.AppAssembly is { } app)
                assemblies.Add(app);
            assemblies.AddRange(router.AdditionalAssemblies ?? []);
            // Distinct removes an AppAssembly that is also listed among the additional assemblies.
            return ([.. assemblies.Distinct()], "Router.AppAssembly and AdditionalAssemblies");
        }
        var pages = live.Select(c => c.Type).Where(t => t.IsDefined(typeof(RouteAttribute), false)).Select(t => t.Assembly).Distinct().ToList();
        if (pages.Count > 0)
            return (pages, "the assemblies of the pages rendered in this session (no Router component was found)");
        var entry = Assembly.GetEntryAssembly();
        // With no entry assembly the list is empty, and the snapshot has no routes.
        return (entry is null ? [] : [entry], "the entry assembly (no Router component and no page was found)");
    }

    private static string Describe(AuthorizeAttribute authorize)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(authorize.Policy)) parts.Add("Policy = " + authorize.Policy);
        if (!string.IsNullOrEmpty(authorize.Roles)) parts.Add("Roles = " + authorize.Roles);
        if (!string.IsNullOrEmpty(authorize.AuthenticationSchemes)) parts.Add("AuthenticationSchemes = " + authorize.AuthenticationSchemes);
        // For example, Policy "Admin" with Roles "Ops" gives "[Authorize(Policy = Admin, Roles =
        // Ops)]", and an attribute with neither gives "[Authorize]".
        return "[Authorize" + (parts.Count == 0 ? "" : "(" + string.Join(", ", parts) + ")") + "]";
    }

    private static BevToolsCurrentRoute Current(BevToolsSession session, List<BevToolsRouteEntry> routes)
    {
        string? uri = null;
        // Stays empty when there is no NavigationManager or it throws, so the path becomes "/".
        string relative = "";
        try
        {
            var navigation = session.Services.GetService<NavigationManager>();
            uri = navigation?.Uri;
            if (navigation is not null)
                relative = navigation.ToBaseRelativePath(navigation.Uri);
        }
        catch (InvalidOperationException)
        {
            // Not initialized yet (prerendering without a request, or no renderer).
        }

        var queryAt = relative.IndexOfAny(['?', '#']);
        var path = "/" + (queryAt < 0 ? relative : relative[..queryAt]);
        // For "orders/5?x=1#top", queryAt is the '?', path is "/orders/5" and the query is "x=1".
        // When the '#' comes before any '?', the query is empty.
        var query = queryAt >= 0 && relative[queryAt] == '?' ? ParseQuery(relative[(queryAt + 1)..].Split('#')[0]) : [];

        // As the router picks: the page that renders wins, then the template with the most literal segments.
        var live = session.Components.All.Where(c => !c.IsDisposed).ToList();
        // True sorts before false when descending, so templates of rendering pages come first;
        // then fewer captured values win. With no match, FirstOrDefault yields a default tuple
        // whose Values is null.
        var match = routes
            .SelectMany(route => (route.Templates ?? []).Select(template => (Route: route, Template: template, Values: Match(template, path))))
            .Where(m => m.Values is not null)
            .OrderByDescending(m => live.Any(c => c.Type.FullName == m.Route.PageType))
            .ThenBy(m => m.Values!.Count)
            .FirstOrDefault();
        if (match.Values is { } values)
        {
            var instance = live.LastOrDefault(c => c.Type.FullName == match.Route.PageType);
            // The redacted URI is used, falling back to the path when no URI was read.
            return new BevToolsCurrentRoute(session.Redactor.RedactUrl(uri ?? path), match.Route.PageType, match.Route.PageDisplayName, instance?.InstanceId,
                match.Template, false, values, query, match.Route.Layout, "the route table, matched against the current path");
        }

        // No template matched: the page that renders, if any, still tells which page this is.
        var page = session.Components.All.LastOrDefault(c => !c.IsDisposed && c.Type.IsDefined(typeof(RouteAttribute), false));
        // The fallback takes the page's first RouteAttribute template and has no route values.
        return new BevToolsCurrentRoute(uri is null ? null : session.Redactor.RedactUrl(uri), page?.Type.FullName, page?.DisplayName, page?.InstanceId,
            page?.Type.GetCustomAttribute<RouteAttribute>()?.Template, page is not null, [], query,
            page?.Type.GetCustomAttribute<LayoutAttribute>(true)?.LayoutType.FullName,
            page is null ? "no route matches the current path" : "the page component that renders (no template matched the path)");
    }

    private static List<KeyValuePair<string, string?>> ParseQuery(string query)
        => [.. query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var equals = pair.IndexOf('=');
            return equals < 0
                ? new KeyValuePair<string, string?>(Uri.UnescapeDataString(pair), null)
                : new KeyValuePair<string, string?>(Uri.UnescapeDataString(pair[..equals]), Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' ')));
        })];

    /// <summary>The route values when <paramref name="template"/> matches <paramref name="path"/>: literal segments, {name}, {name?}, {name:constraint}, {*rest}.</summary>
    internal static List<KeyValuePair<string, string?>>? Match(string template, string path)
    {
        var parts = template.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments are dropped, so "/a//b/" splits to ["a", "b"], and "/" splits to nothing.
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var values = new List<KeyValuePair<string, string?>>();
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.StartsWith('{') && part.EndsWith('}'))
            {
                var name = part[1..^1];
                var catchAll = name.StartsWith('*');
                name = name.TrimStart('*');
                var optional = name.EndsWith('?');
                name = name.TrimEnd('?');
                var colon = name.IndexOf(':');
                var constraint = colon > 0 ? name[(colon + 1)..] : null;
                // For "{id:int?}", optional is true and the '?' is trimmed, leaving the name "id"
                // and the constraint "int".
                if (colon > 0) name = name[..colon];
                if (catchAll)
                {
                    // A catch-all takes the remaining segments joined with '/' ("" when none are
                    // left) and returns at once, so later template parts and the final length
                    // check are skipped.
                    values.Add(new(name, string.Join('/', segments.Skip(i))));
                    return values;
                }
                if (i >= segments.Length)
                {
                    if (!optional) return null;
                    // A missing optional parameter is recorded with a null value, and matching
                    // goes on.
                    values.Add(new(name, null));
                    continue;
                }
                // The segment is unescaped before the constraint check, so "%35" passes int.
                var value = Uri.UnescapeDataString(segments[i]);
                if (!Satisfies(constraint?.TrimEnd('?'), value))
                    return null;
                values.Add(new(name, value));
            }
            else if (i >= segments.Length || !string.Equals(part, segments[i], StringComparison.OrdinalIgnoreCase))
                return null;
        }
        // Extra path segments fail the match: "orders/{id:int}" against "/orders/5" gives [("id",
        // "5")], against "/orders/5/edit" gives null.
        return segments.Length <= parts.Length ? values : null;
    }

    /// <summary>
    /// An unknown constraint accepts any value. int, long and datetime parse with the current
    /// culture or the invariant culture as written, and decimal and float are both checked as
    /// double.
    /// </summary>
    private static bool Satisfies(string? constraint, string value) => constraint switch
    {
        null => true,
        "int" => int.TryParse(value, out _),
        "long" => long.TryParse(value, out _),
        "bool" => bool.TryParse(value, out _),
        "guid" => Guid.TryParse(value, out _),
        "decimal" or "double" or "float" => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _),
        "datetime" => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out _),
        _ => true,
    };
}
