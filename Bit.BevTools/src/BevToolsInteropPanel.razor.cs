/*
 * Lists JavaScript interop calls newest first and per-identifier aggregates, both filtered by the
 * query kept in Ui under "interop". OnParametersSet parses the query, filters the call snapshot,
 * totals the calls it shows and keeps the aggregates that match. OnQuery stores a new query and
 * reruns the same filtering.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bit.BevTools;

/// <summary>
/// The JS interop tab: calls from .NET to JavaScript and callbacks from JavaScript into .NET, with durations aggregated
/// per identifier and the recent calls listed newest first.
/// </summary>
public partial class BevToolsInteropPanel
{
    private BevToolsJsInteropAggregate[] _aggregates = [];
    private List<BevToolsJsInteropRecord> _calls = [];
    private int _callCount;

    private string Query => Ui.GetQuery("interop");

    protected override void OnParametersSet()
    {
        var filter = BevToolsQueryFilter.Parse(Query);
        foreach (var token in filter.Tokens)
        {
            // Each parsed token is added back to the terms as its key:value text.
            filter.Terms.Add(token.Key + ":" + token.Value);
        }

        _calls = Session.Interop.Snapshot().Reverse().Where(c => filter.MatchesText(c.Identifier, c.ComponentName, c.ResultType, c.Error, c.Direction.ToString())).ToList();
        // One record can stand for several alike calls, so the total is the sum of their
        // CallCount.
        _callCount = _calls.Sum(c => c.CallCount);
        var matchingCalls = _calls.Select(c => (c.Identifier, c.Direction)).ToHashSet();
        // An aggregate also stays when a listed call shares its identifier and direction, so a
        // query matching only a component name still keeps the aggregates of that component's
        // calls.
        _aggregates = Session.Interop.Aggregates().Where(a => filter.MatchesText(a.Identifier, a.Direction.ToString()) || matchingCalls.Contains((a.Identifier, a.Direction))).OrderByDescending(a => a.TotalMs).ToArray();
    }

    private static string CallTitle(BevToolsJsInteropRecord c) => "args: " + (c.ArgumentTypes ?? "none") + (c.CallCount > 1 ? " · " + c.CallCount + " calls alike, their individual times not known" : "");

    private static string? DurationTitle(BevToolsJsInteropRecord c) => c.CallCount <= 1 ? null : BevToolsFmt.Ms(c.TotalDurationMs) + " in all, the longest " + BevToolsFmt.Ms(c.DurationMs);

    private void OnQuery(string value)
    {
        Ui.SetQuery("interop", value);
        // The query is read from Ui, so the lists are rebuilt here by hand.
        OnParametersSet();
    }
}
