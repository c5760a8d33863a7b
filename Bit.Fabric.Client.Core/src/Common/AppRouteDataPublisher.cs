using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Common;

/// <summary>
/// Announces the route the router matched (null for an address no page matched), so parts of the
/// layout that show per-page state can follow it.
/// </summary>
public class AppRouteDataPublisher : ComponentBase
{
    public const string ROUTE_DATA_UPDATED = nameof(ROUTE_DATA_UPDATED);

    [Inject] private PubSubService PubSubService { get; set; } = default!;

    [Parameter] public RouteData? RouteData { get; set; }

    protected override void OnParametersSet()
    {
        PubSubService.Publish(ROUTE_DATA_UPDATED, RouteData);
    }
}
