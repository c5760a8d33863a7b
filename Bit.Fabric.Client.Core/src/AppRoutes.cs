/*
 * Renders AppRouter over this component's assembly plus every loaded assembly whose name contains
 * "Bit.Fabric.Client". A matched route passes its RouteData to AppRouteDataPublisher, then renders
 * through AuthorizeRouteView, with LoadingComponent while authorizing and NotAuthorizedPage when
 * denied. An unmatched location passes null to the same publisher and shows NotFoundPage.
 * LoadingComponent also covers navigation.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Bit.Brouter;

namespace Bit.Fabric.Client.Core.Components;

public class AppRoutes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Routes is an empty fragment, so nothing is rendered for it.
        RenderFragment routes = routesBuilder => { };

        RenderFragment<RouteData> found = routeData => foundBuilder =>
        {
            foundBuilder.OpenComponent<AppRouteDataPublisher>(5);
            foundBuilder.AddComponentParameter(6, "RouteData", routeData);
            foundBuilder.CloseComponent();
            foundBuilder.AddMarkupContent(7, "\n        ");

            RenderFragment authorizing = authorizingBuilder =>
            {
                authorizingBuilder.OpenComponent<LoadingComponent>(11);
                authorizingBuilder.CloseComponent();
            };

            RenderFragment<AuthenticationState> notAuthorized = context => notAuthorizedBuilder =>
            {
                notAuthorizedBuilder.OpenComponent<NotAuthorizedPage>(13);
                // Uses the enclosing routeData, so the denial page receives the type of the page
                // that was matched.
                notAuthorizedBuilder.AddComponentParameter(14, "PageType", routeData.PageType);
                notAuthorizedBuilder.CloseComponent();
            };

            foundBuilder.OpenComponent<AuthorizeRouteView>(8);
            foundBuilder.AddComponentParameter(9, "RouteData", routeData);
            foundBuilder.AddAttribute(10, "Authorizing", authorizing);
            foundBuilder.AddAttribute(12, "NotAuthorized", notAuthorized);
            foundBuilder.CloseComponent();
        };

        RenderFragment<BrouterLocation> notFound = context => notFoundBuilder =>
        {
            notFoundBuilder.OpenComponent<AppRouteDataPublisher>(16);
            // The cast gives the null a RouteData type; with no match there is no route data to
            // pass.
            notFoundBuilder.AddComponentParameter(17, "RouteData", (RouteData)null);
            notFoundBuilder.CloseComponent();
            notFoundBuilder.AddMarkupContent(18, "\n        ");
            notFoundBuilder.OpenComponent<NotFoundPage>(19);
            notFoundBuilder.CloseComponent();
        };

        RenderFragment navigating = navigatingBuilder =>
        {
            navigatingBuilder.OpenComponent<LoadingComponent>(21);
            navigatingBuilder.CloseComponent();
        };

        __builder.OpenComponent<AppRouter>(0);
        __builder.AddComponentParameter(1, "AppAssembly", GetType().Assembly);
        __builder.AddComponentParameter(2, "AdditionalAssemblies",
            AssemblyLoadContext.Default.Assemblies.Where(asm => asm.GetName().Name?.Contains("Bit.Fabric.Client") == true));
        __builder.AddAttribute(3, "Routes", routes);
        __builder.AddAttribute(4, "Found", found);
        // Sequence numbers are fixed per source position and jump from 4 to 15 because 5 through
        // 14 are used inside the Found fragment.
        __builder.AddAttribute(15, "NotFound", notFound);
        __builder.AddAttribute(20, "Navigating", navigating);
        __builder.CloseComponent();
    }
}
