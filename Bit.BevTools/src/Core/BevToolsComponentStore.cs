/*
 * Keeps one record per component instance and rebuilds parent links and render history from the
 * renderers' internal component states. Components enter through Track, either from the activator
 * or from Refresh. Refresh walks every remembered renderer, links each state to its parent's
 * record, notices renders when the current render tree changes, and marks records whose component
 * no longer appears as gone. Records are found by id in a locked dictionary and by instance
 * through a ConditionalWeakTable. Gone components fold their figures into per-type totals and are
 * dropped after the retention period, and MarkBaseline restarts every since-baseline figure.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BevTools;

/// <summary>
/// The components of the session: created through the activator or found in the renderer, placed in
/// the tree by reading the renderer's component states, with the renders noticed on each refresh.
/// </summary>
public sealed class BevToolsComponentStore(BevToolsSession session) : IDisposable
{
    /// <summary>
    /// Every tracked record by its instance id. This dictionary's lock also guards the cap check
    /// and record creation in Track.
    /// </summary>
    private readonly Dictionary<long, BevToolsComponentRecord> _byId = [];
    /// <summary>
    /// Maps a component instance to its record. Track consults it first, so a component that
    /// Refresh finds again keeps the record the activator made.
    /// </summary>
    private readonly ConditionalWeakTable<IComponent, BevToolsComponentRecord> _byComponent = new();
    /// <summary>
    /// The last current render tree seen per instance id. NoticeRender compares by reference, so a
    /// render is noticed only when the renderer has swapped in a different tree object.
    /// </summary>
    private readonly Dictionary<long, object?> _lastTrees = [];
    /// <summary>
    /// Render totals per full type name of components that went away. They outlive the records,
    /// which are pruned.
    /// </summary>
    private readonly Dictionary<string, BevToolsGoneRenderTotals> _gone = new(StringComparer.Ordinal);
    /// <summary>
    /// Held by weak reference so a renderer can be collected. Dead entries are skipped when
    /// Renderers is read, but they stay in the list.
    /// </summary>
    private readonly List<WeakReference<Renderer>> _renderers = [];
    /// <summary>
    /// Pre-incremented, so the first id is 1 and 0 never names a record; BuildTree uses 0 as the
    /// key for roots.
    /// </summary>
    private long _nextId;

    public IReadOnlyList<BevToolsComponentRecord> All
    {
        // A copy taken under the lock, so callers can enumerate it while refreshes add or prune
        // records.
        get { lock (_byId) return [.. _byId.Values]; }
    }

    public int TrackedCount
    {
        get { lock (_byId) return _byId.Count; }
    }

    public int LiveCount
    {
        get { lock (_byId) return _byId.Values.Count(r => !r.IsDisposed); }
    }

    /// <summary>Whether <see cref="BevToolsOptions.MaxTrackedComponents"/> was reached and new components go untracked.</summary>
    public bool IsTruncated { get; private set; }

    /// <summary>
    /// Null until MarkBaseline is first called. While it is null, new records get no baseline and
    /// gone totals add no since-baseline figures.
    /// </summary>
    public DateTimeOffset? BaselineAt { get; private set; }

    /// <summary>The renderer claimed last.</summary>
    public Renderer? Renderer => Renderers.LastOrDefault();

    public IReadOnlyList<Renderer> Renderers
    {
        get
        {
            lock (_renderers)
                return [.. _renderers.Select(r => r.TryGetTarget(out var renderer) ? renderer : null).OfType<Renderer>()];
        }
    }

    public void NoteRenderer(Renderer renderer)
    {
        lock (_renderers)
        {
            // Renderers takes the same lock again, which Monitor allows on the same thread. The
            // check compares live targets, so a renderer is added only once.
            if (!Renderers.Contains(renderer))
                _renderers.Add(new WeakReference<Renderer>(renderer));
        }
    }

    public BevToolsComponentRecord? Get(long instanceId)
    {
        lock (_byId) return _byId.GetValueOrDefault(instanceId);
    }

    public bool TryGet(IComponent component, out BevToolsComponentRecord record)
        => _byComponent.TryGetValue(component, out record!);

    /// <summary>Starts tracking the component; one already tracked keeps its record.</summary>
    internal BevToolsComponentRecord? Track(IComponent component, bool instrumented)
    {
        // Checked before the lock and the cap, so a component already tracked gets its record even
        // when the cap has been reached.
        if (_byComponent.TryGetValue(component, out var known))
            return known;

        lock (_byId)
        {
            // The cap counts kept records, and disposed ones count until they are pruned. A
            // configured cap of zero or less still allows one record. Reaching the cap returns
            // null, which callers take as not tracked.
            if (_byId.Count >= Math.Max(1, session.Options.MaxTrackedComponents))
            {
                IsTruncated = true;
                return null;
            }

            var record = new BevToolsComponentRecord(++_nextId, component, session.Options.MaxRendersPerComponent)
            {
                IsInstrumented = instrumented,
                InstrumentationNote = instrumented ? null : "Found already alive when BevTools attached: renders before then are not known.",
            };
            // Hidden covers BevTools' own components as well as framework and configured types.
            record.IsHidden = record.IsBevTools || IsHiddenType(record.Type);
            // A component created after a baseline starts with that same baseline, so its
            // since-baseline figures begin at zero like the others'.
            if (BaselineAt is { } baseline)
                record.MarkBaseline(baseline);
            _byId[record.InstanceId] = record;
            _byComponent.AddOrUpdate(component, record);
            return record;
        }
    }

    private bool IsHiddenType(Type type)
    {
        var ns = type.Namespace ?? "";
        // Namespaces match by ordinal prefix, so a hidden entry "My.App" also matches
        // "My.AppExtras".
        return ns.StartsWith("Microsoft.AspNetCore.Components", StringComparison.Ordinal)
            || session.Options.HiddenComponentNamespaces.Concat(session.Registry.HiddenNamespaces).Any(h => ns.StartsWith(h, StringComparison.Ordinal))
            || session.Options.IgnoreComponentPredicates.Any(p => p(type));
    }

    /// <summary>
    /// Reads the renderers' component states: places each component under its parent, notices renders
    /// since the last refresh and marks components gone from the renderer as disposed.
    /// </summary>
    public void Refresh(bool render)
    {
        // Instance ids found in any renderer during this refresh. Records absent from all of them
        // can be marked gone below.
        var seen = new HashSet<long>();
        foreach (var renderer in Renderers)
        {
            // A renderer whose states cannot be read contributes nothing to this refresh.
            if (BevToolsBlazorReflection.ComponentStates(renderer) is not { } states)
                continue;

            var byState = new Dictionary<ComponentState, BevToolsComponentRecord>();
            foreach (var state in states)
            {
                // Passes instrumented: false, but an instance the activator already tracked keeps
                // its record and flag. A component beyond the cap is left out of this pass.
                if (Track(state.Component, instrumented: false) is not { } record)
                    continue;
                record.ComponentId = state.ComponentId;
                record.Renderer = renderer;
                byState[state] = record;
                seen.Add(record.InstanceId);
            }

            // Parents are linked in a second pass, once every state of this renderer has a record.
            // A parent that is untracked or belongs to another renderer leaves Parent null, which
            // makes the record a root.
            foreach (var (state, record) in byState)
            {
                record.Parent = state.ParentComponentState is { } parent && byState.TryGetValue(parent, out var parentRecord) ? parentRecord : null;
                NoticeRender(state, record);
            }
        }

        // With no live renderer nothing is compared, so records are not marked gone merely because
        // every renderer was collected or cleared by Dispose.
        if (Renderers.Count > 0)
        {
            // Only records once placed by a renderer (ComponentId set) can go. A component the
            // activator tracked but that is not yet attached stays.
            foreach (var record in All.Where(r => !r.IsDisposed && r.ComponentId is not null && !seen.Contains(r.InstanceId)))
                Gone(record);
        }

        // Ends the batch that this refresh's NoticeRender calls joined, so the next refresh starts
        // a new one.
        session.RenderTracker.CloseBatch();
        if (render)
            session.Touch();
    }

    /// <summary>A render swaps the state's current and next render trees, which is what is noticed here.</summary>
    private void NoticeRender(ComponentState state, BevToolsComponentRecord record)
    {
        var tree = BevToolsBlazorReflection.CurrentTree(state);
        lock (_lastTrees)
        {
            // With no stored tree the check fails, so the first sighting of a component counts as
            // a render.
            if (_lastTrees.TryGetValue(record.InstanceId, out var last) && ReferenceEquals(last, tree))
                return;
            // Stored even while capture is paused, so a render skipped then is not recorded later
            // as new.
            _lastTrees[record.InstanceId] = tree;
        }

        if (!session.IsCapturing)
        {
            // Only counted: no sample and no timeline event.
            record.SkippedRenders++;
            return;
        }

        var started = BevToolsComponentRecord.Now;
        // Read before AddRender, so the first noticed render is Initial. For components found
        // already alive, that is the first render seen, not necessarily their first.
        var first = !record.HasRendered;
        // The renders one refresh notices go out as one batch on the timeline.
        // The panel's own tree (framework components inside it included) is BevTools' work, not the app's.
        var own = record.IsBevTools || Ancestors(record).Any(a => a.IsBevTools);
        // Own work gets batch 0 instead of the current batch.
        var batch = own ? 0 : session.RenderTracker.CurrentBatch();
        // Updates the batch event in place. For example, a third component makes count 3 and the
        // title "Render batch · 3 components".
        if (session.Timeline.Find(batch) is { Data: { } data } batchEvent)
        {
            var count = (data.GetValueOrDefault("count") as int? ?? 0) + 1;
            data["count"] = count;
            batchEvent.Title = $"Render batch · {count} component{(count == 1 ? "" : "s")}";
            // Names are appended only while the detail is under 300 characters, so it stops
            // growing once past that length. Hidden components add to the count but not to the
            // names.
            if (!record.IsHidden)
                batchEvent.Detail = batchEvent.Detail is null ? record.DisplayName : batchEvent.Detail.Length < 300 ? batchEvent.Detail + ", " + record.DisplayName : batchEvent.Detail;
        }
        // Time the record's render hook measured since the last notice. When nothing was measured,
        // the sample starts now and lasts 0 ms.
        var measured = record.TakeRenderTime();
        // The cause is Initial for the first render, then UiEvent while a triggering event is
        // current, otherwise StateHasChanged. ParentRender is never chosen here, so this path
        // leaves the compared-parameter counts unchanged.
        record.AddRender(new BevToolsRenderSample
        {
            BatchId = batch,
            At = DateTimeOffset.UtcNow,
            StartTicks = measured?.StartTicks ?? BevToolsComponentRecord.Now,
            DurationMs = measured?.Ms ?? 0,
            Cause = first ? BevToolsRenderCause.Initial : session.CurrentTriggerEventId is not null ? BevToolsRenderCause.UiEvent : BevToolsRenderCause.StateHasChanged,
            EventId = session.CurrentTriggerEventId ?? 0,
        });
        // Render events reach the timeline only when enabled and only for the app's components,
        // nested under the current triggering event.
        if (session.Options.RecordRenderEvents && !own)
        {
            session.Timeline.Record(new BevToolsEvent
            {
                Kind = BevToolsEventKind.Render,
                Category = "render",
                Title = "Render " + record.DisplayName,
                ComponentInstanceId = record.InstanceId,
                ComponentName = record.DisplayName,
                ParentEventId = session.CurrentTriggerEventId,
            });
        }

        // The time spent in this method is added to instrumentation overhead, for the app's
        // components only.
        if (!own)
            session.Overhead.AddInstrumentation(BevToolsComponentRecord.Now - started);
    }

    private void Gone(BevToolsComponentRecord record)
    {
        // Marking a record disposed also drops its reference to the component instance.
        record.MarkDisposed();
        lock (_gone)
        {
            // Totals are keyed by type name. For example, two gone instances of one type with 3
            // and 5 renders give Instances 2 and Renders 8.
            if (!_gone.TryGetValue(record.TypeName, out var totals))
                _gone[record.TypeName] = totals = new BevToolsGoneRenderTotals { TypeName = record.TypeName, DisplayName = record.DisplayName };
            totals.Instances++;
            totals.Renders += record.RenderCount;
            totals.RenderMs += record.TotalRenderMs;
            totals.MaxRenderMs = Math.Max(totals.MaxRenderMs, record.MaxRenderMs);
            totals.AllocatedBytes += record.TotalAllocatedBytes;
            // Since-baseline totals accumulate only after a baseline has been marked.
            if (BaselineAt is not null)
            {
                totals.InstancesSinceBaseline++;
                totals.RendersSinceBaseline += record.RendersSinceBaseline;
                totals.RenderMsSinceBaseline += record.RenderMsSinceBaseline;
                totals.MaxRenderMsSinceBaseline = Math.Max(totals.MaxRenderMsSinceBaseline, record.MaxRenderMsSinceBaseline);
                totals.AllocatedBytesSinceBaseline += record.AllocatedBytesSinceBaseline;
            }
        }

        // Disposed components are kept for a while to be inspected, then dropped.
        var retention = TimeSpan.FromSeconds(session.Options.DisposedComponentRetentionSeconds);
        lock (_byId)
        {
            // Pruning runs only when some component goes, and it removes every record disposed
            // longer than the retention, not just this one. ToArray copies the matches before
            // removal.
            foreach (var old in _byId.Values.Where(r => r.DisposedAt is { } at && DateTimeOffset.UtcNow - at > retention).ToArray())
                _byId.Remove(old.InstanceId);
        }
    }

    /// <summary>Render totals of the components that went away, per type.</summary>
    internal IReadOnlyList<BevToolsGoneRenderTotals> GoneTotals()
    {
        lock (_gone) return [.. _gone.Values];
    }

    /// <summary>Restarts the "since baseline" figures of every component.</summary>
    public void MarkBaseline()
    {
        // Set before the records are reset, so components tracked from now on pick it up in Track.
        BaselineAt = DateTimeOffset.UtcNow;
        foreach (var record in All)
            record.MarkBaseline(BaselineAt.Value);
        lock (_gone)
        {
            foreach (var totals in _gone.Values)
            {
                totals.InstancesSinceBaseline = totals.RendersSinceBaseline = 0;
                totals.RenderMsSinceBaseline = totals.MaxRenderMsSinceBaseline = 0;
                totals.AllocatedBytesSinceBaseline = 0;
            }
        }
        session.Touch();
    }

    /// <summary>Whether every live instance of the type sits inside BevTools' own panel.</summary>
    public bool IsBevToolsOnlyType(string typeName)
    {
        // Returns false when the type has no live instance.
        var instances = All.Where(r => !r.IsDisposed && r.TypeName == typeName).ToArray();
        return instances.Length > 0 && instances.All(r => r.IsBevTools || Ancestors(r).Any(a => a.IsBevTools));
    }

    private static IEnumerable<BevToolsComponentRecord> Ancestors(BevToolsComponentRecord record)
    {
        // Stops after 256 ancestors, so even a chain of Parent links that loops back comes to an
        // end.
        for (var (current, depth) = (record.Parent, 0); current is not null && depth < 256; current = current.Parent, depth++)
            yield return current;
    }

    /// <summary>The live components as a tree; hidden ones are skipped (their children moved up) unless shown.</summary>
    public List<BevToolsComponentTreeNode> BuildTree(bool includeHidden)
    {
        // BevTools' own components and everything below them are left out whatever includeHidden
        // says.
        var live = All.Where(r => !r.IsDisposed && !r.IsBevTools && !Ancestors(r).Any(a => a.IsBevTools)).ToArray();
        // Groups records by their nearest shown parent, using 0 for none. Since ids start at 1,
        // key 0 holds only the roots. For example, with A, then hidden B, then C, and
        // includeHidden false, C is grouped under A.
        var children = live.ToLookup(r => VisibleParent(r, includeHidden)?.InstanceId ?? 0);
        var roots = new List<BevToolsComponentTreeNode>();
        // Roots are the key-0 group, minus hidden records when those are not shown.
        foreach (var record in children[0].Where(r => includeHidden || !r.IsHidden))
            roots.Add(Node(record, 0));
        // Hidden roots lift their visible descendants to the top.
        return roots;

        BevToolsComponentTreeNode Node(BevToolsComponentRecord record, int depth)
        {
            // Subtree figures start from the record's own totals and add each child's subtree. A
            // parent with 4 renders over children with 2 and 3 shows 9.
            var node = new BevToolsComponentTreeNode { Record = record, Depth = depth, SubtreeRenders = record.RenderCount, SubtreeRenderMs = record.TotalRenderMs };
            foreach (var child in children[record.InstanceId].Where(c => includeHidden || !c.IsHidden))
            {
                var childNode = Node(child, depth + 1);
                node.Children.Add(childNode);
                node.SubtreeRenders += childNode.SubtreeRenders;
                node.SubtreeRenderMs += childNode.SubtreeRenderMs;
            }
            return node;
        }
    }

    /// <summary>
    /// Walks up past hidden parents unless includeHidden is set. A record whose ancestors are all
    /// hidden gets null and becomes a root.
    /// </summary>
    private static BevToolsComponentRecord? VisibleParent(BevToolsComponentRecord record, bool includeHidden)
    {
        var parent = record.Parent;
        while (parent is not null && !includeHidden && parent.IsHidden)
            parent = parent.Parent;
        return parent;
    }

    public void Dispose()
    {
        // Only the renderer list is cleared; records and totals stay readable.
        lock (_renderers) _renderers.Clear();
    }
}
