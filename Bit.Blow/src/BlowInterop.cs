using System.Threading.Tasks;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;

namespace Bit.Blow;

/// <summary>
/// Wraps the bit-blow.js ES module (shipped as a static web asset) and exposes
/// strongly-typed methods for its functions. The module is only imported once
/// it's needed (lazy <see cref="Task"/>).
/// </summary>
internal sealed class BlowInterop : IAsyncDisposable
{
    /// <summary>
    /// Holds the module import as a single shared task, and DisposeAsync reads it to decide whether
    /// there is anything to release.
    /// </summary>
    private readonly Lazy<Task<IJSObjectReference>> _moduleTask;

    public BlowInterop(IJSRuntime js)
    {
        // The import runs on first access to Value, and every later call awaits the same task, so
        // the module is imported at most once per instance.
        _moduleTask = new(() => js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Bit.Blow/bit-blow.js").AsTask());
    }

    /// <summary>
    /// The element's current bounding rect.
    /// </summary>
    public async ValueTask<BlowDomRect> GetRectAsync(BlowElementReferenceLike el)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<BlowDomRect>("getRect", el.Reference);
    }

    /// <summary>
    /// The pane's rects captured for the given pointerdown.
    /// </summary>
    public async ValueTask<BlowPaneRectsAtPointerDown> PaneRectsAtPointerDownAsync(
        BlowElementReferenceLike pane, long pointerId)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<BlowPaneRectsAtPointerDown>(
            "paneRectsAtPointerDown", pane.Reference, pointerId);
    }

    /// <summary>
    /// Measures the nodes inside the viewport in one JS round-trip. Returns an
    /// empty array when the module returns nothing.
    /// </summary>
    public async ValueTask<BlowMeasuredNode[]> MeasureNodesAsync(
        BlowElementReferenceLike viewport,
        double zoom,
        bool changedOnly = false,
        IReadOnlyCollection<string>? include = null)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<BlowMeasuredNode[]>(
            "measureNodes", viewport.Reference, zoom, changedOnly,
            include ?? Array.Empty<string>()) ?? Array.Empty<BlowMeasuredNode>();
    }

    /// <summary>
    /// The data of the element matching <paramref name="selector"/> at
    /// (x, y) inside the pane.
    /// </summary>
    public async ValueTask<BlowHandleHit> ElementDataAtPointAsync(
        object pane, double x, double y, string selector)
    {
        var module = await _moduleTask.Value;
        // The JS function takes the coordinates and selector before the pane, which is the reverse
        // of this method's parameter order.
        return await module.InvokeAsync<BlowHandleHit>(
        "elementDataAtPoint", x, y, selector, pane);
    }

    /// <summary>
    /// Returns the handle under the pointer within the pane, using the same result shape as
    /// ElementDataAtPointAsync.
    /// </summary>
    public async ValueTask<BlowHandleHit> HoveredHandleAsync(object pane)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<BlowHandleHit>(
            "hoveredHandle", pane);
    }

    /// <summary>
    /// Registers a resize observer on the pane and viewport that reports back
    /// through <paramref name="dotNetRef"/>. Disposing the returned reference
    /// disconnects the observer.
    /// </summary>
    public async ValueTask<IJSObjectReference> ObserveResizeAsync(
        object pane, object viewport, object dotNetRef)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<IJSObjectReference>(
            "observeResize", pane, viewport, dotNetRef);
    }

    /// <summary>
    /// Installs the pane's DOM input guards using the editor's class names and
    /// the given policy. Disposing the returned reference removes them.
    /// </summary>
    public async ValueTask<IJSObjectReference> InstallInteractionGuardsAsync(
        object pane,
        string noDragClass,
        string noPanClass,
        string noWheelClass,
        BlowInputPolicy policy)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<IJSObjectReference>(
            "installInteractionGuards", pane, noDragClass, noPanClass, noWheelClass, policy);
    }

    /// <summary>
    /// Captures <paramref name="pointerId"/> onto
    /// <paramref name="element"/>.
    /// </summary>
    public async ValueTask SetPointerCaptureAsync(object element, long pointerId)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("setPointerCapture", element, pointerId);
    }

    /// <summary>
    /// Releases <paramref name="pointerId"/>'s prior
    /// <see cref="SetPointerCaptureAsync"/> onto <paramref name="element"/>.
    /// </summary>
    public async ValueTask ReleasePointerCaptureAsync(object element, long pointerId)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("releasePointerCapture", element, pointerId);
    }

    /// <summary>
    /// Whether the browser prefers reduced motion.
    /// </summary>
    public async ValueTask<bool> PrefersReducedMotionAsync()
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<bool>("prefersReducedMotion");
    }

    /// <summary>
    /// Focuses the element of the given kind and id inside the pane. Returns
    /// whether an element was focused.
    /// </summary>
    public async ValueTask<bool> FocusElementAsync(object pane, string kind, string id)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<bool>("focusElement", pane, kind, id);
    }

    /// <summary>
    /// true when the pointer is currently over <paramref name="nodeId"/>.
    /// </summary>
    public async ValueTask<bool> IsPointerFocusAsync(object pane, string nodeId)
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<bool>("isPointerFocus", pane, nodeId);
    }

    /// <summary>
    /// Keeps the current focus inside the pane.
    /// </summary>
    public async ValueTask KeepFocusAsync(object pane)
    {
        var module = await _moduleTask.Value;
        await module.InvokeVoidAsync("keepFocus", pane);
    }

    /// <summary>
    /// Whether the page's currently focused element is an editable field.
    /// </summary>
    public async ValueTask<bool> IsEditableFocusedAsync()
    {
        var module = await _moduleTask.Value;
        return await module.InvokeAsync<bool>("isEditableFocused");
    }

    public async ValueTask DisposeAsync()
    {
        // If no method ever touched the module, there is nothing to dispose, and awaiting Value
        // here would start an import just to dispose it.
        if (!_moduleTask.IsValueCreated)
            return;

        try
        {
            // Awaiting the cached task rethrows any failure from the original import, which the
            // JSException handler below absorbs.
            var module = await _moduleTask.Value;
            await module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // Circuit already torn down.
        }
        catch (ObjectDisposedException)
        {
            // Disposed mid-await; nothing to do.
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-await; nothing to do.
        }
        catch (JSException)
        {
            // The module import itself failed (e.g. asset not found); there's
            // nothing meaningful to dispose.
        }
    }
}

/// <summary>
/// ConnectableEnd stays null when the measurement does not report it.
/// </summary>
public sealed record BlowMeasuredHandle(
    string HandleId, string Type, string Position, double OffsetX, double OffsetY,
    bool? ConnectableEnd = null);

/// <summary>
/// Width and Height are the node's measured size, reported alongside the handles found inside it.
/// </summary>
public sealed record BlowMeasuredNode(string Id, double Width, double Height, BlowMeasuredHandle[] Handles);

/// <summary>
/// The pane's rect at pointerdown (<c>Down</c>) and its current rect (<c>Now</c>).
/// </summary>
internal sealed record BlowPaneRectsAtPointerDown(BlowDomRect Down, BlowDomRect Now);
