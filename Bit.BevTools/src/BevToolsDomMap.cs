using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;

namespace Bit.BevTools;

/// <summary>
/// The two-way association between the DOM and components.
/// </summary>
/// <remarks>
/// A location is recorded as positions in the renderer's render trees: each component's
/// position among the frames its parent writes, then element child indexes. Roots with the
/// same <see cref="Signature"/> are told apart by their ordinal among them.
/// </remarks>
static class BevToolsDomMap
{
    /// <summary>The signature kinds a tie-break compares.</summary>
    private const int SignatureKinds = 12;

    /// <summary>
    /// Bounds the parent walk in Ancestry so a cyclic or unexpectedly deep parent chain cannot loop
    /// forever.
    /// </summary>
    private const int MaxDepth = 10000;

    public static bool IsAvailable => BevToolsBlazorReflection.CanReadRenderTree && BevToolsBlazorReflection.CanResolveHierarchy;

    /// <summary>
    /// Records where <paramref name="record"/> lives in the DOM as things stand, or says why
    /// it cannot be said.
    /// </summary>
    public static BevToolsDomLocation? Locate(
        BevToolsSession session,
        BevToolsComponentRecord record,
        out string? error,
        BevToolsDomMapBatch? batch = null)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();

        try
        {
            // The finally block charges the elapsed time to the session's overhead whether the
            // call returns, fails or throws.
            return LocateCore(session, record, batch, out error);
        }
        finally
        {
            session.Overhead.AddPageMapping(System.Diagnostics.Stopwatch.GetTimestamp() - started);
        }
    }

    static BevToolsDomLocation? LocateCore(BevToolsSession session, BevToolsComponentRecord record, BevToolsDomMapBatch? batch, out string? error)
    {
        error = null;

        if (!IsAvailable)
        {
            error = "The renderer's render trees cannot be read on this framework version.";
            return null;
        }

        if (record.IsDisposed || record.Component is not { } component || (record.Renderer ?? session.Components.Renderer) is not { } renderer)
        {
            error = record.IsDisposed ? "The component was disposed." : "The component is not attached to a renderer.";
            return null;
        }

        if (BevToolsBlazorReflection.ResolveState(renderer, component) is not { } state)
        {
            error = "The renderer no longer knows this component.";
            return null;
        }

        var ancestry = Ancestry(state);

        // Each step of the chain: a component's content is one of the frames that component
        // writes itself, so the child the next component renders into is found there by its
        // component id.
        var steps = new List<BevToolsDomStep>();

        for (var i = ancestry.Count - 1; i > 0; i--)
        {
            if (!AppendChildSteps(ancestry[i], ancestry[i - 1].ComponentId, steps, batch))
            {
                // Ancestry is walked from the root down; a child missing from its parent's current
                // frames means the parent's latest render no longer holds it.
                error = $"{BevToolsTypeNames.Short(ancestry[i - 1].Component.GetType())} is not in the latest render of {BevToolsTypeNames.Short(ancestry[i].Component.GetType())} (it is being re-rendered).";
                return null;
            }
        }

        var root = ancestry[ancestry.Count - 1];

        // The anchor is worked out once per batch. AnchorKnown separates "not yet computed" from
        // "computed, and null".
        if (batch is not null && !batch.AnchorKnown)
        {
            batch.Anchor = AnchorRoot(session, renderer);
            batch.AnchorKnown = true;
        }

        var anchor = batch is null ? AnchorRoot(session, renderer) : batch.Anchor;
        var isAnchor = anchor is not null && anchor == root;
        var signature = SignatureOf(root, batch);
        // Roots are ordered by component id, which matches the order Resolve uses for its
        // candidates, so the ordinal recorded here selects the same root there. The anchor is left
        // out of both lists and is represented by the flag alone.
        var (rootOrdinal, rootCount) = isAnchor ? (0, 1) : RootOrdinal(renderer, anchor, root, signature, batch);

        return new BevToolsDomLocation(
            record.InstanceId,
            record.DisplayName,
            isAnchor,
            signature,
            rootOrdinal,
            rootCount,
            rootCount > 1,
            steps);
    }

    /// <summary>
    /// Finds the component the recorded <paramref name="path"/> describes, looking across the
    /// roots with the same signature, with the ordinal and count as the tie-break.
    /// </summary>
    public static BevToolsDomOwner? Resolve(
        BevToolsSession session,
        IReadOnlyList<BevToolsDomStep> path,
        bool anchored,
        string signature,
        int ordinal,
        int sameCount,
        bool includeHidden,
        out string? error)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();

        try
        {
            return ResolveCore(session, path, anchored, signature, ordinal, sameCount, includeHidden, out error);
        }
        finally
        {
            session.Overhead.AddPageMapping(System.Diagnostics.Stopwatch.GetTimestamp() - started);
        }
    }

    static BevToolsDomOwner? ResolveCore(
        BevToolsSession session,
        IReadOnlyList<BevToolsDomStep> path,
        bool anchored,
        string signature,
        int ordinal,
        int sameCount,
        bool includeHidden,
        out string? error)
    {
        error = null;

        if (!IsAvailable || session.Components.Renderer is not { } renderer)
        {
            error = IsAvailable ? "No component of this runtime has rendered yet." : "The renderer's render trees cannot be read on this framework version.";
            return null;
        }

        var tieBreak = false;
        List<ComponentState> candidates;

        if (anchored)
        {
            if (AnchorRoot(session, renderer) is not { } anchorRoot)
            {
                error = "The BevTools panel of this runtime is not rendered.";
                return null;
            }

            candidates = [anchorRoot];
        }
        else
        {
            var anchor = AnchorRoot(session, renderer);
            candidates = Roots(renderer)
                .Where(r => r != anchor && Signature(r) == signature)
                .OrderBy(r => r.ComponentId)
                .ToList();
        }

        // Each walk stays aligned with its candidate by index, and failed walks are kept as null,
        // so walks[ordinal] below refers to the candidate at the recorded ordinal.
        var walks = candidates.Select(root => Walk(renderer, root, path)).ToList();

        var found = walks
            .Where(walked => walked.HasValue)
            .Select(walked => walked!.Value)
            .ToList();

        if (found.Count == 0)
        {
            error = candidates.Count == 0
                ? "No root component of this runtime renders that part of the page."
                : "The page does not match the latest render (a render is still on its way to the browser, or script changed the DOM).";
            return null;
        }

        // Several identical roots render this path: the recorded ordinal picks one, as long as
        // the number of such roots is still the recorded one.
        if (found.Count > 1)
        {
            // The recorded ordinal is trusted only while the number of same-signature roots is
            // unchanged. If a root of that signature was added or removed, index positions may
            // have moved and the ordinal could point to a different root. The walk at that index
            // must also have succeeded.
            if (sameCount != candidates.Count || ordinal >= candidates.Count || walks[ordinal] is not { } picked)
            {
                error = "Several identical roots render this part of the page, and BevTools cannot tell which one it is.";
                return null;
            }

            found = [picked];
            tieBreak = true;
        }

        var (state, depth, element, inMarkup) = found[0];

        if (!session.Components.TryGet(state.Component, out var component))
        {
            error = $"{BevToolsTypeNames.Short(state.Component.GetType())} rendered it, and BevTools does not track that component.";
            return null;
        }

        if (component.IsBevTools)
        {
            error = "That is BevTools' own UI.";
            return null;
        }

        string? hiddenName = null;

        if (component.IsHidden && !includeHidden)
        {
            hiddenName = component.DisplayName;
            var container = component.Parent;

            while (container is not null && container.IsHidden)
            {
                container = container.Parent;
            }

            // A chain of hidden components that reaches the top, or ends at a BevTools component,
            // has no application owner to report.
            if (container is null || container.IsBevTools)
            {
                error = $"{hiddenName} rendered it, and no application component encloses it.";
                return null;
            }

            // The depth is measured again from the visible container's position, because the
            // walk's depth refers to the hidden component's output.
            depth = ContainerDepth(state, container, depth);
            component = container;
        }

        return new BevToolsDomOwner(component, depth, hiddenName, element, inMarkup, tieBreak);
    }

    /// <summary>The state itself, then its parent, up to the component with no parent.</summary>
    static List<ComponentState> Ancestry(ComponentState state)
    {
        var ancestry = new List<ComponentState>();

        // Stops after MaxDepth entries. The last entry is then not truly parentless, and callers
        // treat it as the root anyway.
        for (var current = state; current is not null && ancestry.Count < MaxDepth; current = current.ParentComponentState)
        {
            ancestry.Add(current);
        }

        return ancestry;
    }

    /// <summary>The root of the tree the BevTools panel renders in, if it is rendered.</summary>
    static ComponentState? AnchorRoot(BevToolsSession session, Renderer renderer)
    {
        if (session.PanelComponent is not { } panel || BevToolsBlazorReflection.ResolveState(renderer, panel) is not { } state)
        {
            return null;
        }

        var ancestry = Ancestry(state);
        return ancestry[ancestry.Count - 1];
    }

    /// <summary>The components of a renderer that have no parent.</summary>
    static IEnumerable<ComponentState> Roots(Renderer renderer)
        => BevToolsBlazorReflection.ComponentStates(renderer)?.Where(s => s.ParentComponentState is null) ?? [];

    /// <summary>
    /// Where among the roots with the same signature, other than the anchor, this one stands,
    /// ordered by component id, and how many there are.
    /// </summary>
    static (int Ordinal, int Count) RootOrdinal(Renderer renderer, ComponentState? anchor, ComponentState root, string signature, BevToolsDomMapBatch? batch)
    {
        var roots = batch is null ? Roots(renderer).ToList() : (batch.Roots ??= Roots(renderer).ToList());
        var sameSignature = roots
            .Where(r => r != anchor && SignatureOf(r, batch) == signature)
            .OrderBy(r => r.ComponentId)
            .ToList();
        // A root that is not among the same-signature roots falls back to ordinal 0. The count is
        // kept at least 1, so an empty list is never recorded as zero roots.
        return (Math.Max(0, sameSignature.FindIndex(r => r == root)), Math.Max(1, sameSignature.Count));
    }

    /// <summary>
    /// A root's signature, computed once per batch.
    /// </summary>
    static string SignatureOf(ComponentState root, BevToolsDomMapBatch? batch)
    {
        if (batch is null)
        {
            return Signature(root);
        }

        if (!batch.Signatures.TryGetValue(root, out var signature))
        {
            batch.Signatures[root] = signature = Signature(root);
        }

        return signature;
    }

    /// <summary>
    /// The root's shape in the latest render: how many top-level nodes it writes, and the kinds
    /// of the first <see cref="SignatureKinds"/> of them.
    /// </summary>
    internal static string Signature(ComponentState root)
    {
        if (BevToolsBlazorReflection.CurrentFramesInPlace(root) is not { } frames)
        {
            // Every root whose frames cannot be read gets the same "?" signature, so such roots
            // only compete with one another.
            return "?";
        }

        var kinds = new List<string>();
        var nodes = 0;

        for (var i = 0; i < frames.Count; i++)
        {
            ref readonly var frame = ref frames.Array![i];
            var kind = Kind(in frame);

            if (kind is null)
            {
                continue;
            }

            // Every node is counted but only the first SignatureKinds kinds are listed. A root
            // writing 15 nodes gives "15|div,..." with 12 kinds.
            if (nodes++ < SignatureKinds)
            {
                kinds.Add(kind);
            }

            // Skipping the subtree means only top-level nodes are counted. Components and elements
            // count as one node each, whatever they contain.
            i += Skip(in frame);
        }

        return $"{nodes}|{string.Join(",", kinds)}";
    }

    /// <summary>
    /// How a frame participates in the logical tree: an element contributes its lowercased
    /// tag name, text contributes <c>#text</c>, a component or markup <c>#c</c>, everything else nothing.
    /// </summary>
    static string? Kind(in RenderTreeFrame frame) => frame.FrameType switch
    {
        RenderTreeFrameType.Element => frame.ElementName.ToLowerInvariant(),
        RenderTreeFrameType.Text => "#text",
        RenderTreeFrameType.Component or RenderTreeFrameType.Markup => "#c",
        _ => null,
    };

    /// <summary>How many of a frame's descendant frames to step over when sweeping a tree.</summary>
    static int Skip(in RenderTreeFrame frame) => frame.FrameType switch
    {
        RenderTreeFrameType.Element => frame.ElementSubtreeLength - 1,
        RenderTreeFrameType.Component => frame.ComponentSubtreeLength - 1,
        _ => 0,
    };

    /// <summary>
    /// Appends the steps from <paramref name="parent"/>'s frames down to the child component,
    /// or returns false when the parent's latest render does not hold it.
    /// Batched runs reuse one indexing pass rather than re-walking the frames per child.
    /// </summary>
    static bool AppendChildSteps(ComponentState parent, int componentId, List<BevToolsDomStep> steps, BevToolsDomMapBatch? batch)
    {
        if (BevToolsBlazorReflection.CurrentFramesInPlace(parent) is not { } frames)
        {
            return false;
        }

        if (batch is null)
        {
            return FindComponent(frames.Array!, 0, frames.Count, componentId, steps);
        }

        // The first lookup against a parent indexes all of its child components. Later children of
        // the same parent in the batch read that index.
        if (!batch.Children.TryGetValue(parent, out var positions))
        {
            batch.Children[parent] = positions = [];
            // The cached index reflects the parent's frames at indexing time. A batch is assumed
            // not to span a re-render.
            CollectComponents(frames.Array!, 0, frames.Count, [], positions);
        }

        if (!positions.TryGetValue(componentId, out var found))
        {
            return false;
        }

        steps.AddRange(found);
        return true;
    }

    /// <summary>
    /// Walks a render tree collecting where every child component sits, so a run of
    /// locations against the same parent indexes once instead of once per child.
    /// </summary>
    static void CollectComponents(RenderTreeFrame[] frames, int start, int end, List<BevToolsDomStep> prefix, Dictionary<int, BevToolsDomStep[]> positions)
    {
        var index = 0;

        for (var i = start; i < end; i++)
        {
            ref readonly var frame = ref frames[i];

            switch (frame.FrameType)
            {
                // Attribute frames are not DOM children, so they do not advance the logical child
                // index.
                case RenderTreeFrameType.Attribute:
                    break;

                case RenderTreeFrameType.Element:
                    prefix.Add(new(index, frame.ElementName.ToLowerInvariant()));
                    // The recursive range is the element's own subtree, excluding the element
                    // frame, so attributes and children sit at [i+1, i+length).
                    CollectComponents(frames, i + 1, i + frame.ElementSubtreeLength, prefix, positions);
                    prefix.RemoveAt(prefix.Count - 1);
                    index++;
                    // Subtracting one leaves room for the loop's i++, so the next iteration lands
                    // on the frame after the subtree.
                    i += frame.ElementSubtreeLength - 1;
                    break;

                case RenderTreeFrameType.Component:
                    // The recorded path is copied, because prefix keeps changing as the walk
                    // continues.
                    positions[frame.ComponentId] = [.. prefix, new BevToolsDomStep(index, "#c")];
                    index++;
                    i += frame.ComponentSubtreeLength - 1;
                    break;

                case RenderTreeFrameType.Text:
                case RenderTreeFrameType.Markup:
                    index++;
                    break;
            }
        }
    }

    /// <summary>Finds the child component's frame among the given frames, appending the steps to it.</summary>
    static bool FindComponent(RenderTreeFrame[] frames, int start, int end, int componentId, List<BevToolsDomStep> steps)
    {
        var index = 0;

        for (var i = start; i < end; i++)
        {
            ref readonly var frame = ref frames[i];

            switch (frame.FrameType)
            {
                case RenderTreeFrameType.Attribute:
                    break;

                case RenderTreeFrameType.Element:
                    steps.Add(new(index, frame.ElementName.ToLowerInvariant()));

                    if (FindComponent(frames, i + 1, i + frame.ElementSubtreeLength, componentId, steps))
                    {
                        return true;
                    }

                    // This element did not contain the component, so its step is removed before
                    // moving on to the next sibling.
                    steps.RemoveAt(steps.Count - 1);
                    index++;
                    i += frame.ElementSubtreeLength - 1;
                    break;

                case RenderTreeFrameType.Component:
                    if (frame.ComponentId == componentId)
                    {
                        steps.Add(new(index, "#c"));
                        return true;
                    }

                    index++;
                    i += frame.ComponentSubtreeLength - 1;
                    break;

                case RenderTreeFrameType.Text:
                case RenderTreeFrameType.Markup:
                    index++;
                    break;
            }
        }

        return false;
    }

    /// <summary>The frame index of the logical child at position <paramref name="n"/>, or -1.</summary>
    static int NthLogicalChild(RenderTreeFrame[] frames, int start, int end, int n)
    {
        var index = 0;

        for (var i = start; i < end; i++)
        {
            ref readonly var frame = ref frames[i];

            if (Kind(in frame) is null)
            {
                continue;
            }

            // n is zero-based across logical children only. Attributes and region frames are
            // skipped without being counted.
            if (index++ == n)
            {
                return i;
            }

            i += Skip(in frame);
        }

        return -1;
    }

    /// <summary>
    /// Follows <paramref name="path"/> from <paramref name="root"/> through the latest renders,
    /// returning the component reached, the step after the last component entered, the element
    /// last stepped into, and whether the walk stopped at markup.
    /// </summary>
    static (ComponentState State, int Depth, string? Element, bool InMarkup)? Walk(Renderer renderer, ComponentState root, IReadOnlyList<BevToolsDomStep> path)
    {
        var state = root;
        var componentsWalked = -1;
        string? owning = null;

        if (BevToolsBlazorReflection.CurrentFramesInPlace(state) is not { } frames)
        {
            return null;
        }

        var array = frames.Array!;
        var start = 0;
        var end = frames.Count;

        for (var step = 0; step < path.Count; step++)
        {
            var wanted = path[step];
            var at = NthLogicalChild(array, start, end, wanted.Index);

            if (at is < 0)
            {
                return null;
            }

            ref readonly var frame = ref array[at];

            // The kind check rejects a path that still has enough children but now points at a
            // different tag or node type.
            if (!string.Equals(Kind(in frame), wanted.Kind, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            switch (frame.FrameType)
            {
                case RenderTreeFrameType.Element:
                    owning = BevToolsComponentWiringReader.DescribeElement(array, at);
                    start = at + 1;
                    end = at + frame.ElementSubtreeLength;

                    break;

                case RenderTreeFrameType.Component:
                    // Entering a component moves the walk into that component's own frames,
                    // because its output is not held inline in the parent.
                    if (frame.Component is not { } child ||
                        BevToolsBlazorReflection.ResolveState(renderer, child) is not { } childState ||
                        BevToolsBlazorReflection.CurrentFramesInPlace(childState) is not { } childFrames)
                    {
                        return null;
                    }

                    state = childState;
                    array = childFrames.Array!;
                    start = 0;
                    end = childFrames.Count;
                    // Depth is the number of steps consumed up to and including the last component
                    // entered, and stays -1 if the walk stays within the root.
                    componentsWalked = step + 1;
                    owning = null;

                    break;

                case RenderTreeFrameType.Markup:
                    // Markup is opaque HTML without frames, so any remaining steps cannot be
                    // followed. The walk stops there and reports it.
                    return (state, componentsWalked, owning, true);

                default:
                    // Text has no children, so the walk ends at it even if further steps remain.
                    return (state, componentsWalked, owning, false);
            }
        }

        return (state, componentsWalked, owning, false);
    }

    /// <summary>
    /// The depth of <paramref name="owner"/>'s output within <paramref name="visible"/>, counted
    /// in steps from the root down to <paramref name="visible"/>; <paramref name="ownerDepth"/>
    /// when that cannot be measured.
    /// </summary>
    static int ContainerDepth(ComponentState owner, BevToolsComponentRecord visible, int ownerDepth)
    {
        var target = visible.Component;
        var ancestry = Ancestry(owner);

        var index = ancestry.FindIndex(s => s.Component == target);

        if (index < 0)
        {
            return ownerDepth;
        }

        var top = ancestry[ancestry.Count - 1];

        if (ancestry[index] == top)
        {
            // Output of the root itself has no steps above it, which matches the -1 that Walk
            // gives when no component was entered.
            return -1;
        }

        var logicalSteps = new List<BevToolsDomStep>();

        // The steps are rebuilt from the root down to the visible container. The number of steps
        // equals its depth, the same measure Walk uses.
        for (var i = ancestry.Count - 1; i > index; i--)
        {
            if (BevToolsBlazorReflection.CurrentFramesInPlace(ancestry[i]) is { } frames &&
                FindComponent(frames.Array!, 0, frames.Count, ancestry[i - 1].ComponentId, logicalSteps))
            {
                continue;
            }

            // If any link cannot be found in its parent's current frames, the depth from the walk
            // is kept instead.
            return ownerDepth;
        }

        return logicalSteps.Count;
    }
}
