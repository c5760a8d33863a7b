namespace Bit.BevTools;

/// <summary>The app's routes and the current one, and where the routes were read from.</summary>
public sealed record BevToolsRoutingSnapshot(
    BevToolsCurrentRoute Current,
    IReadOnlyList<BevToolsRouteEntry> Routes,
    IReadOnlyList<string> RouteAssemblies,
    string RoutesSource);
