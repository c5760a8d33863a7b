namespace Bit.Blow;

/// <summary>
/// Orthogonal edge routing around blocked rectangles (nodes):
/// a grid graph is built from the unique x/y coordinates of the obstacles plus
/// the pin stubs; cells crossed by an obstacle are blocked, and the cheapest
/// center-to-center walk stepping along the allowed grid lines is found with a
/// bend penalty and an A*-style heuristic. Returns <c>null</c> when no single
/// <c>Path</c> could be built, so layers can fall back to straight paths.
/// </summary>
public static class BlowEdgeRouting
{
    /// <summary>
    /// Computes orthogonal routed points from the source pin going outward along
    /// <paramref name="sourceSide"/> (and then to the target pin). The first
    /// point is exactly the source pin and the last exactly the target pin, so
    /// users always grab the actual ports. <c>null</c> when every route is
    /// blocked or the obstacles outnumber <see cref="BlowRoutingOptions.MaxObstacles"/>.
    /// </summary>
    public static IReadOnlyList<BlowXYPosition>? Orthogonal(BlowXYPosition source,
        BlowPosition sourceSide, BlowXYPosition target, BlowPosition targetSide,
        IReadOnlyList<BlowRect> obstacles, BlowRoutingOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(obstacles);
        BlowRoutingOptions opts = options ?? new BlowRoutingOptions();
        double margin = Math.Max(0, opts.Margin);
        // Forcing the stub past the margin puts each stub endpoint outside its own node's grown
        // rect. For example, margin 10 with StubLength 5 gives a stub of 11.
        double stub = Math.Max(opts.StubLength, margin + 1);
        var (sdx, sdy) = Direction(sourceSide);
        var (tdx, tdy) = Direction(targetSide);
        var start = new BlowXYPosition(source.X + (sdx * stub), source.Y + (sdy * stub));
        var goal = new BlowXYPosition(target.X + (tdx * stub), target.Y + (tdy * stub));
        var grown = new List<BlowRect>(obstacles.Count);

        foreach (BlowRect rect in obstacles)
        {
            BlowRect r = new BlowRect(rect.X - margin, rect.Y - margin,
                rect.Width + (2 * margin), rect.Height + (2 * margin));
            // When growing a node swallows a pin stub's own endpoint, keep
            // the real rect (the stub legs detour around it); only when the
            // real rect itself holds the endpoint is the obstacle dropped.
            if (StrictlyInside(r, start) || StrictlyInside(r, goal))
            {
                // The obstacle is dropped only when a pin's endpoint lies inside the ungrown rect,
                // because no route could ever leave it.
                if (StrictlyInside(rect, start) || StrictlyInside(rect, goal))
                    continue;
                r = rect;
            }
            grown.Add(r);
        }

        // Only obstacles that were kept count toward the limit, and the count is checked before
        // any grid is built.
        if (grown.Count > opts.MaxObstacles)
            return null;

        // The midpoints give a Z-shaped route a middle line to turn on. For example, start.X 0 and
        // goal.X 100 add x = 50.
        var xSet = new SortedSet<double> { start.X, goal.X, (start.X + goal.X) / 2 };
        var ySet = new SortedSet<double> { start.Y, goal.Y, (start.Y + goal.Y) / 2 };

        foreach (BlowRect r in grown)
        {
            xSet.Add(r.Left);
            xSet.Add(r.Right);
            ySet.Add(r.Top);
            ySet.Add(r.Bottom);
        }

        double[] gridX = xSet.ToArray();
        double[] gridY = ySet.ToArray();
        int width = gridX.Length, height = gridY.Length;
        var blocked = new bool[width * height];
        // Edge a=(x,y)-(x+1,y) is allowed unless strictly crossed by an
        // obstacle; edge a=(x,y)-(x,y+1) likewise.
        var hBlocked = new bool[width * height];
        var vBlocked = new bool[width * height];

        foreach (BlowRect r in grown)
        {
            // Every rect edge was added to the sets, so each search returns an exact index and
            // never a negative one.
            int left = Array.BinarySearch(gridX, r.Left), right = Array.BinarySearch(gridX, r.Right);
            int top = Array.BinarySearch(gridY, r.Top), bottom = Array.BinarySearch(gridY, r.Bottom);

            for (int x = left; x <= right; x++)
                for (int y = top; y <= bottom; y++)
                {
                    // Grid points on a rect's border stay walkable, so routes can hug the grown
                    // box. Only interior points are blocked.
                    bool insideX = x > left && x < right, insideY = y > top && y < bottom;
                    if (insideX && insideY)
                        blocked[(y * width) + x] = true;
                    // Each segment is stored at its left or top endpoint. Segments along a rect's
                    // top and bottom rows stay open.
                    if (x < right && insideY)
                        hBlocked[(y * width) + x] = true;
                    if (y < bottom && insideX)
                        vBlocked[(y * width) + x] = true;
                }
        }

        int sx0 = Array.BinarySearch(gridX, start.X), sy0 = Array.BinarySearch(gridY, start.Y);
        int tx0 = Array.BinarySearch(gridX, goal.X), ty0 = Array.BinarySearch(gridY, goal.Y);
        int startIndex = (sy0 * width) + sx0, goalIndex = (ty0 * width) + tx0;

        // The search can't start or end at a point inside a grown obstacle, so the edge has no
        // route.
        if (blocked[startIndex] || blocked[goalIndex])
            return null;

        // The start state counts as already moving along the source axis. A first step straight
        // out costs no bend, but a sideways one pays BendPenalty.
        int sourceAxis = sdx == 0 ? 1 : 0, targetAxis = tdx == 0 ? 1 : 0;
        // State = node * 2 + axis the walker arrived along, so turning onto a
        // different axis costs a bend.
        var cost = new double[width * height * 2];
        Array.Fill(cost, double.PositiveInfinity);
        var previous = new int[width * height * 2];
        Array.Fill(previous, -1);
        var queue = new PriorityQueue<int, double>();

        double Heuristic(int index) => Math.Abs(gridX[index % width] - goal.X) +
                                       Math.Abs(gridY[index / width] - goal.Y);

        int startState = (startIndex * 2) + sourceAxis;
        cost[startState] = 0;
        queue.Enqueue(startState, Heuristic(startIndex));
        int goalState = -1;
        double best = double.PositiveInfinity;

        while (queue.TryDequeue(out var state, out double priority))
        {
            // The heuristic is Manhattan distance, which never exceeds the remaining cost while
            // BendPenalty is not negative. So once the queue reaches best, no cheaper arrival is
            // left.
            if (priority >= best)
                break;

            int index = state / 2;

            // Subtracting the heuristic recovers the cost this entry had when it was queued. The
            // 1e-9 absorbs floating-point error.
            if (priority - Heuristic(index) > cost[state] + 1e-9)
                continue; // stale queue entry, superseded by a cheaper route

            if (index == goalIndex)
            {
                // The last leg runs along the target axis, so arriving along the other axis still
                // needs one more bend.
                double arrival = cost[state] + (state % 2 == targetAxis ? 0 : opts.BendPenalty);
                if (arrival < best)
                {
                    best = arrival;
                    goalState = state;
                }
                // The goal can be reached along either axis, so the search keeps going and an
                // arrival with a lower total can still replace this one.
                continue;
            }

            int ix = index % width, iy = index / width;
            int axis = state % 2;

            void Step(int nx, int ny, int moveAxis, bool open)
            {
                if (!open)
                    return;

                int next = (ny * width) + nx;
                if (blocked[next])
                    return;

                double dist = Math.Abs(gridX[nx] - gridX[ix]) + Math.Abs(gridY[ny] - gridY[iy]);
                double newCost = cost[state] + dist + (moveAxis == axis ? 0 : opts.BendPenalty);
                int nextState = (next * 2) + moveAxis;

                if (newCost >= cost[nextState] - 1e-9)
                    return;

                cost[nextState] = newCost;
                previous[nextState] = state;
                queue.Enqueue(nextState, newCost + Heuristic(next));
            }

            Step(ix + 1, iy, 0, ix < width - 1 && !hBlocked[index]);
            // The segment to the left is stored at the left neighbour's index.
            Step(ix - 1, iy, 0, ix > 0 && !hBlocked[index - 1]);
            Step(ix, iy + 1, 1, iy < height - 1 && !vBlocked[index]);
            // The segment above is stored at the index one row up.
            Step(ix, iy - 1, 1, iy > 0 && !vBlocked[index - width]);
        }

        if (goalState < 0)
            return null;

        // The path is collected backwards from the target and reversed below. The goal state's own
        // node is already in the list, so the walk begins at its predecessor.
        var points = new List<BlowXYPosition> { target, goal };
        int walker = previous[goalState];

        while (walker >= 0)
        {
            int index = walker / 2;
            points.Add(new BlowXYPosition(gridX[index % width], gridY[index / width]));
            walker = previous[walker];
        }

        points.Add(source);
        points.Reverse();
        return Simplify(points);
    }

    /// <summary>
    /// One-call routed path + midpoint label for a blocked edge, with the same
    /// rounded corners the layers use. Returns <c>null</c> when no route
    /// exists, so the caller can keep its plain straight Path fallback.
    /// </summary>
    public static BlowPathResult? Route(BlowXYPosition source, BlowPosition sourceSide,
        BlowXYPosition target, BlowPosition targetSide, IReadOnlyList<BlowRect> obstacles,
        BlowRoutingOptions? options = null)
    {
        IReadOnlyList<BlowXYPosition>? points = Orthogonal(source, sourceSide, target,
            targetSide, obstacles, options);

        if (points is null)
            return null;

        var (labelX, labelY) = HalfwayAlong(points);
        return new BlowPathResult(BlowEdgePath.RoundedPath(points, options?.BorderRadius ?? 6), labelX, labelY);
    }

    // The step (dx, dy) a pin takes away from its node, so the route leaves
    // only straight: a side, never a diagonal.
    private static (double Dx, double Dy) Direction(BlowPosition side) => side switch
    {
        BlowPosition.Left => (-1, 0),
        BlowPosition.Right => (1, 0),
        BlowPosition.Top => (0, -1),
        _ => (0, 1)
    };

    // Only the open interior counts: a stub endpoint touching the node's own
    // border (the norm for a freshly grown stub) is kept.
    private static bool StrictlyInside(BlowRect r, BlowXYPosition p) =>
        p.X > r.Left && p.X < r.Right && p.Y > r.Top && p.Y < r.Bottom;

    // Collapse repeated coordinates and merge collinear runs, so the final
    // Path string has the fewest segments for rounded corners to work with.
    private static List<BlowXYPosition> Simplify(List<BlowXYPosition> points)
    {
        var result = new List<BlowXYPosition>(points.Count);

        foreach (BlowXYPosition point in points)
        {
            if (result.Count > 0 && Near(result[^1].X, point.X) && Near(result[^1].Y, point.Y))
                continue;

            // Three collinear points keep only the outer two. For example, (0,0), (0,5), (0,9)
            // becomes (0,0), (0,9). A run that doubles back on the same line is merged the same
            // way.
            if (result.Count >= 2 &&
                (Near(result[^2].X, result[^1].X) && Near(result[^1].X, point.X) ||
                Near(result[^2].Y, result[^1].Y) && Near(result[^1].Y, point.Y)))
            {
                result[^1] = point;
                continue;
            }

            result.Add(point);
        }

        return result;
    }

    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;

    private static (double X, double Y) HalfwayAlong(IReadOnlyList<BlowXYPosition> points)
    {
        double Length(BlowXYPosition i, BlowXYPosition j) =>
            Math.Abs(j.X - i.X) + Math.Abs(j.Y - i.Y);

        double total = 0;
        for (int i = 1; i < points.Count; i++)
            total += Length(points[i - 1], points[i]);

        double remaining = total / 2;

        for (int i = 1; i < points.Count; i++)
        {
            double length = Length(points[i - 1], points[i]);

            // Zero-length segments are skipped to avoid dividing by zero. For example, segments of
            // 10 and 30 give a total of 40 and a remainder of 20. That leaves 10 to cover on the
            // second segment, so t = 10/30.
            if (remaining <= length && length > 0)
            {
                double t = remaining / length;
                return (points[i - 1].X + ((points[i].X - points[i - 1].X) * t),
                    points[i - 1].Y + ((points[i].Y - points[i - 1].Y) * t));
            }

            remaining -= length;
        }

        // This is reached only when every segment has zero length.
        return (points[^1].X, points[^1].Y);
    }
}

/// <summary>Routed orthogonal path plus its halfway label position.</summary>
public readonly record struct BlowPathResult(string Path, double LabelX, double LabelY);
