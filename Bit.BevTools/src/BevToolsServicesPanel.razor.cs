#nullable enable
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

/// <summary>The services panel: the service graph as a lifetime-coloured tree, flat table and
/// dependency-cycle detection. Built from the registrations BevTools already captured at attach;
/// nothing is resolved, so opening the panel triggers no factory or constructor.</summary>
public partial class BevToolsServicesPanel : BevToolsTab
{
    /// <summary>
    /// Rows shown in the table after filtering; rebuilt by every OnParametersSet call, so it never
    /// holds shadowed registrations.
    /// </summary>
    private List<BevToolsServiceInfo> _rows = [];
    private List<BevToolsDiagnostic> _findings = [];
    private List<string> _componentConsumers = [];
    /// <summary>Cached per-component injected services. Component types are static for the
    /// process, so one reflection pass per component type serves every render.</summary>
    private static readonly ConcurrentDictionary<Type, Type[]> InjectedTypeCache = new();
    private BevToolsServiceInfo? _selected;
    private bool _showFramework;

    /// <summary>Filter text of this panel; it may carry an inline lifetime token ("lifetime:scoped").</summary>
    private string Query => Ui.GetQuery("services");

    /// <summary>
    /// Recomputes rows, selection, findings and component consumers from the graph; UI handlers
    /// call it directly because changing the filter, checkbox or selection sets no parameter. With
    /// no graph it returns early and the previous lists stay as they were.
    /// </summary>
    protected override void OnParametersSet()
    {
        var graph = Host.Graph;
        if (graph is null) return;
        // The text filter also lifts framework hiding: any text lets framework services through
        // even with the checkbox off.
        var filter = BevToolsQueryFilter.Parse(Query);
        var lifetime = filter.Token("lifetime");
        // Registrations shadowed by a later one are hidden; the last registration wins.
        _rows = graph.Services
            .Where(s => _showFramework || !s.IsFramework || filter.HasText)
            .Where(s => !s.IsShadowed)
            .Where(e => filter.MatchesText(e.ServiceTypeName, e.ServiceType.FullName, e.ImplementationName))
            .Where(f => lifetime is null || BevToolsFmt.Lifetime(f.Lifetime).StartsWith(lifetime, StringComparison.OrdinalIgnoreCase))
            .OrderBy(g => g.IsFramework).ThenBy(h => h.ServiceTypeName).ToList();
        // A filter that names a service type exactly selects that service.
        if (_selected is null && filter.Terms.Count == 1 && _rows.Count > 0
            && _rows[0].ServiceTypeName.Equals(filter.Terms[0], StringComparison.OrdinalIgnoreCase))
            _selected = _rows[0];
        if (_selected is { } s)
        {
            // Findings are matched by the service's short type name appearing in evidence or
            // title, ordinal and case-sensitive, so a name contained in a longer one also matches.
            _findings = [.. graph.Findings.Where(d =>
                d.Evidence.Contains(s.ServiceTypeName, StringComparison.Ordinal)
                || d.Title.Contains(s.ServiceTypeName, StringComparison.Ordinal))];
            // Services are consumed by components through [Inject] as well as through constructors.
            _componentConsumers = [.. Host.Session.Components.All
                .Where(c => !c.IsDisposed && !c.IsBevTools)
                .Where(c => Array.IndexOf(InjectedTypes(c.Type), s.ServiceType) >= 0)
                .Select(c => c.DisplayName)
                .Distinct()
                .OrderBy(n => n)];
        }
    }

    /// <summary>
    /// Reflects public and non-public instance properties marked [Inject], inherited ones included;
    /// a type injected twice counts once.
    /// </summary>
    private static Type[] InjectedTypes(Type componentType) => InjectedTypeCache.GetOrAdd(componentType,
        static t => [.. SelfAndBases(t).SelectMany(x => x.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            .Where(p => p.IsDefined(typeof(InjectAttribute), inherit: true))
            .Select(p => p.PropertyType)
            .Distinct()]);

    private static IEnumerable<Type> SelfAndBases(Type type)
    {
        for (Type? current = type; current is not null; current = current.BaseType)
            yield return current;
    }

    private void OnQuery(string value)
    {
        Ui.SetQuery("services", value);
        // The filter defines the view; a stale selection elsewhere would split it in two.
        _selected = null;
        OnParametersSet();
    }

    private RenderFragment DependencyTree(BevToolsServiceInfo service, int depth, HashSet<int> visited)
        => __builder =>
        {
            // The shared visited set stops cycles and also shows a service reached by two paths
            // only once; the depth cap limits the tree to seven levels.
            if (depth > 6 || !visited.Add(service.Index)) return;
            foreach (var dep in service.Dependencies)
            {
                // A singleton holding a scoped or transient dependency keeps it alive for the
                // process, so that edge is flagged as captive.
                var captive = service.Lifetime == BevToolsLifetime.Singleton && dep.Lifetime != BevToolsLifetime.Singleton;
                __builder.OpenElement(176, "div");
                // Indent grows with depth: at depth 2 this is padding-left:calc(2 *
                // var(--bev-indent)).
                __builder.AddAttribute(177, "style", "padding-left:calc(" + depth.ToString() + " * var(--bev-indent))");
                __builder.OpenElement(178, "button");
                __builder.AddAttribute(179, "type", "button");
                __builder.AddAttribute(180, "class", "bev-link bev-mono");
                __builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Clicking a dependency selects it and recomputes at once, so findings and
                    // consumers follow the new selection.
                    _selected = dep;
                    OnParametersSet();
                }));
                __builder.AddContent(182, dep.ServiceTypeName);
                __builder.CloseElement(); // button
                __builder.AddMarkupContent(183, "\r\n                ");
                __builder.OpenElement(184, "span");
                __builder.AddAttribute(185, "class", "bev-chip bev-" + BevToolsFmt.Lifetime(dep.Lifetime));
                __builder.AddContent(186, BevToolsFmt.Lifetime(dep.Lifetime));
                __builder.CloseElement(); // span
                if (captive)
                {
                    __builder.AddMarkupContent(187, "<span class=\"bev-chip bev-err\">captive</span>");
                }
                __builder.CloseElement(); // div
                __builder.AddContent(188, DependencyTree(dep, depth + 1, visited));
            }
        };
}
