using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow;

/// <summary>
/// Renders an interactive node graph: nodes, connection edges, selection and keyboard interaction.
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    /// <summary>Drives an in-flight connection toward its commit and reports how it ended.</summary>
    /// <param name="connection">The connection being committed.</param>
    /// <param name="drop">The target-end drop being committed.</param>
    /// <param name="reconnecting">The edge being reconnected, or <see langword="null"/> for a fresh connection.</param>
    /// <param name="end">The end report raised once the connection is settled.</param>
    /// <returns>The async work the call resolves on.</returns>
    private async Task FinishConnectionAsync(BlowConnection connection, ConnectionDrop drop, BlowEdge? reconnecting, ConnectionEnd end)
    {
        // Set just before the end is raised, so a throw from RaiseConnectionEnd or later does not
        // raise the end a second time from the finally block.
        bool reported = false;

        try
        {
            // The consumer's veto is asked once per distinct connection and at most three times in all,
            // since re-checking the drop may resolve it to a different connection.
            Dictionary<BlowConnection, bool> verdicts = [];
            int negotiations = 0;
            BlowConnectionCheck check;

            while (true)
            {
                // A verdict is cached per connection, so a connection the recheck returns to is
                // never put to the consumer again.
                if (!verdicts.TryGetValue(connection, out bool approved))
                {
                    // negotiations counts only real consumer calls. After three of them, a fourth
                    // distinct connection ends as Unsettled instead of being asked about.
                    if (negotiations == 3)
                    {
                        check = new(BlowConnectionRejection.Unsettled);
                        break;
                    }

                    Func<BlowConnection, Task<bool>>? onBeforeConnect = OnBeforeConnect;

                    if (onBeforeConnect != null)
                    {
                        negotiations++;
                        // The consumer may take arbitrary time, so the drop is re-checked after
                        // the await, not before it.
                        approved = await onBeforeConnect(connection);

                        // A canvas disposed during the await reports nothing, and the finally
                        // block is also skipped for a disposed canvas.
                        if (_disposed)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // With no consumer hook, every connection counts as approved and costs no
                        // negotiation.
                        approved = true;
                    }

                    verdicts[connection] = approved;
                }

                // The recheck can resolve the same drop to another connection. That connection
                // then needs its own verdict, so the loop restarts with it.
                check = RecheckConnection(drop, reconnecting, out BlowConnection? target);

                if (check.IsValid && target != connection)
                {
                    connection = target.Value;
                    continue;
                }

                // A rejection by the consumer only overrides a check that stayed on the approved
                // connection. An invalid recheck keeps its own rejection reason.
                if (!approved)
                {
                    check = new(BlowConnectionRejection.RejectedByRule);
                }

                break;
            }

            if (check.IsValid)
            {
                ApplyConnection(connection, reconnecting);
            }

            reported = true;

            if (reconnecting != null)
            {
                BlowConnectionStartInfo begin = end.Start;

                // The reported start is moved onto the reconnected edge's endpoint: its target for
                // any handle type other than Source, otherwise its source.
                if (begin.HandleType != BlowHandleType.Source)
                {
                    begin = begin with { NodeId = reconnecting.Target!, HandleId = reconnecting.TargetHandle! };
                }
                else
                {
                    begin = begin with { NodeId = reconnecting.Source!, HandleId = reconnecting.SourceHandle! };
                }

                end = end with { Start = begin };
            }

            // Rewired is only true for a valid commit of an existing edge, never for a fresh
            // connection.
            end = end with { Valid = check.IsValid, Rewired = check.IsValid && reconnecting != null, Rejection = check.Rejection };
            RaiseConnectionEnd(end);
            StateHasChanged();
        }
        finally
        {
            // A connection that failed before its end was reported still ends, as rejected.
            if (!reported && !_disposed)
            {
                end = end with { Valid = false, Rejection = BlowConnectionRejection.RejectedByRule };
                RaiseConnectionEnd(end);
            }
        }
    }

    /// <summary>Re-renders, yields, then moves focus into the given region of the pane.</summary>
    /// <param name="kind">The region container's kind attribute.</param>
    /// <param name="id">The region container's id.</param>
    /// <returns><see langword="true"/> when focus was moved, otherwise <see langword="false"/>.</returns>
    private async Task<bool> FocusRegionAsync(string kind, string id)
    {
        // The re-render and yield let the region's container reach the DOM before focus is sought.
        StateHasChanged();
        await Task.Yield();

        try
        {
            return await _interop.FocusElementAsync(_paneRef, kind, id);
        }
        catch (Exception e) when (IsInteropTeardown(e))
        {
            // Interop torn down during focusing counts as focus not moved, not as an error.
            return false;
        }
    }

    /// <summary>Wraps the selected top-level nodes in a group node, reparents them into it and selects the group.</summary>
    /// <param name="padding">The gap the children are inset by.</param>
    /// <param name="group">The group node to use, or <see langword="null"/> to create one.</param>
    /// <returns>The group, or <see langword="null"/> when nothing is selected or the selected nodes don't share a parent.</returns>
    private async Task<BlowNode?> GroupSelectedAsync(double padding, BlowNode? group)
    {
        // Layout is computed first so the positions and bounds read below are current.
        ComputeLayout();

        List<BlowNode> selected = [.. Nodes.Where(n => n.Selected && IsShown(n))];

        HashSet<string> selectedIds = selected.Select(n => n.Id).ToHashSet();

        // Only selected nodes whose ancestors are not also selected are reparented - nested ones move with their selected ancestor.
        List<BlowNode> nodes = [.. selected.Where(n => !HasAncestorIn(n, selectedIds))];

        // An empty selection or selected roots under different parents produce no group.
        if (nodes.Count == 0 || nodes.Select(n => n.ParentId).Distinct().Count() != 1)
        {
            return null;
        }

        string? parentId = nodes[0].ParentId;

        BlowXYPosition parentPosition = parentId != null && Index.TryGetValue(parentId, out BlowNode? parent)
            ? PositionPoint(parent)
            : BlowXYPosition.Zero;
        // Child positions are captured before any ParentId changes, since the loop below rewrites
        // what each position is relative to.
        List<BlowXYPosition> childPositions = [.. nodes.Select(PositionPoint)];
        BlowRect bounds = BlowGraphUtils.GetNodesBounds(nodes);
        // For bounds at (100, 50) and a padding of 10, the group starts at (90, 40) and is 20
        // wider and 20 taller than the bounds.
        BlowXYPosition childOffset = new(bounds.X - padding, bounds.Y - padding);

        group ??= new()
        {
            Id = UniqueNodeId("group"),
            Type = "group",
        };

        group.ParentId = parentId;
        group.Width = bounds.Width + (2 * padding);
        group.Height = bounds.Height + (2 * padding);

        BlowXYPosition groupOrigin = OriginPosition(group, childOffset);

        // The group's stored position is relative to its parent.
        group.Position = groupOrigin.Subtract(parentPosition);

        for (int i = 0; i < nodes.Count; i++)
        {
            // The children keep their place on screen, now relative to the group's origin.
            BlowNode node = nodes[i];
            BlowXYPosition position = childPositions[i];

            node.Position = position.Subtract(groupOrigin);
            nodes[i].ParentId = group.Id;
        }

        // The group takes the first child's slot in the list, so it comes before every child it
        // now contains.
        Nodes.Insert(Nodes.IndexOf(nodes[0]), group);

        // The group is the sole selection.
        foreach (BlowNode node in Nodes)
        {
            node.Selected = node == group;
        }

        // The group and its reparented children are committed as one edit.
        await FinishEditAsync(BlowChangeKind.Edited, "group", [group, .. nodes]);
        return group;
    }

    /// <summary>Handles the canvas's keyboard shortcuts.</summary>
    /// <param name="e">The key that was pressed.</param>
    /// <returns>The async work the call resolves on.</returns>
    private async Task HandleKeyDownAsync(KeyboardEventArgs e)
    {
        // A key already handled elsewhere is swallowed once. The marker is cleared on the next key
        // whether it matches or not.
        string? handledKey = _keyHandled;

        if (handledKey != null)
        {
            _keyHandled = null;

            if (handledKey == e.Key)
            {
                return;
            }
        }

        string? panKey = PanActivationKey;

        // The pan key is latched only on its first press, so auto-repeat does not re-render.
        if (panKey != null && e.Key == panKey && !_panKeyHeld)
        {
            _panKeyHeld = true;
            StateHasChanged();
        }

        if (e.Key == "Escape")
        {
            string? cancelledText = KeyboardCancelledText;

            // Cancelling an active gesture takes precedence over clearing the selection. The same
            // Escape press does not also clear it.
            if (CancelActiveGesture(null))
            {
                if (cancelledText != null)
                {
                    Announce(cancelledText);
                }

                StateHasChanged();
                return;
            }

            if (ElementsSelectable && await ShouldHandleKeyAsync())
            {
                bool hadSelection = Nodes.Any(n => n.Selected) || Edges.Any(edge => edge.Selected);

                ClearSelection();
                await NotifySelectionChangedAsync();

                // Clearing is announced only when something was actually selected.
                if (hadSelection && !string.IsNullOrEmpty(AriaLabels.SelectionCleared))
                {
                    Announce(AriaLabels.SelectionCleared);
                }

                StateHasChanged();
            }

            return;
        }

        bool modifier = e.CtrlKey || e.MetaKey;
        bool deleteKey = DeleteKeyEnabled && DeleteKeys.Contains(e.Key);
        bool arrowKey = !DisableKeyboardA11y && !e.AltKey && !modifier && e.Key is "ArrowLeft" or "ArrowRight" or "ArrowUp" or "ArrowDown";
        bool selectAll = SelectAllKeyEnabled && modifier && e.Key is "a" or "A";

        ClipboardCommand clipboardCommand = ClipboardShortcutsEnabled && modifier
            ? e.Key switch
            {
                "c" or "C" => ClipboardCommand.Copy,
                "x" or "X" => ClipboardCommand.Cut,
                "v" or "V" => ClipboardCommand.Paste,
                "d" or "D" => ClipboardCommand.Duplicate,
                _ => ClipboardCommand.None,
            }
            : ClipboardCommand.None;

        HistoryCommand historyCommand = HistoryEnabled && modifier
            ? e.Key switch
            {
                "z" or "Z" => e.ShiftKey ? HistoryCommand.Redo : HistoryCommand.Undo,
                "y" or "Y" => HistoryCommand.Redo,
                _ => HistoryCommand.None,
            }
            : HistoryCommand.None;

        // Keys that map to no command return before the possibly asynchronous ShouldHandleKeyAsync
        // check.
        if (!deleteKey && !arrowKey && !selectAll && clipboardCommand == ClipboardCommand.None && historyCommand == HistoryCommand.None)
        {
            return;
        }

        if (!await ShouldHandleKeyAsync())
        {
            return;
        }

        try
        {
            // History commands win over clipboard commands, which win over select all, delete and
            // arrows, when one key press matches several.
            switch (historyCommand)
            {
                case HistoryCommand.Undo:
                    await UndoAsync();
                    return;
                case HistoryCommand.Redo:
                    await RedoAsync();
                    return;
            }

            switch (clipboardCommand)
            {
                case ClipboardCommand.Copy:
                    Copy();
                    return;
                case ClipboardCommand.Cut:
                    await CutAsync(BlowChangeOrigin.User);
                    return;
                case ClipboardCommand.Paste:
                    await PasteAsync(_clipboard, null, "paste", BlowChangeOrigin.User);
                    return;
                case ClipboardCommand.Duplicate:
                    await DuplicateSelectionAsync(BlowChangeOrigin.User);
                    return;
            }

            if (selectAll)
            {
                await SelectAllAsync();
            }
            else if (deleteKey)
            {
                await DeleteSelectionAsync("delete", BlowChangeOrigin.User);
            }
            else
            {
                // Only an arrow key can reach this branch, since every other command returned
                // above.
                await MoveSelectedNodesAsync(e);
            }
        }
        finally
        {
            // Commands that may remove the focused element keep the focus in the pane.
            if (deleteKey || historyCommand != HistoryCommand.None || clipboardCommand == ClipboardCommand.Cut)
            {
                // This runs in finally, so the focus is kept in the pane even when the command
                // throws.
                _keepFocusInPane = true;
                StateHasChanged();
            }
        }
    }
}
