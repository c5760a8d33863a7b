using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// The viewport of the editor. It draws an image buffer into a &lt;canvas&gt;, scaled by Zoom and
/// offset by Pan. On top of it, it draws the crop frame, the selection and a busy indicator. It has
/// no knowledge of tools or editing state. The editor drives the parameters and subscribes to the
/// pointer, zoom and key events, which carry positions in image space.
/// </summary>
public class BraretorEditorCanvas : ComponentBase, IAsyncDisposable, IHandleEvent
{
    /// <summary>
    /// The handles are rendered in this order, one span each, inside the crop frame.
    /// </summary>
    private static readonly BraretorCropHandle[] CropHandles =
    {
        BraretorCropHandle.TopLeft, BraretorCropHandle.Top, BraretorCropHandle.TopRight,
        BraretorCropHandle.Left, BraretorCropHandle.Right,
        BraretorCropHandle.BottomLeft, BraretorCropHandle.Bottom, BraretorCropHandle.BottomRight
    };

    /// <summary>
    /// A per-instance id keeps the hint and canvas ids unique when several canvases share a page,
    /// which aria-describedby relies on.
    /// </summary>
    private readonly string _id = $"bi-{Guid.NewGuid():N}";
    /// <summary>Version of the image last painted; prevents redundant repaints.</summary>
    private long _paintedVersion = -1;
    private BraretorBrowserImageInterop? _interop;
    private ElementReference _hostElement;
    private ElementReference _canvasElement;
    private DotNetObjectReference<BraretorEditorCanvas>? _selfRef;
    private bool _touchSuppressed;
    /// <summary>The pointer currently driving the drag (-1 while idle).</summary>
    private int _activePointerId = -1;
    /// <summary>The exact image object last painted; a new instance invalidates the paint cache even
    /// if Version repeats.</summary>
    private BraretorImageBuffer? _painted;
    private BraretorCropHandle? _activeHandle;
    private BraretorCropHandle? _pendingHandle;
    private PointF _hostOrigin;
    /// <summary>True while a press waits for its host origin, before its start event is raised.</summary>
    private bool _dragPending;
    /// <summary>A release that arrived while its press was pending; it ends the drag after the start event.</summary>
    private PointerEventArgs? _pendingRelease;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// The interop is resolved on first use and cached, so the lookup happens once per component.
    /// </summary>
    private BraretorBrowserImageInterop Interop => _interop
        ??= BitBraretorBlazor.GetEditorServices(Services).GetRequiredService<BraretorBrowserImageInterop>();

    /// <summary>The raster image to show; null while the editor has no image yet. Its pixels are
    /// transferred to JS for painting.</summary>
    [Parameter]
    public BraretorImageBuffer? Image { get; set; }

    /// <summary>Zoom level (1 = one image pixel per CSS pixel); must be positive.</summary>
    [Parameter] public double Zoom { get; set; } = 1d;

    /// <summary>The CSS size at which the canvas is displayed (width × height at zoom 1); when
    /// empty the natural image size.</summary>
    [Parameter] public SizeF DisplaySize { get; set; }

    /// <summary>
    /// Version of the image pixels; a change causes a repaint. Pan and zoom changes do not trigger repaints.
    /// </summary>
    [Parameter] public long Version { get; set; }

    /// <summary>Pan offset (CSS pixels).</summary>
    [Parameter] public Vector2 Pan { get; set; }

    /// <summary>Extra CSS class applied to the host element.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>CSS style string for the root bmg-canvas-host element.</summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>Overrideable accessible name (default Strings.CanvasLabel).</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Localizable strings (label, keyboard hint, busy text).</summary>
    [Parameter] public BraretorEditorStrings Strings { get; set; } = BraretorEditorStrings.Default;

    /// <summary>Crop editor overlay: shows a crop frame with shaded surroundings and draggable
    /// corners/edges around CropRectangle. While on, the selection box is hidden.</summary>
    [Parameter] public bool ShowCropOverlay { get; set; }

    /// <summary>Current crop box (interactor-maintained, in image coordinates).</summary>
    [Parameter] public RectangleF? CropRectangle { get; set; }

    /// <summary>Bounding box of the selection, in image coordinates; drawn while the crop overlay is off.</summary>
    [Parameter] public RectangleF? SelectionBounds { get; set; }

    /// <summary>SVG path data of the selection outline, in image coordinates, drawn as marching ants.</summary>
    [Parameter] public string? SelectionOutline { get; set; }

    /// <summary>While true, the canvas shows a non-blocking progress overlay.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Pointer drag events, with positions in image space.</summary>
    [Parameter] public EventCallback<BraretorCanvasPointerArgs> OnDragStart { get; set; }
    [Parameter] public EventCallback<BraretorCanvasPointerArgs> OnDragMove { get; set; }
    [Parameter] public EventCallback<BraretorCanvasPointerArgs> OnDragEnd { get; set; }

    /// <summary>A crop handle was pressed; raised instead of OnDragStart for that press.</summary>
    [Parameter] public EventCallback<BraretorCropHandleArgs> OnCropHandleDown { get; set; }

    /// <summary>Mouse-wheel zoom; the callback receives the factor and the pointer position in image space.</summary>
    [Parameter] public EventCallback<BraretorZoomArgs> OnZoom { get; set; }

    /// <summary>Key pressed while the canvas host has focus.</summary>
    [Parameter] public EventCallback<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs> OnKeyPressed { get; set; }

    /// <summary>
    /// The canvas bitmap keeps its pixel size; CSS scales it. Example: a shown width of 800 at Zoom
    /// 1.5 gives width:1200px.
    /// </summary>
    private string CanvasStyle => Image is null
        ? "display:none"
        : $"width:{Css(ShownSize.Width * Zoom)}px; height:{Css(ShownSize.Height * Zoom)}px; transform:translate({Css(Pan.X)}px,{Css(Pan.Y)}px);";

    /// <summary>The CSS extent of the drawn picture; falls back to the natural size when DisplaySize is empty — keeps the overlay boxes and SVG aligned with the canvas.</summary>
    private SizeF ShownSize => !DisplaySize.IsEmpty || Image is null
        ? DisplaySize
        : new SizeF(Image.Width, Image.Height);

    private double ToCssX(double imageX) => imageX * Zoom + Pan.X;
    private double ToCssY(double imageY) => imageY * Zoom + Pan.Y;
    private double ToCssLength(double length) => length * Zoom;

    /// <summary>
    /// Maps an image-space rectangle to CSS: the position is scaled and panned, while the width and
    /// height are only scaled.
    /// </summary>
    private string BoxStyle(RectangleF r) =>
        $"left:{Css(ToCssX(r.Left))}px; top:{Css(ToCssY(r.Top))}px; width:{Css(ToCssLength(r.Width))}px; height:{Css(ToCssLength(r.Height))}px;";

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator in CSS under any UI culture. "0.##"
    /// keeps at most two decimals, so 2.0 becomes "2" and 1.5 becomes "1.5".
    /// </summary>
    private static string Css(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string ShadeStyle(double left, double top, string width, string height)
        => $"left:{Css(left)}px; top:{Css(top)}px; width:{width}; height:{height};";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bmg-canvas-host " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddAttribute(4, "role", "application");
        builder.AddAttribute(5, "aria-label", AriaLabel ?? Strings.CanvasLabel);
        builder.AddAttribute(6, "aria-describedby", _id + "-hint");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(8, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        builder.AddAttribute(9, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        // A cancelled pointer ends the drag like a release, so _activePointerId returns to -1 and
        // later presses are not blocked.
        builder.AddAttribute(10, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        builder.AddElementReferenceCapture(11, element => _hostElement = element);

        builder.OpenElement(12, "canvas");
        builder.AddAttribute(13, "class", "bmg-canvas");
        builder.AddAttribute(14, "id", _id + "-canvas");
        builder.AddAttribute(15, "style", CanvasStyle);
        builder.AddElementReferenceCapture(16, element => _canvasElement = element);
        builder.CloseElement();

        // The four shades tile the area around the frame: a top band at full width, left and right
        // bands the height of the crop between them, and a bottom band at full width.
        if (ShowCropOverlay && CropRectangle is { } crop)
        {
            var top = ToCssY(crop.Top);
            var bottom = ToCssY(crop.Bottom);
            var left = ToCssX(crop.Left);
            var right = ToCssX(crop.Right);
            // The height is shared by the left and right bands only. The top and bottom bands
            // reach the overlay's edges through calc().
            var height = Css(ToCssLength(crop.Height)) + "px";

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "bmg-crop-overlay");
            builder.AddAttribute(19, "aria-hidden", "true");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "bmg-crop-shade bmg-crop-shade-top");
            builder.AddAttribute(22, "style", ShadeStyle(0d, 0d, "100%", Css(top) + "px"));
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "bmg-crop-shade");
            builder.AddAttribute(26, "style", ShadeStyle(0d, top, Css(left) + "px", height));
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "bmg-crop-shade");
            builder.AddAttribute(30, "style", ShadeStyle(right, top, "calc(100% - " + Css(right) + "px)", height));
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "bmg-crop-shade");
            builder.AddAttribute(34, "style", ShadeStyle(0d, bottom, "100%", "calc(100% - " + Css(bottom) + "px)"));
            builder.CloseElement();

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "bmg-crop-frame");
            builder.AddAttribute(38, "style", BoxStyle(crop));
            foreach (var handle in CropHandles)
            {
                builder.OpenElement(39, "span");
                // The class comes from the enum name in lower case, for example
                // BraretorCropHandle.TopLeft gives "bmg-handle-topleft".
                builder.AddAttribute(40, "class", "bmg-crop-handle bmg-handle-" + handle.ToString().ToLowerInvariant());
                // foreach gives each iteration its own handle variable, so each lambda records its
                // own handle. The handler only stores it for the host's OnPointerDown, which runs
                // next.
                builder.AddAttribute(41, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => { _pendingHandle = handle; }));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // The selection box is hidden while the crop overlay is on. The marching-ants outline
        // below is not affected by this.
        if (SelectionBounds is { } selection && !ShowCropOverlay)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "bmg-selection");
            builder.AddAttribute(44, "style", BoxStyle(selection));
            builder.AddAttribute(45, "aria-hidden", "true");
            builder.CloseElement();
        }

        var outline = SelectionOutline;
        if (!string.IsNullOrEmpty(outline) && Image is not null)
        {
            var size = ShownSize;
            builder.OpenElement(46, "svg");
            builder.AddAttribute(47, "class", "bmg-selection-outline");
            // The SVG covers the shown picture area. Its viewBox is ShownSize with no aspect
            // preservation, so path units stretch to that box as it zooms and pans.
            builder.AddAttribute(48, "style", BoxStyle(new RectangleF(PointF.Empty, size)));
            builder.AddAttribute(49, "viewBox", "0 0 " + Css(size.Width) + " " + Css(size.Height));
            builder.AddAttribute(50, "preserveAspectRatio", "none");
            builder.AddAttribute(51, "aria-hidden", "true");
            builder.AddAttribute(52, "focusable", "false");

            builder.OpenElement(53, "path");
            builder.AddAttribute(54, "class", "bmg-ants-under");
            builder.AddAttribute(55, "d", outline);
            builder.CloseElement();

            builder.OpenElement(57, "path");
            builder.AddAttribute(58, "class", "bmg-ants");
            builder.AddAttribute(59, "d", outline);
            builder.CloseElement();

            builder.CloseElement();
        }

        if (Busy)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "bmg-busy");
            builder.AddAttribute(62, "role", "status");
            builder.AddAttribute(63, "aria-live", "polite");
            builder.AddMarkupContent(64, "<span class=\"bmg-spinner\" aria-hidden=\"true\"></span>");
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "bmg-busy-label");
            builder.AddContent(67, Strings.Processing);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(68, "p");
        builder.AddAttribute(69, "id", _id + "-hint");
        builder.AddAttribute(70, "class", "bmg-visually-hidden");
        builder.AddContent(71, Strings.KeyboardHint);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            try
            {
                // Touch scrolling is suppressed on the host so touch drags reach the pointer
                // handlers instead of scrolling the page.
                await Interop.InvokeVoidAsync("suppressTouchScrolling", default, _hostElement, _selfRef);
                // This flag is set only on success, so DisposeAsync restores only what was
                // actually changed.
                _touchSuppressed = true;
            }
            catch (BraretorImageCapabilityException) { /* capability missing: touch scrolling stays enabled */ }
        }

        await PaintAsync();
    }

    /// <summary>Paints the current image into the canvas, unless this image instance was already
    /// painted at the current Version.</summary>
    private async Task PaintAsync()
    {
        var image = Image;
        // Skips the repaint only when both the same instance and the same Version were painted. A
        // new buffer with a repeated Version still repaints, and a disposed buffer is never read.
        if (image is null || image.IsDisposed || (ReferenceEquals(_painted, image) && _paintedVersion == Version))
        {
            return;
        }
        try
        {
            // When the engine is unavailable, nothing is recorded, so the next render tries again.
            if (!await Interop.InvokeWorkerEngineAsync())
            {
                return;
            }
            await Interop.InvokeVoidAsync("paint", default, _canvasElement,
                image.ToArray(), image.Width, image.Height);
            // The cache is updated only after paint succeeds, so a failed paint is retried on the
            // next render.
            _painted = image;
            _paintedVersion = Version;
        }
        catch (BraretorImageCapabilityException)
        {
            // capability missing: nothing painted
        }
        catch (JSDisconnectedException)
        {
            // JS side gone: nothing left to paint into
        }
    }

    /// <summary>
    /// Converts client coordinates to image coordinates using the origin cached at press time.
    /// Example: clientX 350, origin X 50, Pan.X 100, Zoom 2 gives image X (350 - 50 - 100) / 2 =
    /// 100.
    /// </summary>
    private Vector2 ToImagePoint(double clientX, double clientY) =>
        new(
            (float)((clientX - _hostOrigin.X - Pan.X) / Zoom),
            (float)((clientY - _hostOrigin.Y - Pan.Y) / Zoom));

    private async Task<bool> UpdateHostOriginAsync()
    {
        var metrics = await GetHostMetricsAsync();
        if (metrics is null)
        {
            return false;
        }
        _hostOrigin = new PointF((float)metrics.Left, (float)metrics.Top);
        return true;
    }

    private sealed class ElementMetrics
    {
        [JsonPropertyName("left")] public double Left { get; set; }
        [JsonPropertyName("top")] public double Top { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
    }

    /// <summary>Size of the host element in layout pixels; null when unknown or empty.</summary>
    public async ValueTask<SizeF?> GetViewportSizeAsync()
    {
        var m = await GetHostMetricsAsync();
        // A zero or negative width or height counts as unknown, so callers never get an empty
        // size.
        return m is { Width: > 0, Height: > 0 } ? new SizeF((float)m.Width, (float)m.Height) : null;
    }

    /// <summary>The host's layout rectangle in viewport pixels; null when JS is unavailable.</summary>
    private async ValueTask<ElementMetrics?> GetHostMetricsAsync()
    {
        try
        {
            return await Interop.InvokeAsync<ElementMetrics?>("getElementMetrics", default, _hostElement);
        }
        catch (Exception e) when (e is BraretorImageCapabilityException or JSException or JSDisconnectedException)
        {
            return null;
        }
    }

    private async Task OnPointerDown(PointerEventArgs e)
    {
        // A handle's own pointerdown runs before the host's, so the press on a handle is already
        // in _pendingHandle here. It is taken and cleared on every press, even a rejected one, so
        // a stale handle cannot attach to a later press.
        var handle = _pendingHandle; _pendingHandle = null;
        // Only one pointer drives a drag at a time, and only the primary button (Button 0) starts
        // one. Secondary buttons and extra touches are ignored while a drag is active.
        if (Image is null || _activePointerId >= 0 || e.Button > 0)
        {
            return;
        }
        // The pointer is claimed before the await below, so a second pointerdown that arrives
        // during the JS round trip is rejected by the check above.
        _activePointerId = (int)e.PointerId;
        _activeHandle = handle;
        _dragPending = true;
        // The host origin is measured once per press and reused by every move and the end event.
        // If it cannot be measured, the claim is rolled back so the next press can start.
        var measured = await UpdateHostOriginAsync();
        _dragPending = false;
        var release = _pendingRelease;
        _pendingRelease = null;
        if (!measured)
        {
            _activePointerId = -1;
            _activeHandle = null;
            return;
        }
        var args = BuildArgs(e);
        if (handle is { } h)
        {
            await OnCropHandleDown.InvokeAsync(new BraretorCropHandleArgs(h, args));
        }
        else
        {
            await OnDragStart.InvokeAsync(args);
        }
        if (release is not null)
        {
            await OnPointerUp(release);
        }
    }

    /// <summary>
    /// Moves arrive from JS rather than from a Blazor event. Moves from any pointer other than the
    /// claimed one are dropped.
    /// </summary>
    [JSInvokable]
    public Task OnDragPointerMove(long pointerId, double clientX, double clientY, bool shiftKey, bool altKey, bool ctrlKey, string? pointerType, double pressure)
    {
        if (Image is null || _dragPending || _activePointerId != (int)pointerId)
        {
            return Task.CompletedTask;
        }
        return OnDragMove.InvokeAsync(BuildArgs(clientX, clientY, shiftKey, altKey, ctrlKey, pointerType, pressure));
    }

    private async Task OnPointerUp(PointerEventArgs e)
    {
        if (_activePointerId != (int)e.PointerId)
        {
            return;
        }
        if (_dragPending)
        {
            // The drag has not started yet: the pointer stays claimed and the press raises the end
            // event after its start event.
            _pendingRelease = e;
            return;
        }
        // The pointer is released before the callback, so a new press is accepted even while
        // OnDragEnd is still running.
        _activePointerId = -1;
        // The args are built before _activeHandle is cleared, so the end event still reports which
        // crop handle was dragged.
        var args = BuildArgs(e);
        _activeHandle = null;
        if (Image is null)
        {
            return;
        }
        await OnDragEnd.InvokeAsync(args);
    }

    private BraretorCanvasPointerArgs BuildArgs(PointerEventArgs e) =>
        BuildArgs(e.ClientX, e.ClientY, e.ShiftKey, e.AltKey, e.CtrlKey, e.PointerType, e.Pressure);

    private BraretorCanvasPointerArgs BuildArgs(double clientX, double clientY, bool shiftKey, bool altKey, bool ctrlKey, string? pointerType, double pressure) =>
        new(ToImagePoint(clientX, clientY), shiftKey, altKey, ctrlKey, pointerType ?? "mouse", (float)pressure, _activeHandle)
        {
            Screen = new Vector2((float)clientX, (float)clientY)
        };

    [JSInvokable]
    public Task OnWheelZoom(double factor, double x, double y)
    {
        // Factors that are non-finite, zero or negative are dropped, so the editor only ever
        // receives a positive, finite zoom factor.
        if (Image is null || !double.IsFinite(factor) || factor <= 0)
        {
            return Task.CompletedTask;
        }
        // Unlike ToImagePoint, this does not subtract _hostOrigin, so x and y are taken as already
        // relative to the host. Example: x 300, Pan.X 100, Zoom 2 gives image X 100.
        var point = new Vector2((float)((x - Pan.X) / Zoom), (float)((y - Pan.Y) / Zoom));
        return OnZoom.InvokeAsync(new BraretorZoomArgs(factor, point));
    }

    /// <summary>
    /// Callbacks are invoked without the automatic StateHasChanged, so pointer, key and wheel
    /// events alone never re-render this component. Only new parameters from the editor do.
    /// </summary>
    Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem item, object? arg) => item.InvokeAsync(arg);

    private Task OnKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) =>
        OnKeyPressed.InvokeAsync(e);

    /// <summary>Move focus to the canvas host element (for keyboard tool shortcuts).</summary>
    public ValueTask FocusAsync() => _hostElement.FocusAsync();

    public async ValueTask DisposeAsync()
    {
        if (_touchSuppressed)
        {
            try
            {
                // Restoring runs before _selfRef is disposed, while the JS side may still hold the
                // reference.
                await Interop.InvokeVoidAsync("restoreTouchScrolling", default, _hostElement);
            }
            catch (Exception e) when (e is JSDisconnectedException or JSException or BraretorImageCapabilityException or ObjectDisposedException)
            {
                // JS side already gone: nothing to restore
            }
        }
        _selfRef?.Dispose();
    }
}
