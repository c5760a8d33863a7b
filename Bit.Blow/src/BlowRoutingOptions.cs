namespace Bit.Blow;

/// <summary>
/// Settings of the built-in orthogonal router; also the router itself, so an instance can be
/// passed wherever an <see cref="IBlowEdgeRouter"/> is expected.
/// </summary>
public sealed class BlowRoutingOptions : IBlowEdgeRouter
{
    /// <summary>The router used when none is configured.</summary>
    public static readonly BlowRoutingOptions Default = new();

    /// <summary>The clearance kept around every obstacle, in pixels.</summary>
    public double Margin { get; init; } = 10;

    /// <summary>How far a route leaves its pin straight before it may turn.</summary>
    public double StubLength { get; init; } = 20;

    /// <summary>The extra cost of each bend, in pixels of length.</summary>
    public double BendPenalty { get; init; } = 40;

    /// <summary>The radius of the rounded corners.</summary>
    public double BorderRadius { get; init; } = 6;

    /// <summary>Above this many obstacles no route is computed.</summary>
    public int MaxObstacles { get; init; } = 200;

    public BlowPathResult? Route(BlowRouteRequest request)
        => BlowEdgeRouting.Route(request.Source, request.SourcePosition, request.Target, request.TargetPosition,
            request.Obstacles, this);
}

/// <summary>
/// What a router is asked: the edge, its two pins with the sides they leave from, and the
/// rectangles to keep clear of.
/// </summary>
public sealed record BlowRouteRequest(BlowEdge Edge, BlowXYPosition Source, BlowPosition SourcePosition,
    BlowXYPosition Target, BlowPosition TargetPosition, IReadOnlyList<BlowRect> Obstacles);
