/*
 * Renders a profiling tab: a sortable, filterable table of render cost per component instance or
 * per type, beside sections for a comparison with an exported profile, one render batch's
 * breakdown, renders per page, recent batches and lifecycle cost per type. OnParametersSet does
 * the work: it turns the session's records into _rows, _batches, _typeMetrics and the batch tree.
 * BuildRenderTree then draws from those fields and reads the session only for a few counts and
 * titles. Most handlers change View or the "profiler" query and then call OnParametersSet
 * themselves, so the fields are fresh for the render that follows the event. Sorted durations are
 * cached per instance and per type, and the route table is rebuilt at most once per interval
 * through a delayed task.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace Bit.BevTools;

/// <summary>
/// Most of its state lives in View (Ui.Profiler) and in the "profiler" query slot. The private
/// fields below hold only what is derived from them and from Session.
/// </summary>
public class BevToolsProfilerPanel : BevToolsTab
{
    /// <summary>
    /// Caps the rows of the comparison table. When more components changed, a line under the table
    /// gives the remainder as a count.
    /// </summary>
    private const int MaxListedChanges = 200;

    // A batch has no fixed size, and a page renders hundreds of components:
    // decide in the work, draw in the browser.
    private const int MaxBatchTreeRows = 300;

    /// <summary>
    /// Serves three purposes: the rows per kind in the copied Markdown, the number of recent
    /// batches listed, and the figure quoted in the "… more" note. Changing it changes all three.
    /// </summary>
    private const int MarkdownRowsPerSection = 25;

    /// <summary>
    /// Keyed by instance id. Each value holds the RenderCount at caching time, the baseline cutoff
    /// used (null for all renders) and that instance's retained durations, sorted ascending. An
    /// entry is reused only while both the count and the cutoff still match. OnParametersSet prunes
    /// entries for instances the session no longer returns.
    /// </summary>
    private readonly Dictionary<long, (int Renders, DateTimeOffset? Since, double[] Sorted)> _durations = [];

    // Same reason, measured per type over the instances being shown: the instances of
    // one type render alike ("this list row is the slow one"), and this list holds
    // hundreds of them. Keyed by type: the instances are what the version describes.
    private readonly Dictionary<string, (long    Version, double P95, int Samples)> _typePercentiles = [];

    /// <summary>
    /// Materialized by OnParametersSet so that Virtualize, the row count in the toolbar and
    /// _maxTotal all see the same list.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Copied from the session on each OnParametersSet. While it is null no reset has happened, the
    /// "since reset" checkbox is not drawn and SinceBaseline is forced off.
    /// </summary>
    private DateTimeOffset? _baselineAt;

    private BevToolsProfilerView View => Ui.Profiler;

    /// <summary>
    /// The raw filter text. It can be null, and it may carry tokens such as "renders&gt;20" and
    /// "sort:max" next to plain text, which BevToolsQueryFilter separates.
    /// </summary>
    private string? Query => Ui.GetQuery("profiler");

    /// <summary>
    /// Clears the previous result before parsing, so a file that fails does not leave an old
    /// comparison under the new file name. Any exception from the read or the parse becomes
    /// ComparisonError, and the right pane shows that error in place of a result.
    /// </summary>
    private async Task CompareAsync(InputFileChangeEventArgs e)
    {
        View.Comparison = null;
        View.ComparedProfile = null;
        View.ComparisonError = null;
        View.ComparedFile = e.File.Name;
        try
        {
            // A file larger than the limit makes the browser-file stream fail while it is read,
            // which lands in the catch below like any parse error.
            await using var stream = e.File.OpenReadStream(MaxComparedExportBytes);
            View.ComparedProfile = await BevToolsRenderProfile.ParseAsync(stream);
            // Compares against a fresh profile of the current session, so the export is the
            // baseline and what rendered here is the current side.
            CompareAgain();
        }
        catch (Exception error)
        {
            View.ComparisonError = $"{e.File.Name}: {error.Message}";
        }
    }

    /// <summary>
    /// Reuses the export parsed earlier and kept in View.ComparedProfile, so "Compare again" after
    /// a Reset needs no new upload. With nothing parsed it does nothing.
    /// </summary>
    private void CompareAgain()
    {
        if (View.ComparedProfile is { } profile)
            View.Comparison = BevToolsProfileComparison.Compare(profile, BevToolsRenderProfile.Of(Session));
    }

    /// <summary>
    /// ComparedFile is left as it is. It is shown only while a comparison is set, and the next
    /// CompareAsync overwrites it.
    /// </summary>
    private void CloseComparison()
    {
        View.Comparison = null;
        View.ComparedProfile = null;
        View.ComparisonError = null;
    }

    /// <summary>
    /// Host.CopyAsync reports success as a bool, and the notification says which way it went.
    /// Without a comparison nothing is copied or announced.
    /// </summary>
    private async Task CopyComparisonAsync()
    {
        if (View.Comparison is not { } result) return;
        var copied = await Host.CopyAsync(result.ToMarkdown(MarkdownRowsPerSection));
        Host.Notify(copied ? "Comparison copied as Markdown" : "Clipboard unavailable");
    }

    /// <summary>
    /// 32L &lt;&lt; 20 is 33,554,432 bytes, the largest export CompareAsync will read.
    /// </summary>
    private const long MaxComparedExportBytes = 32L << 20;

    /// <summary>
    /// Switches to per-type rows and replaces the whole query with the display name, which drops
    /// any sort or renders&gt; tokens it held. includeDisposed can only turn disposed rows on: with
    /// false, the current setting is kept.
    /// </summary>
    private void FilterTo(string displayName, bool includeDisposed = false)
    {
        View.ByType = true;
        View.IncludeDisposed |= includeDisposed;
        Ui.SetQuery("profiler", displayName);
        OnParametersSet();
    }

    /// <summary>
    /// Unchanged falls into the empty default, but the comparison table filters Unchanged entries
    /// out before it labels any.
    /// </summary>
    private static string ChangeLabel(BevToolsProfileChangeKind kind) => kind switch
    {
        BevToolsProfileChangeKind.Regressed => "regressed",
        BevToolsProfileChangeKind.Improved  => "improved",
        BevToolsProfileChangeKind.New       => "new",
        BevToolsProfileChangeKind.Gone      => "gone",
        _ => "",
    };

    /// <summary>
    /// The rebuild is needed because _batchTimeline is built only while the time axis is chosen.
    /// Switching to it must build the timeline for the batch already selected.
    /// </summary>
    private void ShowBatchOnTimeAxis(bool onTimeAxis)
    {
        View.BatchOnTimeAxis = onTimeAxis;
        BuildBatchTree();
    }

    /// <summary>
    /// Setting _routesVersion to -1 makes RefreshRoutes build at once, ignoring the interval, so
    /// opening the section shows current data straight away. When hiding, RefreshRoutes returns
    /// early and the old table is kept unused.
    /// </summary>
    private void ToggleRoutes()
    {
        View.ShowRoutes = !View.ShowRoutes;
        _routesVersion = -1;
        OnParametersSet();
    }

    // Every render of every instance, grouped by the page it rendered on.
    private List<BevToolsRouteCost> _routes = [];
    /// <summary>
    /// The Session.Version the route table was built from. -1 means never built or invalidated, and
    /// it forces an immediate build.
    /// </summary>
    private long _routesVersion = -1;

    // One rebuild per interval at most: a burst of renders would otherwise walk
    // every instance's retained renders once per update.
    private static readonly TimeSpan RoutesInterval = TimeSpan.FromSeconds(1);

    // Set while a rebuild is scheduled, so a burst of updates costs one timer, not
    // one per update; cleared once the delayed rebuild has run.
    private bool _routesRebuildPending;

    /// <summary>
    /// Rebuilds at once when the table was invalidated or the last build is at least one interval
    /// old. Otherwise it schedules one delayed rebuild for the rest of the interval. Example: built
    /// at 0 s, an update at 0.3 s waits 0.7 s, and updates at 0.5 s and 0.8 s find the rebuild
    /// pending and return. Nothing happens while the section is hidden or the session has not
    /// changed since the build.
    /// </summary>
    private void RefreshRoutes()
    {
        if (!View.ShowRoutes || _routesVersion == Session.Version) return;
        // Time since the last build. Before any build _routesBuiltAt is 0, but _routesVersion is
        // then -1, which takes the immediate branch first.
        var wait = Stopwatch.GetElapsedTime(_routesBuiltAt);
        if (_routesVersion == -1 || wait >= RoutesInterval)
        {
            BuildRoutes();
            return;
        }
        if (_routesRebuildPending) return;

        _routesRebuildPending = true;
        // Fire-and-forget: the task is discarded, and RebuildRoutesLaterAsync catches what it
        // expects from a panel that has gone away.
        _ = RebuildRoutesLaterAsync(RoutesInterval - wait);
    }

    /// <summary>
    /// Records the version and the timestamp with the table, so RefreshRoutes can tell both whether
    /// it is stale and how long ago it was built.
    /// </summary>
    private void BuildRoutes()
    {
        _routes = BevToolsRouteProfile.Build(Session);
        _routesVersion = Session.Version;
        _routesBuiltAt = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// After the delay, InvokeAsync re-enters the component's dispatcher before fields are touched.
    /// The pending flag is cleared first so the next update can schedule again. The rebuild runs
    /// only if the section is still open and the session moved on. StateHasChanged is needed
    /// because no event triggered this render.
    /// </summary>
    private async Task RebuildRoutesLaterAsync(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay);
            await InvokeAsync(() =>
            {
                _routesRebuildPending = false;
                if (View.ShowRoutes && _routesVersion != Session.Version)
                {
                    BuildRoutes();
                    StateHasChanged();
                }
            });
        }
        catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException)
        {
            // The panel left; no one wants the route table any more.
        }
    }

    /// <summary>
    /// Stopwatch timestamp of the last BuildRoutes, read through Stopwatch.GetElapsedTime.
    /// </summary>
    private long _routesBuiltAt;

    /// <summary>
    /// Largest TotalRenderMs among _rows, used to scale the bar column, with 0 when there are no
    /// rows.
    /// </summary>
    private double _maxTotal;

    /// <summary>
    /// The sort actually applied. It can differ from View.Sorting when the query carries a sort
    /// token or when the mode forced a fallback. SortHeader reads these two fields to mark the
    /// active column.
    /// </summary>
    private string _sortKey = "total";
    private bool _sortAscending;

    // The filter can ask for a sort as well as the header: a link can point here. A sort
    // the mode cannot show falls back to the total.
    protected override void OnParametersSet()
    {
        _baselineAt = Session.Components.BaselineAt;
        // A session whose baseline went away cannot show the window, so the flag is turned off
        // instead of showing empty counters.
        if (_baselineAt is null) View.SinceBaseline = false;

        var filter = BevToolsQueryFilter.Parse(Query);
        // A query token wins over the header sort. Only "name" sorts ascending; every other
        // requested key sorts costliest first.
        if (filter.Token("sort")?.ToLowerInvariant() is { } requested)
        {
            _sortKey = requested;
            _sortAscending = requested == "name";
        }
        else
        {
            _sortKey = View.Sorting.Key;
            _sortAscending = View.Sorting.Ascending;
        }
        // "instances" exists only per type and "last" only per instance. Example: "sort:last" with
        // by type on gives total, descending.
        if ((_sortKey == "instances" && !View.ByType) || (_sortKey == "last" && View.ByType))
        {
            _sortKey = "total";
            _sortAscending = false;
        }
        var sortKey = _sortKey;
        var ascending = _sortAscending;
        // "renders>20" keeps rows with 21 or more renders in the chosen window. Without the token,
        // the Renders > 0 test still drops components that did not render in that window.
        var minRenders = filter.IntToken("renders>") ?? 0;
        // Picks which counter set every figure below uses: the windowed counters since the last
        // reset, or the lifetime totals. The query stays lazy until ToList further down.
        var since = View.SinceBaseline;
        // BevTools' own components and hidden ones never appear. Disposed ones appear only when
        // the checkbox asks for them.
        var candidates = Session.Components.All.Where(c => !c.IsBevTools && !c.IsHidden && (View.IncludeDisposed || !c.IsDisposed))
                                 .Where(c => filter.MatchesText(c.DisplayName, c.TypeName))
                                 .Select(c => (Record: c,
                                               Renders: since ? c.RendersSinceBaseline : c.RenderCount,
                                               Ms: since ? c.RenderMsSinceBaseline : c.TotalRenderMs,
                                               Max: since ? c.MaxRenderMsSinceBaseline : c.MaxRenderMs,
                                               Allocated: since ? c.AllocatedBytesSinceBaseline : c.TotalAllocatedBytes))
                                 .Where(c => c.Renders > 0 && c.Renders > minRenders);

        IEnumerable<Row> rows;
        if (View.ByType)
        {
            // One row per type, carrying what aggregates: totals and maximum; the average
            // is the total over all renders of the type. The cause breakdown stays: per
            // type it is well-defined.
            rows = candidates.GroupBy(c => c.Record.TypeName).Select(g =>
            {
                // The Renders > 0 filter above means each group already has renders. The zero test
                // in the Row call below only guards the division.
                var renders = g.Sum(c => c.Renders);
                var renderMs = g.Sum(c => c.Ms);
                // For each cause, in enum order, sums every instance's count in the window, drops
                // zero counts and lists the most frequent first, for example "12 parent · 3
                // event".
                var causeCounts = Causes.Select(cause => (Cause: cause, Renders: g.Sum(c => c.Record.RendersByCause(cause, since))))
                                        .Where(x => x.Renders > 0)
                                        .OrderByDescending(x => x.Renders)
                                        .Select(x => $"{x.Renders} {CauseLabel(x.Cause)}");
                // Cached per type in _typePercentiles, so a table of hundreds of instances is not
                // re-sorted on each update unless its renders changed.
                var (p95, samples) = TypePercentile(g.Key, g.Select(c => c.Record).ToList(), since);
                // A null InstanceId marks a type row, and Open relies on that. The name comes from
                // the group's first instance and LastRenderMs is 0 because that column is not
                // shown. IsDisposed is true only when every instance is disposed.
                return new Row(default, g.First().Record.DisplayName, g.Key, g.Count(),
                               renders, renderMs, renders == 0 ? 0 : renderMs / renders,
                               g.Max(c => c.Max), 0, string.Join(" · ", causeCounts), g.All(c => c.Record.IsDisposed), p95, samples,
                               g.Sum(c => c.Allocated));
            });
        }
        else
        {
            // Per instance: the average cannot divide by zero because of the Renders > 0 filter.
            // LastCause is the last render's cause detail and may be null.
            rows = candidates.Select(c =>
            {
                // P95 and Samples describe only the durations still retained for the instance, not
                // every render counted in Renders.
                var samples = RetainedDurations(c.Record, since);
                return new Row(c.Record.InstanceId, c.Record.DisplayName, c.Record.TypeName, 1, c.Renders, c.Ms,
                               c.Ms / c.Renders, c.Max, c.Record.LastRenderMs, c.Record.LastRender?.CauseDetail,
                               c.Record.IsDisposed, BevToolsStats.Percentile(samples, 95), samples.Length, c.Allocated);
            });
        }
        // Keys the mode cannot show were replaced above, and any unknown key falls to total.
        // OrderBy is stable, so ties keep the order of the session's records.
        rows = sortKey switch
        {
            "name"      => Ordered(rows, r => r.DisplayName, ascending),
            "instances" => Ordered(rows, r => r.Instances, ascending),
            "renders"   => Ordered(rows, r => r.RenderCount, ascending),
            "avg"       => Ordered(rows, r => r.AverageRenderMs, ascending),
            "max"       => Ordered(rows, r => r.MaxRenderMs, ascending),
            "p95"       => Ordered(rows, r => r.P95, ascending),
            "last"      => Ordered(rows, r => r.LastRenderMs, ascending),
            "alloc"     => Ordered(rows, r => r.AllocatedBytes, ascending),
            _           => Ordered(rows, r => r.TotalRenderMs, ascending),
        };

        _rows = rows.ToList();

        // Durations are retained per instance; keep the cache from growing with instances no longer held.
        if (_durations.Count > 512)
            foreach (var id in _durations.Keys.Where(id => Session.Components.Get(id) is null).ToList())
                _durations.Remove(id);

        // Zero when the table is empty. The bar code clamps the divisor, so 0 cannot cause a
        // division by zero.
        _maxTotal = _rows.Count == 0 ? 0 : _rows.Max(r => r.TotalRenderMs);
        // Only those about to be drawn: building a breakdown for every retained batch
        // would grow without bound (including while this panel is not even open), and
        // at thousands of batches being held, every update would walk all of them to
        // keep the most recent twenty-five.
        _batches = Session.Timeline.Snapshot().Where(e => e.Kind == BevToolsEventKind.RenderBatch).Reverse().Take(MarkdownRowsPerSection).ToArray();
        // Ranked by parameter-update and event-handler time together, with types that exist only
        // as BevTools components left out, keeping the top 30.
        _typeMetrics = Session.TypeMetrics.Values
                              .Where(m => !Session.Components.IsBevToolsOnlyType(m.TypeName))
                              .OrderByDescending(m => m.ParameterUpdateMs + m.EventHandlerMs)
                              .Take(30).ToArray();

        // A batch the timeline no longer holds leaves the detail with nothing behind it: clear both.
        if (View.BatchEventId is { } selectedBatch && Session.Timeline.Find(selectedBatch) is null)
            View.BatchId = View.BatchEventId = null;
        // The tree is rebuilt only when the selected batch changed, including when it was cleared
        // just above. Otherwise the breakdown stays as it was built.
        if (_batchTreeFor != View.BatchId)
            BuildBatchTree();
        // Called last so the throttled route table sees the same Session.Version as the rows.
        RefreshRoutes();
    }

    /// <summary>
    /// The version hashes the window flag, the baseline time, the instance count, the total render
    /// count and the sum of instance ids. A new render, an added or removed instance or a reset
    /// changes it. Example: instances 3 and 7 with 10 and 4 renders give the hash of (false,
    /// baseline, 2, 14, 10).
    /// </summary>
    private (double P95, int Samples) TypePercentile(string type, List<BevToolsComponentRecord> instances, bool sinceBaseline)
    {
        var version = HashCode.Combine(sinceBaseline, Session.Components.BaselineAt,
                                       instances.Count, instances.Sum(r => (long)r.RenderCount), instances.Sum(r => r.InstanceId));
        if (_typePercentiles.TryGetValue(type, out var cached) && cached.Version == version)
            return (cached.P95, cached.Samples);

        // Each instance's array is already sorted, but their concatenation is not, so the combined
        // copy is sorted again. The copy also keeps the cached per-instance arrays untouched.
        var durations = instances.SelectMany(r => RetainedDurations(r, sinceBaseline)).ToArray();
        Array.Sort(durations);
        var p95 = BevToolsStats.Percentile(durations, 95);
        _typePercentiles[type] = (version, p95, durations.Length);
        return (p95, durations.Length);
    }

    /// <summary>
    /// Returns the instance's retained durations, sorted ascending, optionally only those at or
    /// after its baseline. A new render raises RenderCount and a reset changes the cutoff, and
    /// either one invalidates the cache. The returned array is the cached one, so callers must not
    /// modify it.
    /// </summary>
    private double[] RetainedDurations(BevToolsComponentRecord record, bool sinceBaseline)
    {
        var since = sinceBaseline ? record.BaselineAt : null;
        if (_durations.TryGetValue(record.InstanceId, out var cached)
            && cached.Renders == record.RenderCount && cached.Since == since)
            return cached.Sorted;

        // Only renders the record still holds are seen, so after many renders the samples are the
        // most recent ones rather than all of them.
        var sorted = record.Renders.Where(s => since is null || s.At >= since.Value)
                                   .Select(s => s.DurationMs).ToArray();
        Array.Sort(sorted);
        _durations[record.InstanceId] = (record.RenderCount, since, sorted);
        return sorted;
    }

    /// <summary>
    /// Any cause not listed here, including a value added to the enum later, shows as "unknown".
    /// </summary>
    private static string CauseLabel(BevToolsRenderCause cause) => cause switch
    {
        BevToolsRenderCause.ParentRender => "parent",
        BevToolsRenderCause.UiEvent => "event",
        BevToolsRenderCause.StateHasChanged => "StateHasChanged",
        BevToolsRenderCause.Navigation => "navigation",
        BevToolsRenderCause.Initial => "initial",
        _ => "unknown",
    };

    /// <summary>
    /// Every enum value once, read in declaration order when a type row's cause breakdown is
    /// summed.
    /// </summary>
    private static readonly BevToolsRenderCause[] Causes = Enum.GetValues<BevToolsRenderCause>();

    /// <summary>
    /// Sorts by the given key in either direction, so the switch in OnParametersSet needs one line
    /// per column.
    /// </summary>
    private static IEnumerable<Row> Ordered<T>(IEnumerable<Row> rows, Func<Row, T> key, bool ascending)
        => ascending ? rows.OrderBy(key) : rows.OrderByDescending(key);

    /// <summary>
    /// An instance row selects that component in the host. A type row switches to per-instance rows
    /// filtered by the type's name, which replaces the whole query, sort token included.
    /// </summary>
    private void Open(Row row)
    {
        if (row.InstanceId is { } instanceId)
        {
            Host.SelectComponent(instanceId);
        }
        else
        {
            // A type's row: focus the profiler grid on that type.
            View.ByType = false;
            Ui.SetQuery("profiler", row.DisplayName);
            OnParametersSet();
        }
    }

    // The tree row's own target: one component opens like any other row, a group of
    // instances opens its whole type by name, the same filter the rows' aggregate
    // counts speak.
    private void OpenBatchNode(BevToolsBatchNode node)
    {
        // A single instance is selected directly. A group goes through FilterTo, which leaves the
        // disposed setting as it is.
        if (node.Instances > 1) FilterTo(node.Name);
        else Host.SelectComponent(node.InstanceId);
    }

    /// <summary>
    /// MarkBaseline comes first so that OnParametersSet reads the new BaselineAt, draws the "since
    /// reset" checkbox and uses counters starting from zero.
    /// </summary>
    private void ResetBaseline()
    {
        Session.Components.MarkBaseline();
        View.SinceBaseline = true;
        OnParametersSet();
    }

    // One batch's breakdown at a time; asking again closes it.
    private void ToggleBatch(long? batchId, long eventId)
    {
        // A batch without a batch id never matches, so clicking it selects a null batch: the
        // detail section stays hidden and only the event id is kept.
        if (batchId is not null && batchId == View.BatchId) SelectBatch(null, null);
        else SelectBatch(batchId, eventId);
    }

    /// <summary>
    /// Builds at once instead of waiting for OnParametersSet, so the section drawn after the click
    /// already holds this batch.
    /// </summary>
    private void SelectBatch(long? batchId, long? eventId)
    {
        View.BatchId = batchId;
        View.BatchEventId = eventId;
        BuildBatchTree();
    }

    // The two answers a batch can be read with: its own tree, or where its renders fell
    // on the timeline.
    private BevToolsBatchCostTree _batchTree = BevToolsBatchCostTree.Empty;
    private BevToolsBatchTimeline _batchTimeline = BevToolsBatchTimeline.Empty;
    /// <summary>
    /// The batch id the current tree and timeline were built for. OnParametersSet compares it with
    /// View.BatchId to decide whether to rebuild.
    /// </summary>
    private long? _batchTreeFor;

    /// <summary>
    /// The tree is built whenever a batch is selected, even in time mode, because its row count
    /// decides the "none held" message in both views. The timeline is built only in time mode. Both
    /// stop at MaxBatchTreeRows and report the rest as Omitted.
    /// </summary>
    private void BuildBatchTree()
    {
        _batchTreeFor = View.BatchId;
        _batchTree = View.BatchId is { } batch
            ? BevToolsBatchCostTree.Build(Session.Components.All, batch, MaxBatchTreeRows)
            : BevToolsBatchCostTree.Empty;
        _batchTimeline = View.BatchId is { } inBatch && View.BatchOnTimeAxis
            ? BevToolsBatchTimeline.Build(Session.Components.All, inBatch, MaxBatchTreeRows)
            : BevToolsBatchTimeline.Empty;
    }

    /// <summary>
    /// Called from the input's oninput binder, so every keystroke re-parses the filter and rebuilds
    /// the rows.
    /// </summary>
    private void OnQuery(string value)
    {
        Ui.SetQuery("profiler", value);
        OnParametersSet();
    }

    // A header click takes over from a sort the filter asked for: that sort becomes the
    // current one, the header then selects, and the sort token leaves the query.
    private void Sort(string key)
    {
        // Example: query "grid sort:max renders>5" and a click on Renders. Set seeds max as the
        // current sort, Select then applies renders, and the query becomes "grid renders>5".
        // Seeding first lets Select start from the sort the table was showing rather than an older
        // header sort.
        var filter = BevToolsQueryFilter.Parse(Query);
        if (filter.Token("sort")?.ToLowerInvariant() is { } requested)
        {
            View.Sorting.Set(requested, requested == "name");
        }
        View.Sorting.Select(key, key == "name");
        if (filter.Tokens.ContainsKey("sort"))
            Ui.SetQuery("profiler", string.Join(' ', (Query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                                  .Where(p => !p.StartsWith("sort:", StringComparison.OrdinalIgnoreCase))));
        OnParametersSet();
    }

    // The newest render batches, as many as the table shows.
    private BevToolsEvent[] _batches = [];

    // Lifecycle cost per type from the components metrics, costliest first.
    private BevToolsLifecycleTypeMetrics[] _typeMetrics = [];

    /// <summary>
    /// Keeps the text after "ms building, " only when the detail has both "ms building" and
    /// "diffing". Otherwise it shows a dash. Example: "… 1.2ms building, 0.4ms diffing" gives
    /// "0.4ms diffing".
    /// </summary>
    private static string DiffSummary(string? detail)
    {
        if (detail is null) return "–";
        var start = detail.IndexOf("ms building", StringComparison.Ordinal);
        return start < 0 || !detail.Contains("diffing", StringComparison.Ordinal) ? "–" : detail[(start + "ms building, ".Length)..];
    }

    /// <summary>
    /// Active compares with _sortKey, the sort in effect, so a sort set by a query token shows as
    /// the active header too. OnSort routes clicks to Sort.
    /// </summary>
    private RenderFragment SortHeader(string key, string label, string? title = null, bool numeric = true) => builder =>
    {
        builder.OpenComponent<BevToolsSortHeader>(0);
        builder.AddComponentParameter(1, "Key", key);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Title", title);
        builder.AddComponentParameter(4, "Numeric", numeric);
        builder.AddComponentParameter(5, "Active", _sortKey == key);
        builder.AddComponentParameter(6, "Ascending", _sortAscending);
        builder.AddComponentParameter(7, "OnSort", EventCallback.Factory.Create<string>(this, Sort));
        builder.CloseComponent();
    };

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a point, which CSS requires.
    /// Up to three decimals: 12.34567 becomes "12.346px".
    /// </summary>
    private static string Px(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// The left pane is the instance or type table (62% wide). The right pane stacks the comparison
    /// or its error, the selected batch, renders per page, recent batches and lifecycle metrics.
    /// Sequence numbers are fixed literals per source position, which Blazor's diff matches on. A
    /// new element needs its own number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bev-split");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bev-left");
        builder.AddAttribute(4, "style", "flex-basis:62%");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bev-toolbar");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "text");
        builder.AddAttribute(9, "aria-label", "Filter profiler");
        builder.AddAttribute(10, "placeholder", "Filter: name, \"renders>20\", \"sort:max|total|renders|avg|p95|last|instances\"");
        // FormatValue together with the oninput binder forms a two-way binding.
        // SetUpdatesAttributeName tells the renderer the browser edits "value", so typing is not
        // overwritten by a stale diff.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Query));
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, OnQuery, Query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "title", "Aggregate all instances of a type into one row: the only way to see what 500 rows of a list cost together");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "checkbox");
        builder.AddAttribute(18, "aria-label", "Group by type");
        builder.AddAttribute(19, "checked", View.ByType);
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // A checkbox change carries a boolean, so anything other than true counts as
            // unchecked.
            View.ByType = e.Value is true;
            OnParametersSet();
        }));
        builder.CloseElement();
        builder.AddContent(21, " by type");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");
        builder.OpenElement(23, "label");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "type", "checkbox");
        builder.AddAttribute(26, "checked", View.IncludeDisposed);
        builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            View.IncludeDisposed = e.Value is true;
            OnParametersSet();
        }));
        builder.CloseElement();
        builder.AddContent(28, " disposed");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "class", "bev-file");
        builder.AddAttribute(32, "title", "Compare what rendered here with an export saved earlier (Export in the About tab, or the session.export command): which components now render more often or for longer");
        builder.AddMarkupContent(33, "\n⇄ Compare… ");
        builder.OpenComponent<InputFile>(34);
        builder.AddComponentParameter(35, "accept", ".json,application/json");
        builder.AddComponentParameter(36, "aria-label", "Compare with a saved export");
        // Choosing a file starts CompareAsync. The result appears in the right pane.
        builder.AddComponentParameter(37, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, CompareAsync));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "aria-label", "Reset profiler baseline");
        builder.AddAttribute(42, "title", "Start a new profiling window: counts and times restart from zero for every component (raw totals are kept). Reset, perform one interaction, read what rendered.");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetBaseline));
        builder.AddMarkupContent(44, "⟲ Reset");
        builder.CloseElement();
        // Drawn only after a reset; otherwise there is no window to restrict to.
        if (_baselineAt is { } baselineAt)
        {
            builder.OpenElement(45, "label");
            builder.AddAttribute(46, "title", $"Show only what happened since the last reset ({BevToolsFmt.Time(baselineAt)})");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "checkbox");
            builder.AddAttribute(49, "aria-label", "Since baseline");
            builder.AddAttribute(50, "checked", View.SinceBaseline);
            builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                View.SinceBaseline = e.Value is true;
                OnParametersSet();
            }));
            builder.CloseElement();
            builder.AddContent(52, " since reset ");
            builder.AddContent(53, BevToolsFmt.Ago(baselineAt));
            builder.CloseElement();
        }
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "bev-muted bev-nowrap");
        builder.AddContent(56, _rows.Count);
        builder.AddContent(57, " ");
        builder.AddContent(58, View.ByType ? "types" : "components");
        builder.AddMarkupContent(59, " · ");
        // Counts every batch the tracker has seen, not just the ones listed in the recent-batches
        // table.
        builder.AddContent(60, Session.RenderTracker.BatchCount);
        builder.AddContent(61, " batches");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(62, "\n");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "bev-scroll");
        builder.AddAttribute(65, "style", "overflow:auto");
        builder.OpenElement(66, "table");
        builder.OpenElement(67, "thead");
        builder.OpenElement(68, "tr");
        // Header columns must match the cells in the row template below: instances only per type,
        // last only per instance, allocated only when allocations are measurable. Changing one
        // condition without the other shifts the columns.
        builder.AddContent(69, SortHeader("name", View.ByType ? "Type" : "Component", null, false));
        if (View.ByType)
            builder.AddContent(70, SortHeader("instances", "Instances"));
        builder.AddContent(71, SortHeader("renders", "Renders"));
        builder.AddContent(73, SortHeader("total", "Total"));
        builder.AddContent(75, SortHeader("avg", "Avg"));
        builder.AddContent(77, SortHeader("p95", "p95",
            $"95th percentile of the render durations BevTools still holds (the last {Session.Options.MaxRendersPerComponent} per instance)"));
        builder.AddContent(79, SortHeader("max", "Max"));
        if (!View.ByType)
            builder.AddContent(80, SortHeader("last", "Last"));
        if (BevToolsAllocations.IsMeasurable)
            builder.AddContent(81, SortHeader("alloc", "Allocated", "Bytes BuildRenderTree allocated, all renders together (each row's title: per render). Children render separately and count for themselves."));
        builder.OpenElement(82, "th");
        builder.AddContent(83, View.ByType ? "Causes" : "Last cause");
        builder.CloseElement();
        builder.AddMarkupContent(84, "<th style=\"width:120px\"></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(86, "tbody");
        // Only rows in view are rendered. ItemSize is the estimated row height in pixels, and tr
        // spacers keep the spacing elements valid inside tbody.
        builder.OpenComponent<Virtualize<Row>>(87);
        builder.AddComponentParameter(88, "Items", _rows);
        builder.AddComponentParameter(89, "ItemSize", 23f);
        builder.AddComponentParameter(90, "SpacerElement", "tr");
        builder.AddComponentParameter(91, "ChildContent", (RenderFragment<Row>)(r => rowBuilder =>
        {
            rowBuilder.OpenElement(92, "tr");
            // Highlighting applies only per instance. Type rows have no instance id, so they never
            // match the selected component.
            rowBuilder.AddAttribute(93, "class", "bev-row " + (!View.ByType && Ui.SelectedComponentId == r.InstanceId ? "bev-selected" : ""));
            rowBuilder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(r)));
            rowBuilder.OpenElement(95, "td");
            rowBuilder.AddAttribute(96, "class", "bev-mono bev-truncate");
            rowBuilder.AddAttribute(97, "style", "max-width:220px");
            rowBuilder.AddAttribute(98, "title", r.TypeName);
            rowBuilder.AddContent(99, r.DisplayName);
            rowBuilder.AddContent(100, " ");
            // The dagger marks a disposed instance or, on a type row, a type whose instances are
            // all disposed.
            rowBuilder.AddContent(101, r.IsDisposed ? "†" : "");
            rowBuilder.CloseElement();
            if (View.ByType)
            {
                rowBuilder.OpenElement(102, "td");
                rowBuilder.AddAttribute(103, "class", "bev-num");
                rowBuilder.AddContent(104, r.Instances);
                rowBuilder.CloseElement();
            }
            rowBuilder.OpenElement(105, "td");
            rowBuilder.AddAttribute(106, "class", "bev-num");
            rowBuilder.AddContent(107, r.RenderCount);
            rowBuilder.CloseElement();
            rowBuilder.OpenElement(109, "td");
            rowBuilder.AddAttribute(110, "class", "bev-num");
            rowBuilder.AddContent(111, BevToolsFmt.Ms(r.TotalRenderMs));
            rowBuilder.CloseElement();
            rowBuilder.OpenElement(113, "td");
            rowBuilder.AddAttribute(114, "class", "bev-num");
            rowBuilder.AddContent(115, BevToolsFmt.Ms(r.AverageRenderMs));
            rowBuilder.CloseElement();
            rowBuilder.OpenElement(117, "td");
            rowBuilder.AddAttribute(118, "class", "bev-num");
            rowBuilder.AddAttribute(119, "title", $"of {r.Samples} retained render{(r.Samples == 1 ? "" : "s")}");
            // An instance with no retained renders has no percentile, so a dash is shown instead
            // of a zero.
            rowBuilder.AddContent(120, r.Samples == 0 ? "–" : BevToolsFmt.Ms(r.P95));
            rowBuilder.CloseElement();
            rowBuilder.OpenElement(122, "td");
            // Turns the cell red when the worst render reaches the configured slow-render
            // threshold.
            rowBuilder.AddAttribute(123, "class", "bev-num " + (r.MaxRenderMs >= Session.Options.Diagnostics.SlowRenderMs ? "bev-err" : ""));
            rowBuilder.AddContent(124, BevToolsFmt.Ms(r.MaxRenderMs));
            rowBuilder.CloseElement();
            if (!View.ByType)
            {
                rowBuilder.OpenElement(125, "td");
                rowBuilder.AddAttribute(126, "class", "bev-num");
                rowBuilder.AddContent(127, BevToolsFmt.Ms(r.LastRenderMs));
                rowBuilder.CloseElement();
            }
            if (BevToolsAllocations.IsMeasurable)
            {
                rowBuilder.OpenElement(128, "td");
                rowBuilder.AddAttribute(129, "class", "bev-num");
                // The per-render figure uses integer division of the byte total by the render
                // count. The zero guard only matters for a row with no renders.
                rowBuilder.AddAttribute(130, "title", BevToolsFmt.Bytes(r.RenderCount == 0 ? 0 : r.AllocatedBytes / r.RenderCount) + " per render");
                rowBuilder.AddContent(131, BevToolsFmt.Bytes(r.AllocatedBytes));
                rowBuilder.CloseElement();
            }
            rowBuilder.OpenElement(132, "td");
            rowBuilder.AddAttribute(133, "class", "bev-truncate bev-muted");
            rowBuilder.AddAttribute(134, "style", "max-width:260px");
            rowBuilder.AddAttribute(135, "title", r.LastCause);
            rowBuilder.AddContent(136, r.LastCause);
            rowBuilder.CloseElement();
            rowBuilder.OpenElement(138, "td");
            rowBuilder.OpenElement(139, "span");
            rowBuilder.AddAttribute(140, "class", "bev-bar");
            // Scales the bar to 110 px at the costliest row, with 1 px at least. Example: max 50
            // ms and this row 5 ms give 11 px. The 0.001 floor avoids dividing by zero when every
            // total is 0.
            rowBuilder.AddAttribute(141, "style", "width:" + Px(Math.Max(1, 110 * r.TotalRenderMs / Math.Max(0.001, _maxTotal))));
            rowBuilder.CloseElement();
            rowBuilder.CloseElement();
            rowBuilder.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        // The wording depends on the window, because an empty table after a reset means something
        // different from one with no captures at all.
        if (_rows.Count == 0)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "bev-empty");
            builder.AddContent(144, View.SinceBaseline ? "Nothing rendered since the baseline was reset." : "No renders captured yet.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(145, "\n");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "bev-right");
        // An error takes the place of a result; CompareAsync clears the result before parsing, so
        // both are not expected at once.
        if (View.ComparisonError is { } comparisonError)
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "bev-section");
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "bev-section-title");
            builder.AddContent(152, "Comparison ");
            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "type", "button");
            builder.AddAttribute(155, "style", "margin-left:auto");
            builder.AddAttribute(156, "aria-label", "Close the comparison");
            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseComparison));
            builder.AddMarkupContent(158, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "bev-section-body");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "bev-chip bev-err");
            builder.AddContent(164, comparisonError);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (View.Comparison is { } result)
        {
            // changed counts all non-Unchanged entries, while listed stops at MaxListedChanges.
            // The difference feeds the "… more" line under the table.
            var changed = result.Changes.Count(c => c.Kind != BevToolsProfileChangeKind.Unchanged);
            var listed = result.Changes.Where(c => c.Kind != BevToolsProfileChangeKind.Unchanged).Take(MaxListedChanges).ToList();
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "bev-section");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "bev-section-title");
            builder.AddMarkupContent(169, "\nCompared with ");
            builder.AddContent(170, View.ComparedFile);
            builder.AddMarkupContent(171, "\n");
            builder.OpenElement(172, "span");
            builder.AddAttribute(173, "class", "bev-muted");
            builder.AddAttribute(174, "style", "font-weight:normal");
            // Either timestamp may be missing from a profile, and its part of the line is then
            // left out.
            builder.AddContent(175, result.BaselineRecordedAt is { } exported ? $"exported {BevToolsFmt.Time(exported)} · " : "");
            builder.AddContent(176, result.CurrentRecordedAt is { } compared ? $"compared {BevToolsFmt.Time(compared)}" : "");
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n");
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "type", "button");
            builder.AddAttribute(180, "class", "bev-nowrap");
            builder.AddAttribute(181, "style", "margin-left:auto;font-weight:normal");
            builder.AddAttribute(182, "title", "Compare the same export with what has rendered by now: Reset, try again, compare again");
            builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompareAgain));
            builder.AddMarkupContent(184, "↻ Compare again");
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n");
            builder.OpenElement(186, "button");
            builder.AddAttribute(187, "type", "button");
            builder.AddAttribute(188, "class", "bev-nowrap");
            builder.AddAttribute(189, "style", "font-weight:normal");
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyComparisonAsync));
            builder.AddContent(191, "Copy as Markdown");
            builder.CloseElement();
            builder.AddMarkupContent(192, "\n");
            builder.OpenElement(193, "button");
            builder.AddAttribute(194, "type", "button");
            builder.AddAttribute(195, "aria-label", "Close the comparison");
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseComparison));
            builder.AddMarkupContent(197, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "bev-section-body");
            builder.OpenElement(201, "div");
            builder.AddMarkupContent(202, "\nRenders ");
            builder.AddContent(203, result.BaselineRenders);
            builder.AddMarkupContent(204, " → ");
            builder.AddContent(205, result.CurrentRenders);
            builder.AddMarkupContent(206, " · render time ");
            builder.AddContent(207, BevToolsFmt.Ms(result.BaselineRenderMs));
            builder.AddMarkupContent(208, " → ");
            builder.AddContent(209, BevToolsFmt.Ms(result.CurrentRenderMs));
            builder.AddMarkupContent(210, " ·\n");
            // The chip shows the regression count, or a green "no regressions" when there are
            // none.
            if (result.HasRegressions)
            {
                builder.OpenElement(211, "span");
                builder.AddAttribute(212, "class", "bev-chip bev-err");
                builder.AddContent(213, result.Regressions.Count());
                builder.AddContent(214, " regressed");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(215, "<span class=\"bev-chip bev-ok\">no regressions</span>");
            }
            builder.CloseElement();
            foreach (var warning in result.Warnings)
            {
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "bev-chip bev-warn");
                builder.AddAttribute(218, "style", "white-space:normal");
                builder.AddContent(219, warning);
                builder.CloseElement();
            }
            // No listed change means every entry was Unchanged.
            if (listed.Count == 0)
            {
                builder.AddMarkupContent(220, "<div class=\"bev-muted\">Every component rendered as often, and about as long, as in the export.</div>");
            }
            else
            {
                builder.OpenElement(221, "table");
                builder.AddMarkupContent(222, "<thead><tr><th>Component</th><th>Change</th><th class=\"bev-num\">Renders</th><th class=\"bev-num\">Time</th><th>Why</th></tr></thead>");
                builder.OpenElement(223, "tbody");
                foreach (var change in listed)
                {
                    builder.OpenElement(224, "tr");
                    builder.AddAttribute(225, "class", "bev-row");
                    // The row and the name button both filter to the component by type, with
                    // disposed instances included, so instances already disposed still show.
                    builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterTo(change.DisplayName, true)));
                    builder.OpenElement(227, "td");
                    builder.AddAttribute(228, "class", "bev-mono bev-truncate");
                    builder.AddAttribute(229, "style", "max-width:180px");
                    builder.OpenElement(230, "button");
                    builder.AddAttribute(231, "type", "button");
                    builder.AddAttribute(232, "class", "bev-link bev-mono");
                    builder.AddAttribute(233, "title", change.Type + ": show its instances, disposed ones included (components already let go are not listed)");
                    // Stopping propagation keeps the button's click from also reaching the row
                    // handler and running FilterTo twice.
                    builder.AddEventStopPropagationAttribute(234, "onclick", true);
                    builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterTo(change.DisplayName, true)));
                    builder.AddContent(236, change.DisplayName);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(238, "td");
                    builder.OpenElement(239, "span");
                    // Only regressed and improved changes get a colour. New and gone use the plain
                    // chip.
                    builder.AddAttribute(240, "class", "bev-chip " + change.Kind switch
                    {
                        BevToolsProfileChangeKind.Regressed => "bev-err",
                        BevToolsProfileChangeKind.Improved  => "bev-ok",
                        _ => "",
                    });
                    builder.AddContent(241, ChangeLabel(change.Kind));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(243, "td");
                    builder.AddAttribute(244, "class", "bev-num");
                    builder.AddContent(245, change.BaselineRenders);
                    builder.AddMarkupContent(246, " → ");
                    builder.AddContent(247, change.CurrentRenders);
                    builder.CloseElement();
                    builder.OpenElement(249, "td");
                    builder.AddAttribute(250, "class", "bev-num");
                    builder.AddContent(251, BevToolsFmt.Ms(change.BaselineRenderMs));
                    builder.AddMarkupContent(252, " → ");
                    builder.AddContent(253, BevToolsFmt.Ms(change.CurrentRenderMs));
                    builder.CloseElement();
                    builder.OpenElement(255, "td");
                    builder.AddAttribute(256, "class", "bev-muted");
                    builder.AddContent(257, change.Reason);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                // Shown only when MaxListedChanges cut the list short.
                if (changed > listed.Count)
                {
                    builder.OpenElement(258, "div");
                    builder.AddAttribute(259, "class", "bev-muted");
                    builder.AddMarkupContent(260, "… ");
                    builder.AddContent(261, changed - listed.Count);
                    builder.AddContent(262, " more (Copy as Markdown lists the first ");
                    builder.AddContent(263, MarkdownRowsPerSection);
                    builder.AddContent(264, " of each kind)");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Drawn only while a batch id is selected. Selecting a batch event without an id leaves
        // this section out.
        if (View.BatchId is { } batchShown)
        {
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "bev-section");
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "bev-section-title");
            builder.AddMarkupContent(269, "\nRender batch #");
            builder.AddContent(270, batchShown);
            builder.AddContent(271, ": what it rendered ");
            builder.AddMarkupContent(272, "<span class=\"bev-muted\" style=\"font-weight:normal\">BuildRenderTree time; renders BevTools still holds</span>\n");
            builder.OpenElement(273, "span");
            builder.AddAttribute(274, "class", "bev-segmented");
            builder.AddAttribute(275, "role", "group");
            builder.AddAttribute(276, "aria-label", "Show the batch");
            builder.AddAttribute(277, "style", "margin-left:auto;font-weight:normal");
            builder.OpenElement(278, "button");
            builder.AddAttribute(279, "type", "button");
            // The two buttons behave as a segmented switch, and aria-pressed tells assistive tools
            // which view is active.
            builder.AddAttribute(280, "aria-pressed", View.BatchOnTimeAxis ? "false" : "true");
            builder.AddAttribute(281, "title", "Self and with descendants, as a tree");
            builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowBatchOnTimeAxis(false)));
            builder.AddContent(283, "Tree");
            builder.CloseElement();
            builder.AddMarkupContent(284, "\n");
            builder.OpenElement(285, "button");
            builder.AddAttribute(286, "type", "button");
            builder.AddAttribute(287, "aria-pressed", View.BatchOnTimeAxis ? "true" : "false");
            builder.AddAttribute(288, "title", "Each render where it started, in the order the renderer took them");
            builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowBatchOnTimeAxis(true)));
            builder.AddContent(290, "Time");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(291, "\n");
            builder.OpenElement(292, "button");
            builder.AddAttribute(293, "type", "button");
            builder.AddAttribute(294, "aria-label", "Close the batch");
            builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBatch(null, null)));
            builder.AddMarkupContent(296, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(298, "div");
            builder.AddAttribute(299, "class", "bev-section-body");
            // The tree's row count decides for both views, because the tree is built for any
            // selected batch; the timeline is built only in time mode.
            if (_batchTree.Rows.Count == 0)
            {
                builder.OpenElement(300, "div");
                builder.AddAttribute(301, "class", "bev-muted");
                builder.AddContent(302, "None of its renders is held any more (each component keeps its last ");
                builder.AddContent(303, Session.Options.MaxRendersPerComponent);
                builder.AddContent(304, ").");
                builder.CloseElement();
            }
            else if (View.BatchOnTimeAxis)
            {
                var timeline = _batchTimeline;
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "class", "bev-time-axis");
                builder.AddAttribute(307, "role", "img");
                builder.AddAttribute(308, "aria-label",
                    $"Render batch #{batchShown} on a time axis: {timeline.Bars.Count} renders over {BevToolsFmt.Ms(timeline.SpanMs)}. The tree view lists the same renders.");
                builder.OpenElement(309, "div");
                builder.AddAttribute(310, "class", "bev-time-scale");
                builder.AddMarkupContent(311, "<span>0</span>");
                builder.OpenElement(312, "span");
                builder.AddContent(313, BevToolsFmt.Ms(timeline.SpanMs / 2));
                builder.CloseElement();
                builder.OpenElement(314, "span");
                builder.AddContent(315, BevToolsFmt.Ms(timeline.SpanMs));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "class", "bev-time-rows");
                // Each depth level takes 18 px, and bars are placed at depth × 18 px, so the
                // container height fits the deepest nesting plus 2 px.
                builder.AddAttribute(319, "style", $"height:{timeline.Depth * 18 + 2}px");
                for (var i = 0; i < timeline.Bars.Count; i++)
                {
                    var bar = timeline.Bars[i];
                    // With a measurable span, positions scale to it: span 8 ms and a bar starting
                    // at 2 ms for 1 ms give left 25% and width 12.5%, never below 0.25%. With no
                    // span, the bars get equal slots: four bars sit at 0, 25, 50 and 75%, each 25%
                    // wide.
                    var left = timeline.SpanMs <= 0 ? 100.0 * i / timeline.Bars.Count : 100 * bar.StartMs / timeline.SpanMs;
                    var width = timeline.SpanMs <= 0 ? 100.0 / timeline.Bars.Count : Math.Max(0.25, 100 * bar.DurationMs / timeline.SpanMs);
                    builder.OpenElement(320, "div");
                    // Bars under 4% wide get a separate class so the layout can treat their label
                    // differently.
                    builder.AddAttribute(321, "class", width < 4 ? "bev-time-bar bev-time-narrow" : "bev-time-bar");
                    builder.AddAttribute(322, "style",
                        $"left:{left.ToString("0.###", CultureInfo.InvariantCulture)}%;width:{width.ToString("0.###", CultureInfo.InvariantCulture)}%;top:{bar.Depth * 18}px");
                    builder.AddAttribute(323, "title", $"{bar.Name}: {BevToolsFmt.Ms(bar.DurationMs)} at +{BevToolsFmt.Ms(bar.StartMs)}");
                    // Clicking a bar selects its component instance in the host, as a per-instance
                    // table row does.
                    builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectComponent(bar.InstanceId)));
                    builder.AddContent(325, bar.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                if (timeline.SpanMs <= 0)
                    builder.AddMarkupContent(326, "<div class=\"bev-muted\">The clock did not tell these renders apart (each took less than it can measure): they are drawn in the order they started, at equal widths, not to scale.</div>");
                // Reports the renders cut off after MaxBatchTreeRows.
                if (timeline.Omitted > 0)
                {
                    builder.OpenElement(327, "div");
                    builder.AddAttribute(328, "class", "bev-muted");
                    builder.AddMarkupContent(329, "… ");
                    builder.AddContent(330, timeline.Omitted);
                    builder.AddContent(331, " later renders not drawn (the first ");
                    builder.AddContent(332, MaxBatchTreeRows);
                    builder.AddContent(333, " are).");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(334, "div");
                builder.AddAttribute(335, "style", "max-height:40vh;overflow:auto");
                builder.OpenElement(336, "table");
                builder.AddMarkupContent(337, "<thead><tr><th>Component</th><th class=\"bev-num\">Self</th><th class=\"bev-num\">With descendants</th><th style=\"width:120px\"></th></tr></thead>");
                builder.OpenElement(338, "tbody");
                foreach (var node in _batchTree.Rows)
                {
                    builder.OpenElement(339, "tr");
                    builder.AddAttribute(340, "class", "bev-row");
                    builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBatchNode(node)));
                    builder.OpenElement(342, "td");
                    builder.AddAttribute(343, "class", "bev-mono");
                    // Indents by tree depth using the --bev-indent CSS variable, plus 6 px of base
                    // padding.
                    builder.AddAttribute(344, "style", $"padding-left:calc({node.Depth} * var(--bev-indent) + 6px)");
                    builder.OpenElement(345, "button");
                    builder.AddAttribute(346, "type", "button");
                    builder.AddAttribute(347, "class", "bev-link bev-mono");
                    builder.AddAttribute(348, "title", node.Instances > 1 ? "Show these in the profiler, by type" : "Select this component");
                    builder.AddEventStopPropagationAttribute(349, "onclick", true);
                    // The name button repeats the row's action. Stopping propagation keeps one
                    // click from opening the node twice.
                    builder.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBatchNode(node)));
                    builder.AddContent(351, node.Name);
                    builder.CloseElement();
                    builder.AddContent(352, " ");
                    builder.OpenElement(353, "span");
                    builder.AddAttribute(354, "class", "bev-muted");
                    // A group shows its instance count; a single instance rendered more than once
                    // in the batch shows its render count; otherwise nothing.
                    builder.AddContent(355, node.Instances > 1 ? $"×{node.Instances} instances"
                                          : node.Renders > 1 ? $"{node.Renders} renders" : "");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(357, "td");
                    builder.AddAttribute(358, "class", "bev-num");
                    builder.AddContent(359, BevToolsFmt.Ms(node.SelfMs));
                    builder.CloseElement();
                    builder.OpenElement(361, "td");
                    builder.AddAttribute(362, "class", "bev-num");
                    builder.AddContent(363, BevToolsFmt.Ms(node.TotalMs));
                    builder.CloseElement();
                    builder.OpenElement(365, "td");
                    builder.OpenElement(366, "span");
                    builder.AddAttribute(367, "class", "bev-bar");
                    // Bars are relative to the whole batch's total, so the root row is close to
                    // full width and children show their share of it.
                    builder.AddAttribute(368, "style", "width:" + Px(Math.Max(1, 110 * node.TotalMs / Math.Max(0.001, _batchTree.TotalMs))));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // Reports rows beyond MaxBatchTreeRows that the tree left out.
                if (_batchTree.Omitted > 0)
                {
                    builder.OpenElement(369, "div");
                    builder.AddAttribute(370, "class", "bev-muted");
                    builder.AddMarkupContent(371, "… ");
                    builder.AddContent(372, _batchTree.Omitted);
                    builder.AddContent(373, " more components (the first ");
                    builder.AddContent(374, MaxBatchTreeRows);
                    builder.AddContent(375, " rows are listed)");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "bev-section");
        builder.OpenElement(378, "div");
        builder.AddAttribute(379, "class", "bev-section-title");
        builder.AddMarkupContent(380, "\nRenders per page ");
        builder.AddMarkupContent(381, "<span class=\"bev-muted\" style=\"font-weight:normal\">each render on the page shown when it happened; the renders BevTools still holds</span>\n");
        builder.OpenElement(382, "button");
        builder.AddAttribute(383, "type", "button");
        builder.AddAttribute(384, "style", "margin-left:auto;font-weight:normal");
        // The header and toggle are always drawn; the table body only while ShowRoutes is on. The
        // data shown can lag the session by up to RoutesInterval.
        builder.AddAttribute(385, "aria-expanded", View.ShowRoutes ? "true" : "false");
        builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRoutes));
        builder.AddContent(387, View.ShowRoutes ? "Hide" : "Show");
        builder.CloseElement();
        builder.CloseElement();
        if (View.ShowRoutes)
        {
            builder.OpenElement(388, "div");
            builder.AddAttribute(389, "class", "bev-section-body");
            if (_routes.Count == 0)
            {
                builder.AddMarkupContent(390, "<div class=\"bev-muted\">No renders held yet.</div>");
            }
            else
            {
                builder.OpenElement(391, "table");
                builder.AddMarkupContent(392, "<thead><tr><th>Page</th><th class=\"bev-num\">Visits</th><th class=\"bev-num\">Renders</th><th class=\"bev-num\">Render time</th><th>Costliest there</th></tr></thead>");
                builder.OpenElement(393, "tbody");
                foreach (var route in _routes)
                {
                    builder.OpenElement(394, "tr");
                    builder.OpenElement(395, "td");
                    builder.AddAttribute(396, "class", "bev-mono bev-truncate");
                    builder.AddAttribute(397, "style", "max-width:200px");
                    builder.AddAttribute(398, "title", route.Route);
                    builder.AddContent(399, route.Route);
                    builder.CloseElement();
                    builder.OpenElement(401, "td");
                    builder.AddAttribute(402, "class", "bev-num");
                    // A route with no recorded visit shows a dash. The cast gives both branches of
                    // the conditional one type.
                    builder.AddContent(403, route.Visits == 0 ? "–" : (object)route.Visits);
                    builder.CloseElement();
                    builder.OpenElement(405, "td");
                    builder.AddAttribute(406, "class", "bev-num");
                    builder.AddContent(407, route.Renders);
                    builder.CloseElement();
                    builder.OpenElement(409, "td");
                    builder.AddAttribute(410, "class", "bev-num");
                    builder.AddContent(411, BevToolsFmt.Ms(route.RenderMs));
                    builder.CloseElement();
                    builder.OpenElement(413, "td");
                    builder.AddAttribute(414, "class", "bev-truncate");
                    builder.AddAttribute(415, "style", "max-width:260px");
                    // Each Top entry holds a name, a render count and a time. The tooltip includes
                    // the count, and the cell shows only name and time to stay short.
                    builder.AddAttribute(416, "title", string.Join(", ", route.Top.Select(t => $"{t.Item1} ×{t.Item2} {BevToolsFmt.Ms(t.Item3)}")));
                    builder.AddContent(417, string.Join(", ", route.Top.Select(t => $"{t.Item1} {BevToolsFmt.Ms(t.Item3)}")));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(418, "\n");
        builder.OpenElement(419, "div");
        builder.AddAttribute(420, "class", "bev-section");
        builder.AddMarkupContent(421, "<div class=\"bev-section-title\">Recent render batches <span class=\"bev-muted\" style=\"font-weight:normal\">(one batch = one DOM diff; click to open)</span></div>\n");
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "class", "bev-section-body");
        builder.OpenElement(424, "table");
        builder.AddMarkupContent(425, "<thead><tr><th>Time</th><th>Batch</th><th class=\"bev-num\">Components</th><th class=\"bev-num\">Build</th><th>Diff</th><th>Trigger</th></tr></thead>");
        builder.OpenElement(426, "tbody");
        foreach (var batch in _batches)
        {
            // The batch id comes from the event's "batch" data and only when it is a long.
            // Otherwise the row cannot open a breakdown.
            long? batchId = batch.TryGetData("batch", out var rawBatch) && rawBatch is long id ? id : null;
            var selected = batchId is not null && batchId == View.BatchId;
            builder.OpenElement(427, "tr");
            // Warning-severity batches get their own row class, and the open batch is marked as
            // selected.
            builder.AddAttribute(428, "class", "bev-row " + (batch.Severity == BevToolsSeverity.Warning ? "bev-sev-warning" : "") + " " + (selected ? "bev-selected" : ""));
            // Clicking the open batch again closes it. The button inside stops propagation,
            // because toggling twice would close the breakdown right after opening it.
            builder.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleBatch(batchId, batch.Id)));
            builder.OpenElement(430, "td");
            builder.AddAttribute(431, "class", "bev-mono");
            builder.AddContent(432, BevToolsFmt.Time(batch.Timestamp));
            builder.CloseElement();
            builder.OpenElement(434, "td");
            builder.AddAttribute(435, "class", "bev-nowrap");
            builder.OpenElement(436, "button");
            builder.AddAttribute(437, "type", "button");
            builder.AddAttribute(438, "class", "bev-link");
            builder.AddAttribute(439, "title", "Show what this batch rendered");
            builder.AddAttribute(440, "aria-pressed", selected ? "true" : "false");
            builder.AddEventStopPropagationAttribute(441, "onclick", true);
            builder.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleBatch(batchId, batch.Id)));
            builder.AddContent(443, batch.Title);
            builder.CloseElement();
            builder.AddContent(444, " ");
            builder.OpenElement(445, "button");
            builder.AddAttribute(446, "type", "button");
            builder.AddAttribute(447, "class", "bev-link");
            builder.AddAttribute(448, "aria-label", $"Open {batch.Title} in the timeline");
            builder.AddEventStopPropagationAttribute(449, "onclick", true);
            // Opens the batch event in the timeline tab. Stopping propagation keeps the row from
            // toggling the breakdown at the same time.
            builder.AddAttribute(450, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.SelectEvent(batch.Id)));
            builder.AddMarkupContent(451, "↗");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(453, "td");
            builder.AddAttribute(454, "class", "bev-num");
            // Shows the component count when the event carries it, and an ellipsis when it does
            // not.
            builder.AddContent(455, batch.TryGetData("count", out var count) ? count : "…");
            builder.CloseElement();
            builder.OpenElement(457, "td");
            builder.AddAttribute(458, "class", "bev-num");
            builder.AddContent(459, BevToolsFmt.Ms(batch.DurationMs));
            builder.CloseElement();
            builder.OpenElement(461, "td");
            builder.AddAttribute(462, "class", "bev-muted bev-truncate");
            builder.AddAttribute(463, "style", "max-width:200px");
            builder.AddContent(464, DiffSummary(batch.Detail));
            builder.CloseElement();
            builder.OpenElement(466, "td");
            builder.AddAttribute(467, "class", "bev-truncate");
            builder.AddAttribute(468, "style", "max-width:200px");
            // The trigger is the parent event's title while the timeline still holds it. Otherwise
            // the cell is empty.
            builder.AddContent(469, batch.ParentEventId is { } parent ? Session.Timeline.Find(parent)?.Title : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(470, "\n");
        builder.OpenElement(471, "div");
        builder.AddAttribute(472, "class", "bev-section");
        builder.AddMarkupContent(473, "<div class=\"bev-section-title\">Lifecycle cost per type <span class=\"bev-muted\" style=\"font-weight:normal\">(SetParametersAsync incl. OnInitialized/OnParametersSet; .NET 10 metrics)</span></div>\n");
        builder.OpenElement(474, "div");
        builder.AddAttribute(475, "class", "bev-section-body");
        // An empty list reads differently depending on whether lifecycle metrics were ever
        // observed on this host.
        if (_typeMetrics.Length == 0)
        {
            builder.OpenElement(476, "div");
            builder.AddAttribute(477, "class", "bev-muted");
            builder.AddContent(478, BevToolsActivityObserver.LifecycleMetricsObserved
                ? "Nothing measured yet."
                : "Not observed on this host. Requires .NET 10 components metrics (IMeterFactory registered).");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(479, "table");
            builder.AddMarkupContent(480, "<thead><tr><th>Type</th><th class=\"bev-num\">Param updates</th><th class=\"bev-num\">Total</th><th class=\"bev-num\">Max</th><th class=\"bev-num\">Events</th><th class=\"bev-num\">Event time</th></tr></thead>");
            builder.OpenElement(481, "tbody");
            foreach (var metrics in _typeMetrics)
            {
                builder.OpenElement(482, "tr");
                builder.OpenElement(483, "td");
                builder.AddAttribute(484, "class", "bev-mono");
                builder.AddAttribute(485, "title", metrics.TypeName);
                builder.AddContent(486, metrics.DisplayName);
                builder.CloseElement();
                builder.OpenElement(487, "td");
                builder.AddAttribute(488, "class", "bev-num");
                builder.AddContent(489, metrics.ParameterUpdates);
                builder.CloseElement();
                builder.OpenElement(490, "td");
                builder.AddAttribute(491, "class", "bev-num");
                builder.AddContent(492, BevToolsFmt.Ms(metrics.ParameterUpdateMs));
                builder.CloseElement();
                builder.OpenElement(493, "td");
                builder.AddAttribute(494, "class", "bev-num");
                builder.AddContent(495, BevToolsFmt.Ms(metrics.MaxParameterUpdateMs));
                builder.CloseElement();
                builder.OpenElement(496, "td");
                builder.AddAttribute(497, "class", "bev-num");
                builder.AddContent(498, metrics.EventHandlers);
                builder.CloseElement();
                builder.OpenElement(499, "td");
                builder.AddAttribute(500, "class", "bev-num");
                builder.AddContent(501, BevToolsFmt.Ms(metrics.EventHandlerMs));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// InstanceId is null for type rows. Instances is 1 for an instance row. LastRenderMs is 0 for
    /// type rows, whose LastCause holds the per-cause summary.
    /// </summary>
    private sealed record Row(long? InstanceId, string DisplayName, string TypeName, int Instances, int RenderCount,
                              double TotalRenderMs, double AverageRenderMs, double MaxRenderMs, double LastRenderMs,
                              string? LastCause, bool IsDisposed, double P95, int Samples, long AllocatedBytes);
}
