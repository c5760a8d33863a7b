using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Bit.Brouter;

/// <summary>
/// Shows the page whose [Route] template fits the current address: the pages are the components
/// of <see cref="AppAssembly"/> and <see cref="AdditionalAssemblies"/>. Follows link clicks and
/// every navigation through NavigationManager.
/// </summary>
public class Brouter : IComponent, IHandleAfterRender, IDisposable
{
    private static readonly ConcurrentDictionary<string, BrouteTemplate[]> routeTables = new();

    private RenderHandle renderHandle;
    private bool navigationInterceptionEnabled;

    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    [Inject] private INavigationInterception NavigationInterception { get; set; } = default!;

    /// <summary>
    /// The assembly whose components are searched for pages.
    /// </summary>
    [Parameter, EditorRequired] public Assembly AppAssembly { get; set; } = default!;

    /// <summary>
    /// More assemblies to search; read again at each render.
    /// </summary>
    [Parameter] public IEnumerable<Assembly>? AdditionalAssemblies { get; set; }

    /// <summary>
    /// Rendered before the page; may declare inline routes.
    /// </summary>
    [Parameter] public RenderFragment? Routes { get; set; }

    [Parameter, EditorRequired] public RenderFragment<RouteData> Found { get; set; } = default!;

    [Parameter, EditorRequired] public RenderFragment<BrouterLocation> NotFound { get; set; } = default!;

    /// <summary>
    /// Shown while a navigation is in progress.
    /// </summary>
    [Parameter] public RenderFragment? Navigating { get; set; }

    public void Attach(RenderHandle renderHandle)
    {
        this.renderHandle = renderHandle;
        NavigationManager.LocationChanged += OnLocationChanged;
    }

    public Task SetParametersAsync(ParameterView parameters)
    {
        parameters.SetParameterProperties(this);

        if (AppAssembly is null)
            throw new InvalidOperationException($"The {nameof(Brouter)} component needs a value for its {nameof(AppAssembly)} parameter.");

        Refresh();
        return Task.CompletedTask;
    }

    public async Task OnAfterRenderAsync()
    {
        if (navigationInterceptionEnabled is false)
        {
            navigationInterceptionEnabled = true;
            // Lets the browser hand link clicks inside the app to NavigationManager.
            await NavigationInterception.EnableNavigationInterceptionAsync();
        }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        _ = renderHandle.Dispatcher.InvokeAsync(Refresh);
    }

    private void Refresh()
    {
        var location = LocationOf(NavigationManager.Uri);
        var path = location.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

        RouteData? routeData = null;
        foreach (var route in RouteTable())
        {
            if (route.Match(path) is { } values)
            {
                routeData = new RouteData(route.PageType, values) { Template = route.Template };
                break;
            }
        }

        renderHandle.Render(builder =>
        {
            builder.AddContent(0, Routes);
            if (routeData is not null)
            {
                builder.AddContent(1, Found, routeData);
            }
            else
            {
                builder.AddContent(2, NotFound, location);
            }
        });
    }

    private BrouterLocation LocationOf(string uri)
    {
        var relative = NavigationManager.ToBaseRelativePath(uri);
        var fragmentStart = relative.IndexOf('#');
        var fragment = fragmentStart < 0 ? "" : relative[fragmentStart..];
        relative = fragmentStart < 0 ? relative : relative[..fragmentStart];
        var queryStart = relative.IndexOf('?');

        return new BrouterLocation
        {
            Url = uri,
            Path = "/" + (queryStart < 0 ? relative : relative[..queryStart]),
            Query = queryStart < 0 ? "" : relative[queryStart..],
            Fragment = fragment
        };
    }

    /// <summary>
    /// The templates of all pages, most specific first.
    /// </summary>
    private BrouteTemplate[] RouteTable()
    {
        var assemblies = new[] { AppAssembly }.Concat(AdditionalAssemblies ?? []).Distinct().ToArray();
        var key = string.Join(";", assemblies.Select(a => a.FullName));

        return routeTables.GetOrAdd(key, _ =>
        [
            .. assemblies
                .SelectMany(assembly => assembly.ExportedTypes)
                .Where(type => typeof(IComponent).IsAssignableFrom(type) && type.IsAbstract is false)
                .SelectMany(type => type.GetCustomAttributes<RouteAttribute>(inherit: false).Select(route => new BrouteTemplate(route.Template, type)))
                .Order(Comparer<BrouteTemplate>.Create((a, b) => ComparePrecedence(a.Precedence, b.Precedence)))
        ]);
    }

    /// <summary>
    /// Segment by segment; where one template ends first, it is the more specific.
    /// </summary>
    private static int ComparePrecedence(int[] a, int[] b)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : -1;
            var y = i < b.Length ? b[i] : -1;
            if (x != y)
                return x.CompareTo(y);
        }
        return 0;
    }

    public void Dispose()
    {
        NavigationManager.LocationChanged -= OnLocationChanged;
    }
}
