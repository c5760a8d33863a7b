/*
 * Checks that the server maps each method of each interface deriving from IAppController at the
 * same route and verb the client proxy builds for it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Bit.Fabric.Client.Core.Infrastructure.Services;
using Bit.Fabric.Shared;

namespace Bit.Fabric.Server.Tests;

public class RoutesTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public void Every_method_of_every_controller_interface_is_answered_at_the_route_and_verb_the_proxy_calls()
    {
        // An endpoint without HttpMethodMetadata gets an empty verb list, so no method can match
        // it.
        var endpoints = server.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Select(e => (Route: e.RoutePattern.RawText, Verbs: e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? []))
            .ToArray();
        // A method is GET when it carries HttpGetAttribute, including inherited, and POST
        // otherwise; its route is api/v1/, then the proxy's controller name, then the method name.
        var methods = typeof(IAppController).Assembly.GetTypes()
            .Where(t => t.IsInterface && t != typeof(IAppController) && typeof(IAppController).IsAssignableFrom(t))
            .SelectMany(t => t.GetMethods().Select(m => (Route: $"api/v1/{AppControllerProxy.ControllerNameOf(t)}/{m.Name}", Verb: m.IsDefined(typeof(HttpGetAttribute), true) ? "GET" : "POST")))
            .ToArray();

        // Pinning the count means that adding or removing an interface method makes this test fail
        // until the number is updated.
        Assert.Equal(48, methods.Length);
        Assert.All(methods, method => Assert.Contains(endpoints, e => e.Route == method.Route && e.Verbs.Contains(method.Verb)));
    }
}
