using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.Blow
{
    public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
    {
        private HashSet<string> DragSubtree()
        {
            if (_dragSubtree is not null)
            {
                return _dragSubtree;
            }

            // One round over all nodes, cached until the drag set changes, instead of a
            // parent-chain walk per node per pointermove.
            var subtree = new HashSet<string>();
            foreach (var (node, _) in _dragSet)
            {
                subtree.Add(node.Id);
            }
            foreach (var node in Nodes)
            {
                if (!subtree.Contains(node.Id) && HasAncestorIn(node, subtree))
                {
                    subtree.Add(node.Id);
                }
            }
            return _dragSubtree = subtree;
        }

        // Refreshes the end of the connection in progress. The closest handles are only
        // looked up when something actually listens.
        private void UpdateConnectionEnd(double clientX, double clientY)
        {
            _connEnd = ScreenToFlowPosition(clientX, clientY);
            _connEndClientX = clientX;
            _connEndClientY = clientY;
            if (OnConnectionChange.HasDelegate || ConnectionLineTemplate != null)
            {
                var (snap, near) = ClosestHandles();
                _connSnap = snap;
                _connNear = near;
            }
            else
            {
                _connSnap = null;
                _connNear = null;
            }
            NotifyConnectionChange();
        }

        /// <summary>
        /// Pans the viewport towards the pane edge while a drag keeps the pointer there:
        /// the gesture reaches into content further away. The loop runs on its own timer
        /// rather than on pointermove, since the pointer rests while the view travels.
        /// </summary>
        private void UpdateAutoPan(double clientX, double clientY)
        {
            if ((!(_draggingNodes && AutoPanOnNodeDrag)
                && !(_connecting && AutoPanOnConnect))
                || _paneRect is null || AutoPanMargin <= 0)
            {
                StopAutoPan();
                return;
            }

            double x = clientX - _paneRect.Left;
            double y = clientY - _paneRect.Top;
            int direction = x < AutoPanMargin ? 1 : x > _paneRect.Width - AutoPanMargin ? -1 : 0;
            // Each axis points away from the edge the pointer is near: within AutoPanMargin of the
            // left or top gives 1, so the viewport offset grows and the content slides right or
            // down. A pane narrower than twice the margin always gives 1 there, since the left
            // test comes first.
            int vertical = y < AutoPanMargin ? 1
                : y > _paneRect.Height - AutoPanMargin ? -1 : 0;
            if (direction == 0 && vertical == 0)
            {
                StopAutoPan();
                return;
            }

            // The vector is in pixels per second. The loop scales it by the time actually elapsed,
            // so with a speed of 600 and a 16 ms tick the view moves about 9.6 pixels per tick,
            // and a late tick moves it further instead of slowing the pan.
            _autoPanVector = (direction * AutoPanSpeed, vertical * AutoPanSpeed);
            // The pointer is kept in client coordinates, not flow coordinates. Each tick converts
            // it again against the moved viewport, which is what carries the dragged item along.
            _autoPanPointer = (clientX, clientY);
            StartAutoPan();
        }

        private void StartAutoPan()
        {
            // Only one loop runs at a time. Later calls only replace the vector and pointer that
            // the running loop reads on its next tick.
            if (_autoPanCts is not null)
            {
                return;
            }

            _autoPanCts = new CancellationTokenSource();
            _ = RunAutoPanAsync(_autoPanCts.Token);
        }

        private void StopAutoPan()
        {
            if (_autoPanCts is null)
            {
                return;
            }

            // The source is cancelled before it is disposed, so the pending WaitForNextTickAsync
            // ends with OperationCanceledException, which the loop swallows. Clearing the field
            // lets the next StartAutoPan begin a fresh loop.
            _autoPanCts.Cancel();
            _autoPanCts.Dispose();
            _autoPanCts = null;
            // Marks are only redrawn when a tick actually panned. Stopping a loop that never moved
            // the view costs no interop call.
            if (!_autoPanned)
            {
                return;
            }

            _autoPanned = false;
            if (!_disposed)
            {
                SurfaceFailureAsync(RefreshStalePaneRectAsync());
            }
        }

        private async Task RunAutoPanAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(16));
            try
            {
                // Elapsed time is measured with the monotonic Stopwatch, so the first tick's
                // interval begins here and not at some earlier pointer event.
                long last = System.Diagnostics.Stopwatch.GetTimestamp();
                while (await timer.WaitForNextTickAsync(token))
                {
                    // Every tick runs on the renderer's dispatcher, so it touches the viewport and
                    // drag state in order with the pointer handlers and never alongside them.
                    await InvokeAsync(delegate
                    {
                        long now = System.Diagnostics.Stopwatch.GetTimestamp();
                        double seconds = (now - last) / (double)System.Diagnostics.Stopwatch.Frequency;
                        last = now;
                        // A tick that finds no vector or pointer still advances the timestamp, so
                        // the next real tick does not pan by the whole idle gap.
                        if (_autoPanVector is not var (dx, dy) || _autoPanPointer is not var (px, py))
                        {
                            return;
                        }

                        // Moving the viewport moves the cursor under a pointer that rests:
                        // whatever runs beneath the pointer, the drag or the reconnect
                        // line's end, is recomputed from the same screen position, so the
                        // pan carries it along rather than leaving it behind.
                        ApplyViewport(new BlowViewport(
                            _viewport.X + dx * seconds,
                            _viewport.Y + dy * seconds,
                            _viewport.Zoom));
                        if (_connecting && _keyboardConnecting)
                        {
                            // A keyboard reconnect that is aimed at a handle keeps its end pinned
                            // to that handle's flow position. Only a free end, or a handle whose
                            // node is no longer measured, follows the resting pointer.
                            // The end is kept in flow coordinates, so it stays on its handle;
                            // only its client point follows the moved viewport.
                            SetKeyboardEnd(_connEnd);
                        }
                        else if (_connecting)
                        {
                            UpdateConnectionEnd(px, py);
                        }
                        else if (_draggingNodes)
                        {
                            ApplyNodeDrag(px, py);
                        }
                        // Only what the pan touched is measured: a class step and one
                        // node move between passes, whose remembered size cannot have
                        // changed. Rubber band moves track the pointer and reselect
                        // within sub-pixel drift, so they take the informal interval.
                        SurfaceFailureAsync(RefreshStalePaneRectAsync(rubberBand: true));
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
        private void TrackPointer(PointerEventArgs e)
        {
            _activePointers[e.PointerId] = (e.ClientX, e.ClientY);
        }

        /// <summary>
        /// Starts a pinch once two pointers are down: a pan or any other gesture in
        /// progress is abandoned.
        /// </summary>
        private bool TryStartPinch(long pointerId)
        {
            if (!ZoomOnPinch || _activePointers.Count < 2 || _pinching)
            {
                return false;
            }

            // Bumping the gesture id makes any async continuation of the abandoned gesture
            // recognise that it is stale.
            _gestureId++;
            StopViewportAnimation();
            // The flag is read before CancelActiveGesture clears _panning. A pan that turns into a
            // pinch is one viewport move, so OnMoveStart is not raised a second time.
            bool continuesPan = _panning;
            _panning = false;
            // Two fingers landing on empty pane must not count as a click that clears the
            // selection.
            _clearSelectionOnClick = false;
            CancelActiveGesture();
            _pinching = true;
            // The start span and start viewport are the fixed reference. Later zoom is start zoom
            // times the current span over this span, so it does not drift from compounding
            // per-event ratios.
            _pinchStartDistance = PointerDistance();
            _pinchStartViewport = _viewport;
            var (midX, midY) = PointerMidpoint();
            // The flow point under the midpoint: the anchor stays under it while
            // the zoom changes and the gesture moves it. Kept in flow coordinates rather
            // than relative to the pane, so a rect that slides between events cannot
            // drag the viewport along with it.
            _pinchAnchor = ScreenToFlowPosition(midX, midY);
            MarkGestureStart(StaleGesture.Pinch, pointerId);
            // The rect is fetched fresh only when MarkGestureStart left no stale-gesture record.
            // Otherwise the existing staleness path refreshes it.
            if (_staleGestureStart is null)
            {
                SurfaceFailureAsync(RefreshPaneRectAsync());
            }
            if (!continuesPan)
            {
                SurfaceFailureAsync(OnMoveStart.InvokeAsync(_viewport));
            }
            // The abandoned pan has to leave the canvas before the pinch reports
            // movement, otherwise adopters see the pointer still down.
            StateHasChanged();
            return true;
        }

        /// <summary>
        /// Applies the current pinch: the zoom follows the span of the two pointers, and
        /// the point under their midpoint follows the midpoint, so the content stays
        /// where the fingers are.
        /// </summary>
        private void ApplyPinch()
        {
            // With fewer than two pointers, or a zero start span from two coincident fingers, the
            // ratio is undefined, so the viewport is left alone rather than divided by zero.
            if (_activePointers.Count < 2 || _pinchStartDistance <= 0)
            {
                return;
            }

            // For example, a start zoom of 1 and fingers spreading from 100 to 150 pixels gives
            // zoom 1.5, clamped to MinZoom..MaxZoom.
            double zoom = Math.Clamp(
                _pinchStartViewport.Zoom * (PointerDistance() / _pinchStartDistance),
                MinZoom, MaxZoom);
            var (midX, midY) = PointerMidpoint();
            double paneX = midX - (_paneRect?.Left ?? 0);
            double paneY = midY - (_paneRect?.Top ?? 0);
            // The offset solves pane = flow * zoom + offset for the anchor, so the flow point
            // first under the midpoint stays under the current midpoint. With a midpoint at 200,
            // an anchor at 100 and zoom 1.5, X becomes 50.
            _viewport = ClampViewport(new BlowViewport(
                paneX - _pinchAnchor.X * zoom,
                paneY - _pinchAnchor.Y * zoom,
                zoom));
            SurfaceFailureAsync(OnMove.InvokeAsync(_viewport));
            RenderOverlay();
        }

        private double PointerDistance()
        {
            // Only the first two pointers in the dictionary's enumeration order count. A third
            // finger does not change the span or the midpoint.
            var pointers = _activePointers.Values.Take(2).ToArray();
            if (pointers.Length < 2)
            {
                return 0;
            }
            double dx = pointers[1].X - pointers[0].X;
            double dy = pointers[1].Y - pointers[0].Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private (double X, double Y) PointerMidpoint()
        {
            var pointers = _activePointers.Values.Take(2).ToArray();
            return pointers.Length < 2
                ? (0, 0)
                : ((pointers[0].X + pointers[1].X) / 2, (pointers[0].Y + pointers[1].Y) / 2);
        }


        private void CapturePane(long pointerId)
        {
            // A negative id means there is no real pointer to capture, so only the remembered
            // capture is cleared.
            if (pointerId < 0)
            {
                _capturedPointerId = null;
                return;
            }
            _capturedPointerId = pointerId;
            // Keeps the moves and the release coming to the pane even when the
            // pointer leaves it.
            _ = _interop.SetPointerCaptureAsync(_paneRef, pointerId);
        }

        private void ReleasePane()
        {
            // Release is idempotent. The field is cleared before the interop call, so a second end
            // path (up, then cancel) releases nothing twice.
            if (_capturedPointerId is not long pointerId)
            {
                return;
            }
            _capturedPointerId = null;
            _ = _interop.ReleasePointerCaptureAsync(_paneRef, pointerId);
        }
        /// <summary>
        /// While no gesture is live, the move handler is the default callback. Blazor then has no
        /// delegate to call for plain hover moves, so they cost no render.
        /// </summary>
        private bool IsGesturing => _panning || _draggingNodes || (_connecting && !_keyboardConnecting)
            || _selecting || _resizing || _pinching || _activePointers.Count > 0;
        private EventCallback<PointerEventArgs> PointerMoveHandler
            => IsGesturing ? EventCallback.Factory.Create<PointerEventArgs>(this, OnPanePointerMove) : default;
        private EventCallback<MouseEventArgs> PaneMouseMoveHandler
            => OnPaneMouseMove.HasDelegate ? OnPaneMouseMove : default;

        /// <summary>
        /// Releasing the pointer ends the current pan, drag, selection or reconnect.
        /// </summary>
        private async Task OnPanePointerUp(PointerEventArgs e)
        {
            // The pointer is removed first, so the pinch test below sees the count that remains
            // after this release.
            _activePointers.Remove(e.PointerId);
            if (_pinching)
            {
                // Lifting one of three fingers keeps the pinch. It ends only once fewer than two
                // remain, and the release of the second finger then falls through to the
                // captured-pointer check.
                if (_activePointers.Count < 2)
                {
                    _pinching = false;
                    ReleasePane();
                    await OnViewportChanged.InvokeAsync(_viewport);
                    await OnMoveEnd.InvokeAsync(_viewport);
                    StateHasChanged();
                }
                return;
            }
            // A release from a pointer other than the captured one, such as a second finger that
            // never pinched, does not end the gesture that the captured pointer owns.
            if (_capturedPointerId is long captured && e.PointerId != captured)
            {
                return;
            }
            // Auto-pan stops before the drag and connect states are cleared, so no later tick
            // moves nodes or the line after the gesture is over.
            StopAutoPan();
            if (_panning)
            {
                _panning = false;
                await OnViewportChanged.InvokeAsync(_viewport);
                await OnMoveEnd.InvokeAsync(_viewport);
            }
            if (_draggingNodes)
            {
                _pendingScope |= RenderScope.Geometry;
                _draggingNodes = false;
                var primary = _dragPrimary;
                // _dragArmed tells a real move apart from a press that never passed the drag
                // threshold. Only a real move is committed to undo and reported as changed.
                bool moved = _dragArmed;
                // The node the drag gripped is captured before the gesture state is
                // cleared: its event tells adopters which of the moved nodes was grabbed.
                bool selectionDrag = IsSelectionDrag;
                // The moved nodes are collected while _dragSet is still filled. They are needed
                // for both the selection event and the undo commit after the set is cleared.
                var movedNodes = DraggedNodes();
                var draggedSet = selectionDrag && OnSelectionDragStop.HasDelegate
                    ? movedNodes : null;
                _dragPrimary = null;
                _guides = [];
                foreach (var (node, _) in _dragSet)
                {
                    node.Dragging = false;
                }
                _dragSet.Clear();
                _dragOriginals.Clear();
                _dragSubtree = null;
                _needsMeasure = true;
                if (primary is not null)
                {
                    await OnNodeDragStop.InvokeAsync(primary);
                }
                if (draggedSet is not null)
                {
                    await OnSelectionDragStop.InvokeAsync(new BlowSelectionMouseEvent(draggedSet, e));
                }
                if (moved)
                {
                    // One entry for the whole gesture: a parent and its descendants are one
                    // undo step, not two.
                    Commit(BlowChangeKind.Moved, "move", movedNodes);
                    await RaiseNodesChangedAsync();
                }
                _pendingScope |= RenderScope.Geometry;
            }
            if (_connecting && !_keyboardConnecting)
            {
                // With click-to-connect, a release that did not move leaves the connection open
                // and the pane released. The next click on a handle completes it.
                if (ConnectOnClick && !_connMoved)
                {
                    // A plain click: the start keeps waiting for a click on a valid handle.
                    ReleasePane();
                    return;
                }
                // _connDropping tells the connection session that this is a drop after a drag, not
                // a click.
                _connDropping = _connMoved;
                var completed = await TryCompleteByHitTestAsync(e.ClientX, e.ClientY);
                // Proximity is only tried when the hit test found no handle at all. A handle that
                // refused the connection cancels it instead of snapping to a neighbour.
                if (completed == HitTestDrop.Completed
                    || (completed == HitTestDrop.NoHandle && _connMoved && TryCompleteByProximity()))
                {
                    // Completed by hit test, or by proximity when no handle was hit.
                }
                else
                {
                    CancelConnection();
                }
            }
            if (_selecting)
            {
                _selecting = false;
                _preSelected.Clear();
                await NotifySelectionChangedAsync();
                await OnSelectionEnd.InvokeAsync(e);
                StateHasChanged();
            }
            if (_resizing)
            {
                _resizing = false;
                if (_resizeNode is BlowNode resized)
                {
                    resized.Resizing = false;
                    await OnNodeResizeEnd.InvokeAsync(resized);
                }
                var sized = _resizeNode;
                _resizeNode = null;
                _needsMeasure = true;
                // A resize is committed even without a node, with a null list, so the resize
                // gesture still closes the undo step.
                Commit(BlowChangeKind.Resized, "resize", sized is null ? null : new[] { sized });
                await RaiseNodesChangedAsync();
                StateHasChanged();
            }
            ReleasePane();
        }

        private void OnPanePointerCancel(PointerEventArgs e)
        {
            _activePointers.Remove(e.PointerId);
            // Outside a pinch, a cancel from a pointer that is not the captured one is ignored,
            // like an up. During a pinch any cancel ends it.
            if (!_pinching && _capturedPointerId is long captured && e.PointerId != captured)
            {
                return;
            }
            _pressedNode = null;
            // A cancelled pointer - system sheet, alt-tab, lost capture - ends whatever
            // the pane was doing; releasing it without undoing the half gesture would
            // surrender mid-gesture work such as a reconnect that was never committed.
            CancelActiveGesture(e);
            StateHasChanged();
        }

        /// <summary>
        /// Ends whatever gesture the pane is in, undoing what a half finished gesture
        /// changed. Returns true when something was active.
        /// </summary>
        private bool CancelActiveGesture(MouseEventArgs? e = null)
        {
            // The flags are read before anything is cleared. The return value and the viewport
            // events depend on what was live on entry.
            bool gestured = _pinching || _panning || _selecting || _connecting || _draggingNodes || _resizing;
            bool panned = _pinching || _panning;
            _pinching = false;
            StopAutoPan();
            if (_connecting)
            {
                // A keyboard reconnect only ends with a click or Escape; some other
                // pointer gesture ending (a marquee restoring its selection, another
                // key) must not discard it.
                if (e is null || !_keyboardConnecting)
                {
                    CancelConnection();
                }
            }
            _panning = false;
            if (_selecting)
            {
                _selecting = false;
                // The marquee's tentative selection is replaced with the snapshot taken when it
                // started, for nodes and edges alike.
                foreach (var node in Nodes)
                {
                    node.Selected = _preSelected.Contains(NodeKey(node.Id));
                }
                foreach (var edge in Edges)
                {
                    edge.Selected = _preSelected.Contains(EdgeKey(edge.Id));
                }
                SurfaceFailureAsync(NotifySelectionChangedAsync());
                SurfaceFailureAsync(OnSelectionEnd.InvokeAsync(e as PointerEventArgs ?? new PointerEventArgs()));
            }
            // The snapshot is cleared even when no marquee was live, so a stale one never leaks
            // into the next gesture.
            _preSelected.Clear();
            if (_draggingNodes)
            {
                var primary = _dragPrimary;
                var dragged = IsSelectionDrag && OnSelectionDragStop.HasDelegate ? DraggedNodes() : null;
                // Width and height are restored along with the position, since a drag can resize a
                // parent that is expanded for its children.
                foreach (var (node, origin) in _dragOriginals)
                {
                    node.Position = origin.Position;
                    node.Width = origin.Width;
                    node.Height = origin.Height;
                }
                foreach (var (node, _) in _dragSet)
                {
                    node.Dragging = false;
                }
                _dragOriginals.Clear();
                _dragSet.Clear();
                _dragSubtree = null;
                _draggingNodes = false;
                _dragPrimary = null;
                _guides = [];
                // Originals are restored, so drag-time measurements are stale and the
                // overlay must repaint too.
                _needsMeasure = true;
                if (primary is not null)
                {
                    SurfaceFailureAsync(OnNodeDragStop.InvokeAsync(primary));
                }
                if (dragged is not null)
                {
                    SurfaceFailureAsync(OnSelectionDragStop.InvokeAsync(new BlowSelectionMouseEvent(dragged, e ?? new MouseEventArgs())));
                }
            }
            if (_resizing)
            {
                if (_resizeNode is BlowNode resized)
                {
                    resized.Resizing = false;
                    resized.Position = _resizeStartPos;
                    resized.Width = _resizeStartSize.Width;
                    resized.Height = _resizeStartSize.Height;
                    SurfaceFailureAsync(OnNodeResizeEnd.InvokeAsync(resized));
                }
                _resizing = false;
                _resizeNode = null;
            }
            // The end events are raised only for a pinch or pan. A node drag restores positions
            // but never moved the viewport.
            if (panned)
            {
                SurfaceFailureAsync(OnViewportChanged.InvokeAsync(_viewport));
                SurfaceFailureAsync(OnMoveEnd.InvokeAsync(_viewport));
            }
            ReleasePane();
            return gestured;
        }

        private enum HitTestDrop { NoHandle, Completed, Refused }

        private async Task<HitTestDrop> TryCompleteByHitTestAsync(double clientX, double clientY)
        {
            // The handle under the release point, as the browser reports it.
            BlowHandleHit handle;
            try
            {
                // The browser's own hit test at the release point is used, so overlapping elements
                // resolve the way the user sees them.
                handle = await _interop.ElementDataAtPointAsync(_paneRef, clientX, clientY, ".bit-blow-handle");
            }
            catch (Exception e) when (IsInteropTeardown(e))
            {
                return HitTestDrop.NoHandle;
            }
            if (_connecting)
            {
                // The session is refreshed after the await, because the connection may have
                // changed state while the interop call ran.
                RefreshConnectionSession();
            }
            if (handle?.NodeId is not string nodeId || nodeId.Length == 0)
            {
                return HitTestDrop.NoHandle;
            }

            var handleType = handle.HandleType == "target" ? BlowHandleType.Target : BlowHandleType.Source;
            string? handleId = String.IsNullOrEmpty(handle.HandleId) ? null : handle.HandleId;

            // A hit that contradicts the handle's own connectable contract is not retried
            // through the nearest compatible handle: the drag was aimed at what is under the
            // pointer, so substituting a neighbour would complete a connection on the wrong
            // handle and hide the rejection. The interop reports only false here - a missing
            // attribute is null - so the legacy path still completes untouched.
            var check = handle.ConnectableEnd == false
                ? new BlowConnectionCheck(BlowConnectionRejection.NotConnectable)
                : CheckConnection(nodeId, handleId, handleType);
            if (!check.IsValid)
            {
                _connRejection = check.Rejection;
                return HitTestDrop.Refused;
            }

            CompleteConnection(nodeId, handleId, handleType);
            return HitTestDrop.Completed;
        }

        /// <summary>The wheel handler the pane binds; the work is done by <see cref="OnPaneWheel"/>.</summary>
        private Task OnWheel(WheelEventArgs e) => OnPaneWheel(e);

        private void BeginWheelGesture()
        {
            StopViewportAnimation();
            if (!_wheelActive)
            {
                _wheelActive = true;
                SurfaceFailureAsync(OnMoveStart.InvokeAsync(_viewport));
            }
            // Each wheel event restarts the idle timer, so OnMoveEnd is raised once,
            // WheelIdleDelayMs after the last event of a burst.
            _wheelIdleCts?.Cancel();
            _wheelIdleCts?.Dispose();
            _wheelIdleCts = new CancellationTokenSource();
            _ = EndWheelGestureWhenIdleAsync(_wheelIdleCts.Token);
        }


        private async Task EndWheelGestureWhenIdleAsync(CancellationToken token)
        {
            try
            {
                await Task.Delay(WheelIdleDelayMs, token);
                await InvokeAsync(async () =>
                {
                    // The gesture may already have been ended by StopWheelGesture between the
                    // delay and the dispatch, and then no second OnMoveEnd is sent.
                    if (!_wheelActive)
                    {
                        return;
                    }
                    _wheelActive = false;
                    await OnMoveEnd.InvokeAsync(_viewport);
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void StopWheelGesture()
        {
            _wheelActive = false;
            _wheelIdleCts?.Cancel();
            _wheelIdleCts?.Dispose();
            _wheelIdleCts = null;
        }


        // Browser deltaMode constants: DOM_DELTA_LINE / PAGE.
        private const long DeltaModeLine = 1, DeltaModePage = 2;
        // One step of a line-mode wheel, in pixels.
        private const double DeltaPerLine = 20;

        /// <summary>Zoom factor of a wheel event, usable as the factor of ZoomAtScreenPoint.</summary>
        private static double WheelZoomFactor(WheelEventArgs e)
        {
            var units = e.DeltaMode switch
            {
                DeltaModeLine => 0.05,
                DeltaModePage => 1.0,
                _ => 0.002
            };
            // Ctrl multiplies the step by ten. In pixel mode a deltaY of -100 gives 0.2, clamped
            // below by -0.2, and a factor of 2^0.2, about 1.15.
            var delta = -e.DeltaY * units * (e.CtrlKey ? 10 : 1);
            // The exponent is clamped to -0.2..MaxWheelZoomStep, so one event can never jump the
            // zoom by more than a bounded factor.
            return Math.Pow(2, Math.Clamp(delta, -0.2, MaxWheelZoomStep));
        }

        /// <summary>Pixel-equivalent multiplier of a wheel event. The untouched 1 keeps pixel-mode behaviour.</summary>
        private double WheelDeltaScale(WheelEventArgs e) => e.DeltaMode switch
        {
            DeltaModeLine => DeltaPerLine,
            DeltaModePage => _paneRect?.Height ?? 800,
            _ => 1
        };
        /// <summary>Zooms so the flow point under the given pane-relative anchor stays put.</summary>
        private void ZoomAtScreenPoint(double px, double py, double factor)
        {
            var zoom = Math.Clamp(_viewport.Zoom * factor, MinZoom, MaxZoom);
            // A clamp that leaves the zoom unchanged at MinZoom or MaxZoom returns early.
            // Otherwise the offset would be recomputed and could drift.
            if (Math.Abs(zoom - _viewport.Zoom) < 1e-6)
            {
                return;
            }
            // This is the flow point under the anchor before the zoom. The new offset keeps it
            // under the same pane point.
            double x = (px - _viewport.X) / _viewport.Zoom;
            double y = (py - _viewport.Y) / _viewport.Zoom;
            ApplyViewport(ClampViewport(new BlowViewport(px - x * zoom, py - y * zoom, zoom)));
        }

        /// <summary>
        /// Double click either raises OnNodeDoubleClick (on a node) or zooms the
        /// viewport one step at the click point.
        /// </summary>
        private async Task OnPaneDoubleClick(MouseEventArgs e)
        {
            var node = _clickedNode;
            _clickedNode = null;
            if (node is not null)
            {
                if (OnNodeDoubleClick.HasDelegate)
                {
                    await OnNodeDoubleClick.InvokeAsync(new BlowNodeMouseEvent(node, e));
                }
                return;
            }
            if (!ZoomOnDoubleClick)
            {
                return;
            }
            if (_paneRect is null)
            {
                await RefreshPaneRectAsync();
            }
            else
            {
                // A known rect is only refreshed when stale, so a double click does not always
                // cost a layout query.
                await RefreshStalePaneRectAsync();
            }
            // Shift held zooms out.
            ZoomAtScreenPoint(e.ClientX - (_paneRect?.Left ?? 0), e.ClientY - (_paneRect?.Top ?? 0),
                e.ShiftKey ? 1 / 1.2 : 1.2);
        }
        private void OnKeyUp(KeyboardEventArgs e)
        {
            // Releasing the pan activation key ends the key-held pan.
            if (PanActivationKey is string ch && e.Key == ch)
            {
                _panKeyHeld = false;
                StateHasChanged();
            }
        }
        /// <summary>
        /// When focus is lost while the pan key is held, no key-up arrives, so the blur handler
        /// clears the held state.
        /// </summary>
        private EventCallback<FocusEventArgs> PanKeyReleaseHandler
            => _panKeyHeld ? EventCallback.Factory.Create<FocusEventArgs>(this, () => _panKeyHeld = false) : default;
        public void MarkKeyHandled(string key) => _keyHandled = key;

        /// <summary>
        /// Single-key shortcuts over selected items.
        /// </summary>
        private Task OnKeyDown(KeyboardEventArgs e) => HandleKeyDownAsync(e);

        private async Task<bool> ShouldHandleKeyAsync()
        {
            try
            {
                return !await _interop.IsEditableFocusedAsync();
            }
            catch (Exception e) when (IsInteropTeardown(e))
            {
                // Keys are ignored while the interop is torn down, since it is then unknown
                // whether an editor has focus.
                return false;
            }
        }


        private async Task MoveSelectedNodesAsync(KeyboardEventArgs e)
        {
            // Without shift or snapping, a step is 5 flow units. With snapping the grid step is
            // used, so a nudge lands on the next grid line.
            double large = e.ShiftKey ? CoarseStep : (SnapToGrid ? SnapStepX : 5);
            double small = e.ShiftKey ? CoarseStep : (SnapToGrid ? SnapStepY : 5);
            var (dx, dy) = e.Key switch
            {
                "ArrowLeft" => (-large, 0),
                "ArrowRight" => (large, 0),
                "ArrowUp" => (0, -small),
                "ArrowDown" => (0, small),
                _ => (0.0, 0.0)
            };
            await MoveSelectionAsync(dx, dy, BlowChangeOrigin.User);
        }

        /// <summary>
        /// Moves every selected node by the given flow delta, snapping and pinning the
        /// same way a dragged drop is snapped, and recorded for undo as one entry.
        /// A parent and its selected descendants move once: a child carried by its
        /// parent is not moved again on top of that.
        /// </summary>
        public Task MoveSelectionAsync(double dx, double dy)
            => MoveSelectionAsync(dx, dy, BlowChangeOrigin.Api);

        private async Task MoveSelectionAsync(double dx, double dy, BlowChangeOrigin origin)
        {
            // When nodes are not draggable, the list is empty, so nothing moves and no undo entry
            // or announcement is made.
            var selected = NodesDraggable
                ? Nodes.Where(n => n.Selected && n.Draggable && IsShownNow(n)).ToList()
                : new List<BlowNode>();
            // A node with a selected ancestor is carried along by it and skipped below.
            var parentIds = selected.Select(n => n.Id).ToHashSet();
            int moved = 0;
            BlowNode? lastMoved = null;
            var movedNodes = new List<BlowNode>();
            foreach (var node in selected)
            {
                // A node under a selected ancestor is skipped, because moving the ancestor already
                // carries it.
                if (HasAncestorIn(node, parentIds))
                {
                    continue;
                }
                var target = Snap(new BlowXYPosition(node.Position.X + dx, node.Position.Y + dy));
                node.Position = ClampNodePosition(node, target);
                // The parent is expanded after each move, so a child nudged past its parent's edge
                // grows the parent instead of escaping it.
                ExpandParentFor(node);
                moved++;
                lastMoved = node;
                movedNodes.Add(node);
            }
            if (moved > 0)
            {
                _needsMeasure = true;
                Commit(BlowChangeKind.Moved, "move", movedNodes, origin: origin);
                Announce(moved == 1 && lastMoved is not null
                    ? AriaLabels.NodeMoved(NameOf(lastMoved), lastMoved.Position)
                    : AriaLabels.NodesMoved(moved));
                await RaiseNodesChangedAsync();

                StateHasChanged();
            }
        }

        /// <summary>Returns true when the click must be ignored: the release followed a drag.</summary>
        private bool ConsumeSuppressedClick()
        {
            if (!_suppressNextClick)
            {
                return false;
            }
            _suppressNextClick = false;
            return true;
        }

        /// <summary>
        /// The click on the pane. A click after a press on a node raises that node's
        /// click; a click on empty space clears the selection when the press armed it,
        /// then raises OnPaneClick.
        /// </summary>
        private async Task OnPaneClickHandler(MouseEventArgs e)
        {
            // Both armed states are consumed before the suppression check, so a swallowed click
            // cannot leave them set for the next click.
            bool cleared = _clearSelectionOnClick;
            _clearSelectionOnClick = false;
            var pressed = _pressedNode;
            _pressedNode = null;
            // A click that ends a drag is swallowed; the overlay still repaints.
            if (ConsumeSuppressedClick())
            {
                _pendingScope |= RenderScope.Overlay;
                return;
            }
            if (pressed is not null)
            {
                // The press was on a node: its click is raised here, and the node is
                // remembered for a following double click.
                _clickedNode = pressed;
                await OnNodeClick.InvokeAsync(pressed);
                return;
            }
            if (cleared)
            {
                ClearSelection();
                await NotifySelectionChangedAsync();
                StateHasChanged();
            }
            await OnPaneClick.InvokeAsync(e);
        }

        private Task OnPaneContextMenuHandler(MouseEventArgs e)
            => RightButtonPans ? Task.CompletedTask : OnPaneContextMenu.InvokeAsync(e);

        /// <summary>
        /// Whether the right button pans: the pane's context menu is then not raised.
        /// </summary>
        private bool RightButtonPans => PanOnDrag && PanButtons.Contains(2);

        private Task OnNodeClickHandler(BlowNode node)
        {
            _pressedNode = null;
            // The pressed node is cleared here, so the pane click that bubbles after this node
            // click does not raise the node click again.
            return ConsumeSuppressedClick() ? Task.CompletedTask : OnNodeClick.InvokeAsync(node);
        }
        private void OnPointerPress(BlowNode? node = null)
        {
            _pressedNode = node;
            // A new press forgets the node of an earlier click.
            _clickedNode = null;
            // A new pointer press ends a keyboard-started connection, since the pointer now drives
            // the gesture.
            AbandonKeyboardConnection();
        }

        void IBlowContext.PointerPressed() => OnPointerPress();

        private Task OnEdgeClickHandler(BlowEdge edge)
            => ConsumeSuppressedClick() ? Task.CompletedTask : OnEdgeClick.InvokeAsync(edge);

        /// <summary>
        /// An empty callback when neither a node nor a selection context menu handler
        /// is bound, so no delegate is allocated.
        /// </summary>
        private EventCallback<MouseEventArgs> NodeContextMenu(BlowNode node)
            => OnNodeContextMenu.HasDelegate || OnSelectionContextMenu.HasDelegate
                ? EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => OnNodeContextMenuHandler(node, e))
                : default;
    }
}
