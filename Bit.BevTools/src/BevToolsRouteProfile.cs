/*
 * Attributes each sampled render of non-hidden, non-BevTools components to the route of the latest
 * navigation at or before its timestamp, found by binary search over the sorted navigation times.
 * For each route it sums render count and milliseconds and keeps per-component totals. Visits are
 * counted from navigation titles. Routes come back ordered by total render time, each with its
 * three costliest components. Renders earlier than every navigation fall into a fixed bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bit.BevTools;

/// <summary>
/// Cost of a route, read off the event timeline: a render sampled at t is charged to the last navigation
/// at or before t.
/// </summary>
internal sealed record BevToolsRouteCost(string Route, int Visits, int Renders, double RenderMs, IReadOnlyList<(string Component, int Renders, double Ms)> Top);

internal static class BevToolsRouteProfile
{
    /// <summary>Bucket for renders that completed before the first navigation event in retention.</summary>
    internal const string BeforeFirst = "(before the oldest navigation BevTools holds)";

    public static List<BevToolsRouteCost> Build(BevToolsSession session)
    {
        var navigations = session.Timeline.Snapshot()
            .Where(e => e.Kind == BevToolsEventKind.Navigation)
            .OrderBy(e => e.Timestamp)
            .ToList();

        var bounds = navigations.Select(n => n.Timestamp).ToArray();
        var titles = navigations.Select(n => RouteOf(n.Title)).ToArray();

        var byRoute = new Dictionary<string, (int Renders, double Ms, Dictionary<string, (int, double)> ByComponent)>(StringComparer.Ordinal);

        foreach (var component in session.Components.All)
        {
            if (component.IsBevTools || component.IsHidden)
            {
                continue;
            }

            foreach (var sample in component.Renders)
            {
                // UpperBound counts navigations at or before the sample, so subtracting one gives
                // the last such navigation. For example, with bounds [10, 20, 30], a sample at 20
                // gives 2 - 1 = 1, while a sample at 5 gives -1, which goes to BeforeFirst.
                var index = UpperBound(bounds, sample.At) - 1;
                var route = index >= 0 ? titles[index] : BeforeFirst;

                if (!byRoute.TryGetValue(route, out var slot))
                {
                    slot = (0, 0, new Dictionary<string, (int, double)>(StringComparer.Ordinal));
                }

                var previous = slot.ByComponent.GetValueOrDefault(component.DisplayName);
                slot.ByComponent[component.DisplayName] = (previous.Item1 + 1, previous.Item2 + sample.DurationMs);
                byRoute[route] = (slot.Renders + 1, slot.Ms + sample.DurationMs, slot.ByComponent);
            }
        }

        // Routes without a matching navigation title, such as BeforeFirst, get zero visits through
        // GetValueOrDefault.
        var visits = titles.GroupBy(r => r, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        return byRoute
            .Select(t => new BevToolsRouteCost(
                t.Key,
                visits.GetValueOrDefault(t.Key),
                t.Value.Renders,
                t.Value.Ms,
                t.Value.ByComponent
                    .OrderByDescending(c => c.Value.Item2)
                    .Take(3)
                    .Select(c => (c.Key, c.Value.Item1, c.Value.Item2))
                    .ToList()))
            .OrderByDescending(r => r.RenderMs)
            .ToList();
    }

    private static string RouteOf(string title) => title switch
    {
        _ when title.StartsWith("Navigate to ", StringComparison.Ordinal) => title["Navigate to ".Length..],
        _ when title.StartsWith("Enhanced navigation to ", StringComparison.Ordinal)
            => BevToolsHttpMessageHandler.StripOrigin(title["Enhanced navigation to ".Length..]),
        _ => title,
    };

    /// <summary>Index of the first element strictly greater than <paramref name="value"/>.</summary>
    private static int UpperBound(DateTimeOffset[] sorted, DateTimeOffset value)
    {
        var low = 0;
        var high = sorted.Length;

        while (low < high)
        {
            // The unsigned shift keeps the midpoint non-negative even if the sum overflows.
            var middle = (low + high) >>> 1;
            // Using <= sends equal timestamps right, so a render at exactly a navigation's time is
            // charged to that navigation.
            if (sorted[middle] <= value)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }
}
