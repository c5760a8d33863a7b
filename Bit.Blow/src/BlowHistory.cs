namespace Bit.Blow;

/// <summary>
/// Undo/redo history for a Blow graph - a classic two-stack history over value snapshots.
/// </summary>
/// <remarks>
/// Two stacks of <see cref="BlowSnapshot"/> form a timeline with a cursor: <see cref="Capture"/>
/// records the state an action has produced, <see cref="Undo"/> steps back and
/// <see cref="Redo"/> forward again. Unchanged elements are shared between snapshots rather
/// than copied, which keeps each step cheap.
/// </remarks>
public sealed class BlowHistory
{
    /// <summary>The snapshot the graph currently has - the cursor. Itself part of the timeline.</summary>
    private BlowSnapshot? _present;

    /// <summary>
    /// The action that produced <see cref="_present"/> - a label, recorded on the way in.
    /// </summary>
    private string? _presentLabel;

    /// <summary>
    /// The timeline before the cursor, most recent last. Each entry carries the label of the
    /// action that produced its snapshot.
    /// </summary>
    private readonly List<(BlowSnapshot Snapshot, string? Label)> _past = [];

    /// <summary>
    /// The timeline after the cursor, nearest last. Each entry carries the action that
    /// describes the transition <i>into</i> it.
    /// </summary>
    private readonly List<(BlowSnapshot Snapshot, string? Label)> _future = [];

    /// <summary>
    /// Creates a history able to hold at most <paramref name="capacity"/> undo steps.
    /// </summary>
    public BlowHistory(int capacity = 100)
    {
        // A capacity of zero would leave no room for any step, so it is rejected. Capacity starts
        // at 1.
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "History needs room for at least one step.");
        }

        Capacity = capacity;
    }

    /// <summary>The greatest number of undo steps kept; older ones are forgotten.</summary>
    public int Capacity { get; }

    /// <summary>True when there's a step to undo.</summary>
    public bool CanUndo => _past.Count > 0;

    /// <summary>True when there's a step to redo.</summary>
    public bool CanRedo => _future.Count > 0;

    /// <summary>How many steps back the timeline reaches.</summary>
    public int UndoDepth => _past.Count;

    /// <summary>How many steps forward the timeline reaches.</summary>
    public int RedoDepth => _future.Count;

    /// <summary>
    /// What undoing would undo - the action that produced the graph as it stands now. Null
    /// when <see cref="CanUndo"/> is false.
    /// </summary>
    public string? UndoLabel => CanUndo ? _presentLabel : null;

    /// <summary>
    /// What redoing would redo - the action undo stepped back over. Null when
    /// <see cref="CanRedo"/> is false.
    /// </summary>
    public string? RedoLabel => CanRedo ? _future[^1].Label : null;

    /// <summary>
    /// Moves the cursor to <paramref name="snapshot"/> - an action has just completed and
    /// its new state is recorded. Forgets anything <see cref="Undo"/> had stepped back
    /// over, since a fresh action forks the timeline. Returns false when the graph hasn't
    /// actually changed, so history grows only by real actions.
    /// </summary>
    public bool Capture(BlowSnapshot snapshot) => Capture(snapshot, null);

    /// <summary>
    /// Moves the cursor to <paramref name="snapshot"/>, recording <paramref name="label"/>
    /// as the action that produced it. Like the action itself, the label is committed with
    /// the snapshot, and only when the graph actually changed.
    /// </summary>
    public bool Capture(BlowSnapshot snapshot, string? label)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Equality ignores selection, measurement and the viewport. A capture that changed only
        // those returns false and leaves the cursor, its label and the redo stack as they were.
        if (_present is not null && DescribesSameGraph(_present, snapshot))
        {
            return false;
        }

        if (_present is not null)
        {
            // The outgoing cursor is stored together with its own label, so undoing back to it
            // later restores the label of the action that produced it.
            _past.Add((_present, _presentLabel));

            // Forget the oldest step once the history exceeds its capacity.
            if (_past.Count > Capacity)
            {
                _past.RemoveAt(0);
            }
        }

        _present = snapshot;
        _presentLabel = label;

        // A real capture forks the timeline, so every redo step is discarded. This runs only after
        // the no-change check above returned early.
        _future.Clear();

        return true;
    }

    /// <summary>
    /// Captures the graph as it <i>now</i> stands, sharing element references with
    /// the cursor wherever an element is unchanged, and records <paramref name="label"/>
    /// as the action that produced it.
    /// </summary>
    public bool Capture(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges,
        BlowViewport viewport, string? label = null) => Capture(Copy(nodes, edges, viewport, _present), label);

    /// <summary>
    /// Re-records the cursor's snapshot as the graph <i>now</i> stands without forking the
    /// timeline: the same node and edge changes are applied to every snapshot before and
    /// after the cursor, so undo and redo keep the edit. Captures when there's no cursor yet.
    /// False when nothing changed.
    /// </summary>
    public bool Rebase(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges, BlowViewport viewport)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);

        // Without a cursor there is no timeline to map the edit through, so this falls back to a
        // plain capture with no label.
        if (_present is not { } cursor)
        {
            return Capture(nodes, edges, viewport, null);
        }

        var target = Copy(nodes, edges, viewport, cursor);

        // If the edit changes nothing that is compared, the timeline is left completely untouched.
        if (DescribesSameGraph(cursor, target))
        {
            return false;
        }

        // The diff is taken against the cursor, not against each snapshot. Each past or future
        // snapshot then receives exactly this edit, and whatever else differs in it stays
        // untouched.
        var nodeChanges = Changes(cursor.Nodes, target.Nodes, n => n.Id, SameNode);
        var edgeChanges = Changes(cursor.Edges, target.Edges, e => e.Id, SameEdge);

        // Map the timeline through the same node and edge changes: the edit is graph-level,
        // not part of either the past or the future, so every snapshot along the way gets it.
        var past = new List<(BlowSnapshot, string?)>(_past.Count + 1 + _future.Count);

        foreach (var (snapshot, label) in _past)
        {
            past.Add((Patch(snapshot, cursor, nodeChanges, edgeChanges), label));
        }

        // Position of the cursor within the flattened timeline. It must be kept in step with every
        // removal below, or the cursor would be restored from the wrong entry.
        var index = past.Count;

        past.Add((target, _presentLabel));

        // _future keeps its nearest step last, so it is walked backwards to lay the whole timeline
        // out oldest-to-newest in one list. The cursor sits at position index.
        for (var step = _future.Count - 1; step >= 0; step--)
        {
            var (snapshot, label) = _future[step];

            past.Add((Patch(snapshot, cursor, nodeChanges, edgeChanges), label));
        }

        // Patching can make neighbouring snapshots coincide, so steps whose undo or redo
        // became a no-op are dropped. When the cursor coincides with the step before it,
        // it keeps its own snapshot and takes that step's label.
        for (var step = 1; step < past.Count;)
        {
            if (!DescribesSameGraph(past[step - 1].Item1, past[step].Item1))
            {
                step++;

                continue;
            }

            // When the cursor matches the step before it, the earlier entry is dropped rather than
            // the cursor, so the cursor keeps the freshly copied target snapshot but inherits the
            // older label. That label names the action that first produced this graph. For
            // example, with the timeline A, B, C*, D and a patched B equal to C*, the result is A,
            // C*(label of B), D and the index falls from 2 to 1.
            if (step == index)
            {
                past[step] = (past[step].Item1, past[step - 1].Item2);
                past.RemoveAt(step - 1);

                index--;
            }
            else
            {
                // Any other duplicate is the later of the two, so only removals ahead of the
                // cursor shift it back. Removals after the cursor leave the index alone.
                past.RemoveAt(step);

                if (step < index)
                {
                    index--;
                }
            }
        }

        _past.Clear();
        _past.AddRange(past.Take(index));

        // The cursor's slot may hold the target snapshot or, after compaction, whatever entry now
        // sits at index. It is always read back from the flattened list.
        var (snapshotAt, labelAt) = past[index];

        _present = snapshotAt;
        _presentLabel = labelAt;

        _future.Clear();

        // This refills _future in reverse again, so the step right after the cursor ends up last,
        // where Redo reads it.
        for (var step = past.Count - 1; step > index; step--)
        {
            _future.Add(past[step]);
        }

        return true;
    }

    /// <summary>
    /// Copies the live graph into a snapshot, sharing the <i>previous</i> snapshot's element
    /// references wherever the element is unchanged, and copying only the elements that
    /// actually changed. Position and size are public and settable, so an in-place edit could
    /// leave a stale copy looking unchanged; per-element copies here are what keep those
    /// snapshot-isolated. Share matching is positional first, with id lookup as the fallback
    /// for graphs loaded in a different order.
    /// </summary>
    private static BlowSnapshot Copy(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges,
        BlowViewport viewport, BlowSnapshot? previous)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);

        // Sharing compares more than SameNode does. A node that differs only in selection or
        // measurement still gets a new copy, even though DescribesSameGraph treats the two graphs
        // as equal.
        var copiedNodes = Share(nodes, previous?.Nodes, static n => n.Id,
            static (x, y) => SameNode(x, y) && SameNodeState(x, y), static n => n.Clone());
        var copiedEdges = Share(edges, previous?.Edges, static e => e.Id,
            static (x, y) => SameEdge(x, y) && x.Selected == y.Selected, static e => e.Clone());

        return new BlowSnapshot(copiedNodes, copiedEdges, viewport);
    }

    /// <summary>
    /// Whether two nodes agree on the state <see cref="SameNode"/> leaves out -
    /// <see cref="BlowNode.Selected"/>, <see cref="BlowNode.Measured"/> and the handle bounds -
    /// which is what makes sharing the previous snapshot's copy safe rather than missing an edit.
    /// </summary>
    private static bool SameNodeState(BlowNode x, BlowNode y)
    {
        if (x.Selected != y.Selected || x.Measured != y.Measured || x.Handles.Count != y.Handles.Count)
        {
            return false;
        }

        // The counts were already checked equal above, so checking every key of x against y is
        // enough to prove both handle maps hold the same keys and bounds.
        foreach (var (id, bounds) in x.Handles)
        {
            if (!y.Handles.TryGetValue(id, out var theirs) || theirs != bounds)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Diffs two element lists by id: every element of <paramref name="after"/> that is new or
    /// not <paramref name="same"/> as its counterpart maps to itself, and every element missing
    /// from <paramref name="after"/> maps to null.
    /// </summary>
    private static Dictionary<string, T> Changes<T>(IReadOnlyList<T> before, IReadOnlyList<T> after,
        Func<T, string> id, Func<T, T, bool> same) where T : class
    {
        var old = new Dictionary<string, T>(before.Count, StringComparer.Ordinal);

        foreach (var item in before)
        {
            // TryAdd keeps the first element for a duplicated id. Later duplicates are not matched
            // by id.
            old.TryAdd(id(item), item);
        }

        var changes = new Dictionary<string, T?>(StringComparer.Ordinal);
        var live = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in after)
        {
            var key = id(item);

            live.Add(key);

            if (!old.TryGetValue(key, out var previous) || !same(previous, item))
            {
                changes[key] = item;
            }
        }

        foreach (var key in old.Keys)
        {
            if (!live.Contains(key))
            {
                // Absent from `after` - removed since the snapshot was taken. A nulled
                // value marks the deletion so Apply(...) can tell it apart from a change
                // that simply isn't in the patch.
                changes[key] = null;
            }
        }

        return changes;
    }

    /// <summary>
    /// Applies <paramref name="nodeChanges"/> and <paramref name="edgeChanges"/>, taken against
    /// <paramref name="cursor"/>, to <paramref name="snapshot"/>, returning a new snapshot that
    /// combines them with the original's unchanged elements and properties.
    /// </summary>
    private static BlowSnapshot Patch(BlowSnapshot snapshot, BlowSnapshot cursor,
        Dictionary<string, BlowNode> nodeChanges, Dictionary<string, BlowEdge> edgeChanges)
    {
        var nodes = Apply(snapshot.Nodes, nodeChanges, static n => n.Id, cursor.Nodes, static n => n.Clone());
        var ids = new HashSet<string>(nodes.Select(static n => n.Id), StringComparer.Ordinal);
        var edges = Apply(snapshot.Edges, edgeChanges, static e => e.Id, cursor.Edges, static e => e.Clone());

        // Edges whose source or target node no longer exists after patching are dropped. If a node
        // was removed by the edit, any edge to it in an older or newer snapshot would otherwise
        // dangle.
        edges.RemoveAll(e => !ids.Contains(e.Source) || !ids.Contains(e.Target));

        return new BlowSnapshot(nodes, edges, snapshot.Viewport);
    }

    /// <summary>
    /// Builds the list a capture keeps: for each live element, reuses the previous snapshot's
    /// copy when <paramref name="same"/> says the two are interchangeable, otherwise copies it.
    /// Matching is positional - elements rarely reorder between captures - so the dictionary of
    /// the previous list is only built when an element isn't where the last snapshot had it.
    /// </summary>
    private static List<T> Share<T>(IReadOnlyList<T> live, IReadOnlyList<T>? previous,
        Func<T, string> id, Func<T, T, bool> same, Func<T, T> copy) where T : class
    {
        var copied = new List<T>(live.Count);
        Dictionary<string, T>? byId = null;

        for (var index = 0; index < live.Count; index++)
        {
            var original = live[index];
            var previousCopy = default(T);

            if (previous is not null)
            {
                // The fast path matches by position when the ids line up. The id dictionary is
                // built at most once per call, and only on the first mismatch.
                if (index < previous.Count && id(previous[index]) == id(original))
                {
                    previousCopy = previous[index];
                }
                else
                {
                    if (byId is null)
                    {
                        byId = new Dictionary<string, T>(previous.Count, StringComparer.Ordinal);

                        foreach (var item in previous)
                        {
                            byId.TryAdd(id(item), item);
                        }
                    }

                    previousCopy = byId.GetValueOrDefault(id(original));
                }
            }

            // The previous copy is reused only when it is fully interchangeable, including
            // selection, measurement and handles. Otherwise a fresh Clone is stored, so later
            // in-place edits to the live element cannot reach the snapshot.
            copied.Add(previousCopy is not null && same(previousCopy, original) ? previousCopy : copy(original));
        }

        return copied;
    }

    /// <summary>
    /// Replays <paramref name="changes"/> on top of <paramref name="list"/>: gives changed
    /// elements the properties the change altered from <paramref name="before"/>, drops nulled
    /// ones (deletions), keeps the rest as-is.
    /// </summary>
    internal static List<T> Apply<T>(IReadOnlyList<T> list, Dictionary<string, T> changes,
        Func<T, string> id, IReadOnlyList<T> before, Func<T, T> copy) where T : class
    {
        var applied = new List<T>(list.Count);
        var touched = new HashSet<string>(StringComparer.Ordinal);
        var old = before.DistinctBy(id).ToDictionary(id, StringComparer.Ordinal);

        foreach (var item in list)
        {
            if (!changes.TryGetValue(id(item), out var replacement))
            {
                applied.Add(item);

                continue;
            }

            touched.Add(id(item));

            // A null replacement marks a deletion, so the element is left out entirely rather than
            // kept.
            if (replacement is not null)
            {
                applied.Add(old.TryGetValue(id(item), out var was) ? Keep(item, was, replacement, copy) : replacement);
            }
        }

        // Elements the change log adds for the first time - present in the patch
        // but not in the snapshot being rebased - are appended at the end.
        foreach (var (key, item) in changes)
        {
            // Only ids not already replaced in place are appended. A changed element that existing
            // snapshots contain keeps its original position, and a new one goes to the end.
            if (item is not null && !touched.Contains(key))
            {
                applied.Add(item);
            }
        }

        return applied;
    }

    /// <summary>
    /// A copy of <paramref name="changed"/> that keeps <paramref name="own"/>'s value of every
    /// property the change left as <paramref name="before"/> had it, so an element that differs
    /// from the cursor keeps its own position, size or ends where the edit touched others.
    /// </summary>
    private static T Keep<T>(T own, T before, T changed, Func<T, T> copy) where T : class
    {
        var kept = copy(changed);

        foreach (var property in typeof(T).GetProperties())
        {
            if (property.CanWrite && object.Equals(property.GetValue(before), property.GetValue(changed)))
            {
                property.SetValue(kept, property.GetValue(own));
            }
        }

        return kept;
    }

    /// <summary>
    /// Steps back one action, returning the snapshot to restore, or null when there are
    /// no undo steps left. Pushes the current state onto the redo stack first.
    /// </summary>
    public BlowSnapshot? Undo()
    {
        if (_past.Count == 0)
        {
            return null;
        }

        // The current state is pushed onto the redo stack before the cursor moves, so a following
        // Redo returns to exactly this snapshot and label.
        if (_present is not null)
        {
            _future.Add((_present, _presentLabel));
        }

        var (snapshot, label) = _past[^1];

        _present = snapshot;
        _presentLabel = label;

        // The last past entry is removed only after it has been read into the cursor.
        _past.RemoveAt(_past.Count - 1);

        return _present;
    }

    /// <summary>
    /// Steps forward one action that <see cref="Undo"/> had stepped back over, returning
    /// the snapshot to restore, or null when there are no redo steps left. Pushes the
    /// current state back onto the undo stack first.
    /// </summary>
    public BlowSnapshot? Redo()
    {
        if (_future.Count == 0)
        {
            return null;
        }

        if (_present is not null)
        {
            // This mirrors Undo, and Redo never clears _future beyond the one entry it consumes.
            _past.Add((_present, _presentLabel));
        }

        var (snapshot, label) = _future[^1];

        _present = snapshot;
        _presentLabel = label;

        _future.RemoveAt(_future.Count - 1);

        return _present;
    }

    /// <summary>
    /// Two snapshots describe the same graph when their node and edge lists match element
    /// for element - by reference, or by <see cref="SameNode"/> and <see cref="SameEdge"/>.
    /// Selection, measurement and the viewport are not compared.
    /// </summary>
    private static bool DescribesSameGraph(BlowSnapshot a, BlowSnapshot b)
    {
        // Comparison is positional, so the same elements in a different order count as a different
        // graph.
        if (a.Nodes.Count != b.Nodes.Count || a.Edges.Count != b.Edges.Count)
        {
            return false;
        }

        for (var index = 0; index < a.Nodes.Count; index++)
        {
            // The reference check comes first because shared elements make the common case cheap.
            // The field comparison runs only for distinct copies.
            if (!ReferenceEquals(a.Nodes[index], b.Nodes[index]) && !SameNode(a.Nodes[index], b.Nodes[index]))
            {
                return false;
            }
        }

        for (var index = 0; index < a.Edges.Count; index++)
        {
            if (!ReferenceEquals(a.Edges[index], b.Edges[index]) && !SameEdge(a.Edges[index], b.Edges[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when <paramref name="x"/> and <paramref name="y"/> agree on every property
    /// <see cref="BlowHistory"/> records as the node's content. Rects and positions compare by
    /// their equality operators; the data by <see cref="object.Equals(object, object)"/>.
    /// </summary>
    private static bool SameNode(BlowNode x, BlowNode y)
    {
        return x.Id == y.Id && x.Position == y.Position && x.Type == y.Type && x.Label == y.Label
            && object.Equals(x.Data, y.Data) && x.Width == y.Width && x.Height == y.Height
            && x.Draggable == y.Draggable && x.Selectable == y.Selectable && x.Connectable == y.Connectable
            && x.Hidden == y.Hidden && x.Collapsed == y.Collapsed && x.Deletable == y.Deletable
            && x.SourcePosition == y.SourcePosition && x.TargetPosition == y.TargetPosition
            && x.UseCustomDragHandle == y.UseCustomDragHandle && x.Focusable == y.Focusable
            && x.AriaLabel == y.AriaLabel && x.ParentId == y.ParentId && x.ExtentParent == y.ExtentParent
            && x.Extent == y.Extent && x.ExpandParent == y.ExpandParent && x.Class == y.Class
            && x.Style == y.Style && x.ZIndex == y.ZIndex && x.Origin == y.Origin
            && SamePorts(x.Ports, y.Ports);
    }

    private static bool SamePorts(List<BlowPort>? x, List<BlowPort>? y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        // A null port list and an empty one count as equal. Both have a count of zero, and the
        // null check below then returns true.
        if ((x?.Count ?? 0) != (y?.Count ?? 0))
        {
            return false;
        }

        // Reaching here with one side null means both counts are zero.
        if (x is null || y is null)
        {
            return true;
        }

        for (var index = 0; index < x.Count; index++)
        {
            if (!BlowPort.SameValues(x[index], y[index]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SameEdge(BlowEdge x, BlowEdge y)
    {
        return x.Id == y.Id && x.Source == y.Source && x.Target == y.Target
            && x.SourceHandle == y.SourceHandle && x.TargetHandle == y.TargetHandle && x.Type == y.Type
            && BlowEdgePathOptions.SameValues(x.PathOptions, y.PathOptions)
            && x.Label == y.Label && x.LabelStyle == y.LabelStyle && x.LabelShowBg == y.LabelShowBg
            && x.LabelBgStyle == y.LabelBgStyle && x.LabelBgPaddingX == y.LabelBgPaddingX
            && x.LabelBgPaddingY == y.LabelBgPaddingY && x.LabelBgBorderRadius == y.LabelBgBorderRadius
            && x.Animated == y.Animated && x.Hidden == y.Hidden && x.Selectable == y.Selectable
            && x.Focusable == y.Focusable && x.Deletable == y.Deletable && x.Reconnectable == y.Reconnectable
            && x.StrokeWidth == y.StrokeWidth && x.Stroke == y.Stroke
            && x.MarkerEnd == y.MarkerEnd && x.MarkerStart == y.MarkerStart
            && x.MarkerType == y.MarkerType && x.MarkerColor == y.MarkerColor
            && x.MarkerWidth == y.MarkerWidth && x.MarkerHeight == y.MarkerHeight
            && x.Class == y.Class && x.Style == y.Style && x.InteractionWidth == y.InteractionWidth
            && x.ZIndex == y.ZIndex && object.Equals(x.Data, y.Data);
    }
}

/// <summary>
/// A value summary of a <see cref="BlowHistory"/> - whether and how far it can undo and redo,
/// and the labels of the next steps.
/// </summary>
/// <remarks>
/// Carries the labels themselves rather than just whether they exist, so a toolbar reads its
/// "Undo a move" and "Redo a delete" off the same value that says the buttons are enabled.
/// </remarks>
public readonly record struct BlowHistoryState(bool CanUndo, bool CanRedo, int UndoDepth, int RedoDepth)
{
    /// <summary>
    /// What undoing would undo - the action that produced the graph as it stands now.
    /// Null when <see cref="CanUndo"/> is false.
    /// </summary>
    public string? UndoLabel { get; init; }

    /// <summary>
    /// What redoing would redo - the action undoing stepped back over. Null when
    /// <see cref="CanRedo"/> is false.
    /// </summary>
    public string? RedoLabel { get; init; }
}
