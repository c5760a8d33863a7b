/*
 * Turns pointer moves and wheel turns over the pane into viewport, node, connection, selection and
 * resize updates. A move first checks for a mouse release that never arrived, then records the
 * pointer and re-measures the pane. If no new gesture began during that await, it updates only the
 * first active mode in this order: pinch, pan, node drag, connection drag, box selection, resize.
 * The wheel handler raises the scroll callback and measures the pane. It then zooms around the
 * pointer or pans the viewport, clamps the result and raises the viewport callbacks.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.Blow;

/// <summary>
/// The interactive editing canvas.
/// </summary>
public partial class BlowCanvas : ComponentBase, IBlowContext, IAsyncDisposable
{
    private enum HistoryCommand
    {
        None,
        Undo,
        Redo
    }

    private enum ClipboardCommand
    {
        None,
        Copy,
        Cut,
        Paste,
        Duplicate
    }

    private enum StaleGesture
    {
        Drag,
        Pinch,
        Reconnect
    }

    private enum HistoryAction
    {
        Record,
        Skip,
        Rebase
    }

    /// <summary>
    /// Pointer move over the pane: panning, node dragging, connecting, box
    /// selection or resizing. A mouse move without buttons on the captured pointer
    /// finishes the gesture as a pointer up. The pane is re-measured via
    /// <see cref="RefreshStalePaneRectAsync"/> before redrawing.
    /// </summary>
    private async Task OnPanePointerMove(PointerEventArgs e)
    {
        // A captured mouse pointer that reports no pressed buttons cannot still be dragging, so
        // the move is handled as the release and nothing else runs.
        if (e.Buttons == 0 && e.PointerType == "mouse" && _capturedPointerId == e.PointerId)
        {
            await OnPanePointerUp(e);
            return;
        }
        // The overlay is flagged before any early return, so a later render still includes it even
        // when this move draws nothing.
        _pendingScope |= RenderScope.Overlay;
        if (_activePointers.ContainsKey(e.PointerId))
        {
            // Only pointers already in the active set are updated; a move never adds an untracked
            // pointer.
            TrackPointer(e);
        }
        // The gesture id is saved before the await; if a gesture starts or ends meanwhile, this
        // stale move is dropped.
        var gesture = _gestureId;
        await RefreshStalePaneRectAsync();
        if (gesture != _gestureId)
        {
            return;
        }
        if (_pinching)
        {
            ApplyPinch();
            return;
        }
        if (_panning)
        {
            var x = e.ClientX - _panStartX;
            var y = e.ClientY - _panStartY;
            // Example: a pan that started at (100,100) and is now at (103,104) has moved 5; if
            // that exceeds PaneClickDistance, the following click is ignored.
            if (System.Math.Sqrt(x * x + y * y) > PaneClickDistance)
            {
                _suppressNextClick = true;
            }
            // The offset is rebuilt from the start viewport plus the total pointer delta, so
            // repeated moves do not compound; for example, start X 50 plus a 30 move gives X 80.
            var vp = _panStartViewport with
            {
                X = _panStartViewport.X + x,
                Y = _panStartViewport.Y + y
            };
            _viewport = ClampViewport(vp);
            // The move callback is not awaited; its failure goes to SurfaceFailureAsync.
            _ = SurfaceFailureAsync(OnMove.InvokeAsync(_viewport));
            RenderOverlay();
        }
        else if (_draggingNodes)
        {
            ApplyNodeDrag(e.ClientX, e.ClientY);
            UpdateAutoPan(e.ClientX, e.ClientY);
            RenderGeometry();
        }
        else if (_connecting && !_keyboardConnecting)
        {
            // The connection line stays put until the pointer has travelled
            // ConnectionDragThreshold from where it started; once crossed, _connMoved stays set
            // and small moves update it.
            if (!_connMoved)
            {
                var dx = e.ClientX - _connStartClientX;
                var dy = e.ClientY - _connStartClientY;
                if (System.Math.Sqrt(dx * dx + dy * dy) < ConnectionDragThreshold)
                {
                    return;
                }
                _connMoved = true;
            }
            UpdateConnectionEnd(e.ClientX, e.ClientY);
            UpdateAutoPan(e.ClientX, e.ClientY);
            RenderOverlay();
        }
        else if (_selecting)
        {
            _selEnd = ScreenToFlow(e);
            ApplyBoxSelection();
            // Box selection asks for a full component render, while the other modes redraw only
            // the overlay or geometry.
            StateHasChanged();
        }
        else if (_resizing && _resizeNode != null)
        {
            ApplyResize(e);
            RenderGeometry();
        }
    }

    /// <summary>
    /// Wheel over the pane: zooms around the pointer (ctrl or zoom-on-scroll) or pans
    /// the viewport when pan-on-scroll is enabled.
    /// </summary>
    private async Task OnPaneWheel(WheelEventArgs e)
    {
        _pendingScope |= RenderScope.Overlay;
        await OnPaneScroll.InvokeAsync(e);
        // Before the first measurement the rect is always measured; afterwards it is only
        // refreshed when stale.
        if (_paneRect is null)
        {
            await RefreshPaneRectAsync();
        }
        else
        {
            await RefreshStalePaneRectAsync();
        }
        // Ctrl always selects zooming; without ctrl, zooming happens only when pan-on-scroll is
        // off and ZoomOnScroll is on.
        if (e.CtrlKey || !PanOnScroll)
        {
            if (!ZoomOnScroll && !e.CtrlKey)
            {
                return;
            }
            // With an activation key set, a plain wheel zooms only while that modifier is held;
            // ctrl bypasses the key.
            if (ZoomActivationKey is { } key && !e.CtrlKey && !IsModifierHeld(key, e))
            {
                return;
            }
            BeginWheelGesture();
            // The pointer position is converted to pane-relative coordinates, falling back to 0 if
            // the rect is still unknown.
            var x = e.ClientX - (_paneRect?.Left ?? 0d);
            var y = e.ClientY - (_paneRect?.Top ?? 0d);
            ZoomAtScreenPoint(x, y, WheelZoomFactor(e));
            return;
        }
        BeginWheelGesture();
        var scale = WheelDeltaScale(e);
        var deltaX = e.DeltaX * scale;
        var deltaY = e.DeltaY * scale;
        double panX;
        double panY;
        // Shift with a purely vertical wheel pans sideways: DeltaY 40 and DeltaX 0 give panX 40
        // and panY 0.
        if (e.ShiftKey && deltaX == 0d)
        {
            panX = deltaY;
            panY = 0d;
        }
        else
        {
            panX = deltaX;
            panY = deltaY;
        }
        // The single-axis modes move everything onto one axis, borrowing the other axis's delta
        // when their own is zero.
        if (PanOnScrollMode == BlowPanOnScrollMode.Horizontal)
        {
            panX = panX != 0d ? panX : panY;
            panY = 0d;
        }
        else if (PanOnScrollMode == BlowPanOnScrollMode.Vertical)
        {
            panY = panY != 0d ? panY : panX;
            panX = 0d;
        }
        // The delta is subtracted, so a positive delta moves the view the other way. Example:
        // scaled DeltaY 100 at speed 0.5 lowers Y by 50.
        var vp = _viewport with
        {
            X = _viewport.X - panX * PanOnScrollSpeed,
            Y = _viewport.Y - panY * PanOnScrollSpeed
        };
        _viewport = ClampViewport(vp);
        await OnViewportChanged.InvokeAsync(_viewport);
        await OnMove.InvokeAsync(_viewport);
        RenderOverlay();
    }
}
