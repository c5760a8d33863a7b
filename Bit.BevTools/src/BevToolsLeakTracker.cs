using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools;

/// <summary>
/// Watches disposed components and reports the ones that are still reachable after the garbage collector has had a chance
/// to reclaim them.
/// </summary>
/// <remarks>
/// <para>
/// Each disposed component is tracked through a weak reference, so watching it doesn't keep it alive. Once a component has
/// outlived the grace period it becomes eligible and the current count of full collections is recorded; when at least
/// <see cref="RequiredFullCollections"/> further full collections have completed and the component is still alive, something
/// is keeping it, and it's reported. A component the renderer still holds is only reported once a retention cause outside
/// the renderer has been confirmed for it.
/// </para>
/// <para>
/// <see cref="Track"/> only records the disposal; the work happens when something asks: <see cref="Retained"/> checks the
/// watched components as they are, and <see cref="CollectAndCheckAsync"/> forces a collection first. Components that have
/// been collected are dropped whenever the list is walked. At most <see cref="MaxProbes"/> entries are watched; the oldest
/// are forgotten first.
/// </para>
/// </remarks>
/// <param name="session">The session the retention analysis runs against.</param>
internal sealed class BevToolsLeakTracker(BevToolsSession session)
{
    /// <summary>
    /// How many disposed components are kept on a weak reference. When the list is full the oldest entry is dropped.
    /// </summary>
    internal const int MaxProbes = 2000;

    /// <summary>
    /// How many eligible probes are analysed per check. Each analysis inspects the app's GC roots and walks towards the
    /// probed component, which is linear in the size of the app's state graph, so this bounds the work a check can do.
    /// </summary>
    private const int MaxAnalysed = 500;

    /// <summary>
    /// How many ancestors each probe remembers, so a retained descendant can be traced back to the retained component
    /// that rendered it.
    /// </summary>
    private const int MaxAncestors = 64;

    /// <summary>
    /// How many full collections have to have completed since the component became eligible before it's reported. One
    /// collection can leave an object that is waiting on its finaliser, so requiring two keeps such an object from being
    /// reported.
    /// </summary>
    private const int RequiredFullCollections = 2;

    private readonly BevToolsSession _session = session;
    private readonly object _lock = new();
    private readonly LinkedList<Probe> _probes = new();

    /// <summary>
    /// How long a disposed component has to be gone before the automatic check considers it, so a component the renderer
    /// discarded on purpose isn't flagged while it's still on its way out. <see cref="CollectAndCheck"/> uses
    /// <see cref="ForcedGracePeriod"/> instead.
    /// </summary>
    internal TimeSpan GracePeriod { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the explicit check waits before it collects, so a deferred dispose that runs a tick after the event (IAsync disposal,
    /// for example) has finished and the tracker has heard about it.
    /// </summary>
    internal TimeSpan ForcedGracePeriod { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// When <see cref="CollectAndCheck"/> last ran, so the overlay can show when a forced check was actually made. It isn't
    /// reset by <see cref="Clear"/>, so toggling the inspector off and on doesn't make it read as "not yet checked".
    /// </summary>
    public DateTimeOffset? LastForcedCheckAt { get; private set; }

    /// <summary>
    /// How many disposed components are kept under watch at the moment.
    /// </summary>
    public int Watched { get { lock (_lock) return _probes.Count; } }

    /// <summary>
    /// Starts watching a component that has just been disposed. The component is held weakly, so watching one doesn't keep
    /// it alive; <see cref="Retained"/> is what reports the ones that are.
    /// </summary>
    /// <param name="record">The tracked record of the component, which supplies its id, ancestors, type, name and disposal time.</param>
    /// <param name="component">The component itself, held weakly only.</param>
    public void Track(BevToolsComponentRecord record, IComponent component)
    {
        // The inspector's own components are never watched, so its own teardown isn't reported as
        // a leak.
        if (record.IsBevTools) return;

        var ancestors = new List<long>();
        // Capped at MaxAncestors, so a deeper component can't be folded under a retained ancestor
        // above that depth.
        for (var parent = record.Parent; parent is not null && ancestors.Count < MaxAncestors; parent = parent.Parent)
        {
            ancestors.Add(parent.InstanceId);
        }

        var probe = new Probe(
            record.InstanceId,
            ancestors.ToArray(),
            record.Type,
            record.DisplayName,
            record.DisposedAt ?? DateTimeOffset.UtcNow,
            FullCollections(),
            component);

        lock (_lock)
        {
            _probes.AddLast(probe);
            while (_probes.Count > MaxProbes) _probes.RemoveFirst();
        }
    }

    /// <summary>
    /// The disposed components the app is still holding, one entry per component type, most retained first. This doesn't
    /// collect by itself; <see cref="CollectAndCheck"/> does.
    /// </summary>
    public BevToolsRetainedComponents[] Retained()
    {
        var full = FullCollections();
        var live = Live();

        // Reported are the probes whose retention has been confirmed, and those that have been through enough full
        // collections since they became eligible.
        MarkEligible(live, GracePeriod, full, fresh: false);

        var eligible = live.Where(l => l.Probe.ConfirmedByCause
            || l.Probe.EligibleAtCollections is int collectionsAt && full - collectionsAt >= RequiredFullCollections).ToList();
        // Instance ids are assumed unique among live probes; ToDictionary throws if two probes
        // share one.
        var byId = eligible.ToDictionary(r => r.Probe.InstanceId);

        // Collapse each retained tree onto its top, so a descendant that is retained only because a retained ancestor holds
        // it is reported with that ancestor rather than on its own.
        var groups = eligible.GroupBy(r => TopOf(r.Probe, byId).InstanceId, l => l)
            .Select(g => (Representative: byId[g.Key], Collapsed: g.ToList()))
            .ToList();

        // One scan over all live components is shared by every analysis in this check, rather than
        // rebuilding it per probe.
        var scan = new BevToolsRetentionAnalyzer.Scan(_session, live.Select(l => l.Component));
        var budget = MaxAnalysed;

        var report = new List<BevToolsRetainedComponents>();
        foreach (var byType in groups.GroupBy(g => g.Representative.Probe.Type))
        {
            var inOrder = byType.Select(g => g.Representative).ToList();
            var collapsed = byType.SelectMany(g => g.Collapsed.Where(m => !ReferenceEquals(m.Probe, g.Representative.Probe))).ToList();

            var causes = new List<BevToolsRetentionCause>();
            foreach (var (probe, component) in inOrder)
            {
                var found = Causes(probe, component);
                if (found is not null) causes.AddRange(found);
            }

            // Causes found on the collapsed descendants are reported too, taking turns across their types so that one type
            // doesn't use up the analysis budget. A BevTools holder there is only the component that rendered it, which is
            // not the retention.
            {
                // Ordering by position within each type interleaves the types: the first of every
                // type, then the second of every type, and so on.
                foreach (var (probe, component, _) in collapsed
                    .GroupBy(d => d.Probe.Type)
                    .SelectMany(g => g.Select((d, i) => (d.Probe, d.Component, Index: i)))
                    .OrderBy(d => d.Index))
                {
                    var found = Causes(probe, component);
                    if (found is null) continue;
                    // Only the causes added to the report get the suffix; the memoised list on the
                    // probe stays unchanged for later checks.
                    causes.AddRange(found
                        .Where(c => c.Holder != "BevTools")
                        .Select(c => c with { Detail = $"{c.Detail}, on {probe.DisplayName}, one of the components it rendered" }));
                }
            }

            // Probes come from Live in disposal order and the grouping keeps first-seen order, so
            // index 0 is the earliest disposed representative of this type.
            var first = inOrder[0].Probe; // oldest of the representatives
            var members = byType.SelectMany(g => g.Collapsed).ToList();

            report.Add(new BevToolsRetainedComponents(
                first.Type.FullName ?? first.Type.Name,
                first.DisplayName,
                inOrder.Count,
                members.Min(r => r.Probe.DisposedAt),

                // Full collections since the most recently eligible member of the group became eligible; zero for one that
                // only became eligible with the forced collection.
                full - members.Max(r => r.Probe.EligibleAtCollections ?? full),
                causes.Distinct().Take(10).ToArray(),
                inOrder.Concat(collapsed).Select(r => r.Probe.InstanceId).Take(50).ToArray())
            {
                DescendantCount = collapsed.Count,
                Descendants = collapsed
                    .GroupBy(d => d.Probe.DisplayName)
                    .Select(g => new BevToolsRetainedTypeCount(g.Key, g.Count()))
                    .OrderByDescending(c => c.Count).ThenBy(c => c.DisplayName, StringComparer.Ordinal)
                    .ToArray()
            });
        }

        // Types are ranked by their whole footprint, retained components plus the descendants
        // folded under them.
        return report.OrderByDescending(r => r.Count + r.DescendantCount).ToArray();

        // Memoised on the probe; once the analysis budget is spent, a probe that hasn't been analysed yet gets null.
        IReadOnlyList<BevToolsRetentionCause>? Causes(Probe probe, IComponent component)
        {
            if (probe.Causes is null)
            {
                // Returns null once the budget is spent, but a probe analysed earlier still
                // returns its memoised causes without costing budget.
                if (budget <= 0) return null;
                budget--;
                probe.Causes = BevToolsRetentionAnalyzer.Analyze(scan, component);
            }
            return probe.Causes;
        }
    }

    /// <summary>
    /// The root of the retention tree a probe belongs to: its farthest retained ancestor, followed up while that one has a
    /// retained ancestor in turn. Only the top of the tree is reported and carries the whole group.
    /// </summary>
    private static Probe TopOf(Probe probe, Dictionary<long, (Probe Probe, IComponent Component)> retained)
    {
        var seen = new HashSet<long>(); // guards against a cycle in the ancestry

        seen.Add(probe.InstanceId);

        while (true)
        {
            var parent = probe;
            // Ancestors are stored nearest first, so walking from the end finds the farthest
            // retained ancestor and skips the retained ones in between.
            for (var i = probe.Ancestors.Length - 1; i >= 0; i--)
            {
                if (retained.TryGetValue(probe.Ancestors[i], out var ancestor)) { parent = ancestor.Probe; break; }
            }

            // Stops when no retained ancestor was found (parent is still the probe) or when the
            // ancestor was already visited, which ends the walk even if ancestry ids loop back.
            if (ReferenceEquals(parent, probe) || !seen.Add(parent.InstanceId)) return parent;
            probe = parent;
        }
    }

    /// <summary>
    /// The disposed components that are still alive, in disposal order; probes whose component has been collected are
    /// dropped on the way.
    /// </summary>
    private List<(Probe Probe, IComponent Component)> Live()
    {
        var live = new List<(Probe Probe, IComponent Component)>();

        lock (_lock)
        {
            for (var node = _probes.First; node is not null;)
            {
                var next = node.Next;

                // Reading the weak target once and keeping the strong reference in the list holds
                // the component alive for the rest of the check.
                if (node.Value.Component is { } component)
                {
                    live.Add((node.Value, component));
                }
                else
                {
                    // The next node was saved before removal, so the walk continues after the
                    // current node is unlinked.
                    _probes.Remove(node);
                }

                node = next;
            }
        }

        return live;
    }

    /// <summary>
    /// Checks, for each live probe past <paramref name="grace"/> (or already eligible), whether the renderer still holds its
    /// component, rechecking a probe at most once a second unless <paramref name="fresh"/> is set. A probe past the grace period
    /// becomes eligible at <paramref name="full"/> collections, unless the renderer holds it and no retention cause has been
    /// confirmed, in which case its count and its causes are reset.
    /// </summary>
    private void MarkEligible(List<(Probe Probe, IComponent Component)> live, TimeSpan grace, int full, bool fresh)
    {
        var now = DateTimeOffset.UtcNow;

        // A probe that is already eligible stays due even inside the grace period, so a probe made
        // eligible by the forced check with its shorter grace is still rechecked by the automatic
        // one.
        var due = live.Where(l => now - l.Probe.DisposedAt >= grace || l.Probe.EligibleAtCollections is not null)
            .Where(l => fresh || l.Probe.HeldCheckedAt is not { } at || now - at >= TimeSpan.FromSeconds(1))
            .ToList();

        if (due.Count > 0)
        {
            var held = BevToolsRetentionAnalyzer.HeldByRenderer(_session);
            foreach (var (probe, component) in due)
            {
                probe.HeldByRenderer = held.Contains(component);
                probe.HeldCheckedAt = now;
            }
        }

        foreach (var (probe, _) in live)
        {
            // A probe never checked against the renderer has no holding state yet, so it is
            // neither reset nor made eligible.
            if (probe.HeldCheckedAt is not { } checkedAt) continue;
            if (now - probe.DisposedAt < grace && probe.EligibleAtCollections is null) continue;

            // A confirmed cause overrides renderer holding; without that check, a probe confirmed
            // by ConfirmHeldByCause would lose its eligibility on the next automatic check.
            if (probe.HeldByRenderer && !probe.ConfirmedByCause)
            {
                // Held by the renderer and nothing else has been named yet, so it isn't something to blame on the component:
                // the count starts over once it's no longer held.
                probe.EligibleAtCollections = null;
                probe.Causes = null;
                continue;
            }

            // Only sets the count the first time, so a probe that stays eligible keeps counting
            // collections from when it first qualified. For example, eligible at 7 with 9 now
            // gives 2, enough to report.
            probe.EligibleAtCollections ??= full;
        }
    }

    /// <summary>
    /// Analyses the live probes the renderer still holds, past the forced grace period and not yet confirmed, and confirms
    /// those for which the analysis names an unbounded cause and no BevTools holder. A confirmed probe is eligible from
    /// <paramref name="collectionsBefore"/> collections on.
    /// </summary>
    private void ConfirmHeldByCause(int collectionsBefore)
    {
        var now = DateTimeOffset.UtcNow;
        var live = Live();
        var scan = new BevToolsRetentionAnalyzer.Scan(_session, live.Select(l => l.Component));

        foreach (var (probe, component) in live)
        {
            if (probe.ConfirmedByCause || !probe.HeldByRenderer || now - probe.DisposedAt < ForcedGracePeriod) continue;

            var causes = BevToolsRetentionAnalyzer.Analyze(scan, component);

            // A probe is confirmed only when at least one cause is unbounded; bounded retention
            // alone leaves it waiting on the renderer to let go.
            if (!causes.Any(c => !c.Bounded)) continue;            // only bounded retention was found
            if (!causes.All(c => c.Holder != "BevTools")) continue; // held by the BevTools tree

            probe.Causes = causes;
            probe.ConfirmedByCause = true;

            // Uses the count taken before the forced collections, so the two collections just run
            // already satisfy RequiredFullCollections and the probe is reported in this same
            // check.
            probe.EligibleAtCollections = collectionsBefore;
        }
    }

    /// <summary>
    /// Forces a full garbage collection and reports the disposed components still held afterwards. This is what the
    /// inspector's check button wants, and it works even when nothing has triggered the automatic checks. Only components
    /// whose disposal BevTools has seen can be reported.
    /// </summary>
    public BevToolsRetainedComponents[] CollectAndCheck()
    {
        // Brings the component records up to date, so disposals not seen yet are tracked before collecting.
        _session.Components.Refresh(render: true);

        // Taken before collecting, so probes made eligible here count the forced collections
        // towards RequiredFullCollections.
        var full = FullCollections();

        GC.Collect();
        // Finalisers run between the two collections, so objects they release can be reclaimed by
        // the second one.
        GC.WaitForPendingFinalizers();
        // A second pass so a finaliser that dropped the last reference in the collection above is accounted for now.
        GC.Collect();

        MarkEligible(Live(), ForcedGracePeriod, full, fresh: true);
        ConfirmHeldByCause(full);
        LastForcedCheckAt = DateTimeOffset.UtcNow;

        return Retained();
    }

    /// <summary>
    /// Lets deferred disposals (IAsync) settle before the forced collection runs, then reports what's left.
    /// </summary>
    public async Task<BevToolsRetainedComponents[]> CollectAndCheckAsync()
    {
        _session.Components.Refresh(render: true);

        // Wait until the newest disposal is past the forced grace period, but no longer than that.
        DateTimeOffset? newest;
        lock (_lock)
            newest = _probes.Count > 0 ? _probes.Max(p => p.DisposedAt) : null;

        // Waits only for the time still remaining; when the newest disposal is already past the
        // forced grace period, no delay happens.
        if (newest is { } at && ForcedGracePeriod - (DateTimeOffset.UtcNow - at) is { Ticks: > 0 } left)
            await Task.Delay(left);

        return CollectAndCheck();
    }

    /// <summary>
    /// Forgets all of the watched components.
    /// </summary>
    public void Clear()
    {
        lock (_lock) _probes.Clear();
    }

    /// <summary>
    /// Counts collections of the oldest generation only, so gen0 and gen1 collections never advance
    /// a probe towards being reported.
    /// </summary>
    private static int FullCollections() => GC.CollectionCount(GC.MaxGeneration);

    private sealed class Probe(
        long instanceId,
        long[] ancestors,
        Type type,
        string displayName,
        DateTimeOffset disposedAt,
        int fullCollections,
        IComponent component)
    {
        private readonly WeakReference<IComponent> _component = new(component);

        public long InstanceId { get; } = instanceId;

        public long[] Ancestors { get; } = ancestors;

        public Type Type { get; } = type;

        public string DisplayName { get; } = displayName;

        public DateTimeOffset DisposedAt { get; } = disposedAt;

        public int FullCollectionsAtDisposal { get; } = fullCollections;

        /// <summary>
        /// The full-collection count at which this became eligible for reporting, or null while it isn't.
        /// </summary>
        public int? EligibleAtCollections { get; set; }

        /// <summary>
        /// Whether the renderer still held the component when it was last checked.
        /// </summary>
        public bool HeldByRenderer { get; set; }

        /// <summary>
        /// When <see cref="HeldByRenderer"/> was last checked, so the automatic check doesn't redo it on every call.
        /// </summary>
        public DateTimeOffset? HeldCheckedAt { get; set; }

        /// <summary>
        /// Whether the retention analysis has named a cause, beyond the renderer, that keeps this component alive.
        /// </summary>
        public bool ConfirmedByCause { get; set; }

        /// <summary>
        /// What's holding this component, once <see cref="BevToolsRetentionAnalyzer.Analyze"/> has run for it, which is only
        /// when something asks.
        /// </summary>
        public IReadOnlyList<BevToolsRetentionCause>? Causes { get; set; }

        public IComponent? Component => _component.TryGetTarget(out var component) ? component : null;
    }
}
