using System.Drawing;
using System.Numerics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Bit.Braretor.Blazor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bit.Braretor;

/// <summary>A Blazor image editor with cropping, rotation, flipping, drawing and text, rendered with Braretor.</summary>
public class BraretorEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>Re-renders the preview within this budget while the user drags a slider, which renders
    /// at a reduced resolution ("draft") when needed — slower machines drag coarser.</summary>
    private static readonly TimeSpan DraftBudget = TimeSpan.FromMilliseconds(25);

    private static readonly BraretorEditorToolKind[] AllTools =
    [
        BraretorEditorToolKind.Select, BraretorEditorToolKind.Pan, BraretorEditorToolKind.Crop,
        BraretorEditorToolKind.Draw, BraretorEditorToolKind.Arrow, BraretorEditorToolKind.Line, BraretorEditorToolKind.Rectangle,
        BraretorEditorToolKind.Ellipse, BraretorEditorToolKind.Text, BraretorEditorToolKind.Step,
        BraretorEditorToolKind.Highlight, BraretorEditorToolKind.Redact,
        BraretorEditorToolKind.Brush, BraretorEditorToolKind.Eraser,
        BraretorEditorToolKind.Fill, BraretorEditorToolKind.MagicEraser, BraretorEditorToolKind.Eyedropper,
        BraretorEditorToolKind.SelectRectangle, BraretorEditorToolKind.SelectEllipse,
        BraretorEditorToolKind.Lasso, BraretorEditorToolKind.MagicWand,
    ];

    private IServiceProvider _serviceProvider = default!;
    private BraretorImageLoader _loader = default!;
    private BraretorImageExporter _exporter = default!;
    private IBraretorImageCapabilityProvider _capabilities = default!;
    private BraretorFontTextRasterizer _fontRasterizer = default!;
    private BraretorOptions _options = default!;
    private BraretorImageEditSession? _session;
    private BraretorEditorCanvas? _canvas;
    private BraretorImageCapabilities? _browserCapabilities;

    private BraretorEditorToolKind _tool = BraretorEditorToolKind.Select;
    private BraretorEditorToolSettings _settings = new();
    private BraretorToolDrag? _drag;
    private BraretorAnnotation? _dragPreview;
    private Guid? _selectedId;
    private Vector2 _selectionDragOrigin;
    private RectangleF? _cropRectangle;
    private BraretorCropHandle? _cropHandle;
    private RectangleF _cropStart;
    private BraretorAspectRatio? _cropAspect;

    private double _zoom = 1;
    private Vector2 _pan;
    private long _previewVersion;
    private bool _busy;
    private string? _message;
    private bool _messageIsError;
    private CancellationTokenSource? _renderCts;

    /// <summary>The latest preview is rendered in a single background loop: requests arriving while a
    /// render is in progress coalesce into at most one follow-up, and the newest result is what is shown.
    /// A drag cancels the expensive full render instead of queueing another.</summary>
    private bool _renderLoopRunning;
    private bool _renderWanted;
    private bool _wantedDraft;
    private bool _wantedRefine;
    private RenderKind _renderingNow;

    private enum RenderKind { None, Full, Draft, Refine }
    private int _renderRequests;
    private Func<BraretorImageDocument, BraretorImageDocument>? _wantedOverlay;
    /// <summary>Everyone waiting on the most recent request. A quick follow-up change completes with
    /// the loop's newest result, but an explicit <see cref="RefreshAsync"/> must not return until a
    /// render that actually includes it has finished — otherwise its caller rewrites the image out
    /// from under the render in flight.</summary>
    private TaskCompletionSource? _renderWaiters;
    private BraretorImageBuffer? _shownPreview;
    private BraretorImageDocument? _notifiedDocument;
    private int _stepCounter;
    private BraretorImageBuffer? _loadedParameter;
    private bool _fitPending;
    private SizeF? _viewport;
    private Vector2 _panLast;
    private bool _comparing;
    private BraretorImageBuffer? _sourcePreview;
    private Guid? _activeLayerId;
    private bool _pickingWhiteBalance;
    private BraretorMask? _selection;
    private string? _selectionOutline;
    private int _outlineVersion;
    private SelectionMode _selectionMode;
    private enum SelectionMode { Replace, Add, Subtract }

    /// <summary>The <see cref="BitBraretorBlazor.AddBitBraretor"/> container this component was created from.</summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    private IServiceProvider EditorServices => _serviceProvider ??= BitBraretorBlazor.GetEditorServices(Services);
    private BraretorImageLoader Loader => _loader ??= EditorServices.GetRequiredService<BraretorImageLoader>();
    private BraretorImageExporter Exporter => _exporter ??= EditorServices.GetRequiredService<BraretorImageExporter>();
    private IBraretorImageCapabilityProvider Capabilities => _capabilities ??= EditorServices.GetRequiredService<IBraretorImageCapabilityProvider>();
    private BraretorFontTextRasterizer FontRasterizer => _fontRasterizer ??= EditorServices.GetRequiredService<BraretorFontTextRasterizer>();
    private BraretorOptions Options => _options ??= EditorServices.GetRequiredService<BraretorOptions>();

    /// <summary>The image to open initially.</summary>
    [Parameter] public BraretorImageBuffer? Image { get; set; }
    /// <summary>An additional CSS class.</summary>
    [Parameter] public string? Class { get; set; }
    /// <summary>An additional CSS style.</summary>
    [Parameter] public string? Style { get; set; }
    /// <summary>The interface strings (toolbar, panel and drop zone labels). Use a localized
    /// instance for another language.</summary>
    [Parameter] public BraretorEditorStrings Strings { get; set; } = BraretorEditorStrings.Default;
    /// <summary>The editor's accessible name.</summary>
    [Parameter] public string? AriaLabel { get; set; }
    /// <summary>The interface direction: <c>ltr</c> or <c>rtl</c>. The chrome is built so it mirrors in both.</summary>
    [Parameter] public string Direction { get; set; } = "ltr";
    /// <summary>The tools offered, in order; every tool when none are given. The initial tool always
    /// comes from this set.</summary>
    [Parameter] public IReadOnlyList<BraretorEditorToolKind>? Tools { get; set; }
    /// <summary>Whether the default toolbar is shown. Ignored when <see cref="Toolbar"/> is set.</summary>
    [Parameter] public bool ShowToolbar { get; set; } = true;
    /// <summary>Replaces the toolbar with custom UI. It receives the editor context:
    /// <code language="html">&lt;Toolbar Context="editor"&gt; … &lt;/Toolbar&gt;</code></summary>
    [Parameter] public RenderFragment<BraretorEditorContext>? Toolbar { get; set; }
    /// <summary>Whether the default settings panel is shown. Ignored when <see cref="Panel"/> is set.</summary>
    [Parameter] public bool ShowPanel { get; set; } = true;
    /// <summary>Which panels of the default side panel to show.</summary>
    [Parameter] public BraretorEditorPanels Panels { get; set; } = BraretorEditorPanels.All;
    /// <summary>Replaces the settings panel with custom UI.</summary>
    [Parameter] public RenderFragment<BraretorEditorContext>? Panel { get; set; }
    /// <summary>Additional content below the editor.</summary>
    [Parameter] public RenderFragment<BraretorEditorContext>? Footer { get; set; }
    /// <summary>Replaces the empty-state drop zone (shown until an image is loaded).</summary>
    [Parameter] public RenderFragment? EmptyState { get; set; }
    /// <summary>The file types the open dialog and the drop zone accept (<c>"image/*"</c> by default).</summary>
    [Parameter] public string AcceptedFileTypes { get; set; } = "image/*";
    /// <summary>The maximum number of undo steps kept (<c>100</c> by default).</summary>
    [Parameter] public int MaxHistoryDepth { get; set; } = 100;
    /// <summary>The longest side of the preview in device pixels — larger images render at a reduced
    /// resolution while editing, which keeps the interface responsive; exports use the full size.
    /// Defaults to <see cref="BraretorOptions.MaxInteractiveDimension"/>.</summary>
    [Parameter] public int? MaxProxyDimension { get; set; }
    /// <summary>
    /// A 2048-pixel preview limit applies when neither the parameter nor the options set one.
    /// </summary>
    private int EffectiveProxyDimension => MaxProxyDimension ?? Options.MaxInteractiveDimension ?? 2048;
    /// <summary>Explicit text rendering. When omitted, text is drawn with the fonts registered through
    /// <see cref="BitBraretorBlazor.AddBitBraretor"/>.</summary>
    [Parameter] public IBraretorTextRasterizer? TextRasterizer { get; set; }
    /// <summary>The default export options.</summary>
    [Parameter] public BraretorImageExportOptions ExportOptions { get; set; } = BraretorImageExportOptions.Png;

    /// <summary>Fires after each committed change with the new document.</summary>
    [Parameter] public EventCallback<BraretorImageDocument> OnDocumentChanged { get; set; }
    /// <summary>Fires when an export has been encoded.</summary>
    [Parameter] public EventCallback<BraretorEncodedImage> OnExported { get; set; }
    /// <summary>Fires when a new image has been loaded into the editor. The editor disposes the image
    /// once done.</summary>
    [Parameter] public EventCallback<BraretorImageBuffer> OnImageLoaded { get; set; }
    /// <summary>Fires when an operation fails. When not set, an error banner is displayed.</summary>
    [Parameter] public EventCallback<Exception> OnError { get; set; }

    /// <summary>The editing session, when an image is open.</summary>
    public BraretorImageEditSession? Session => _session;
    /// <summary>The current document.</summary>
    public BraretorImageDocument? Document => _session?.Document;

    #region State

    private RectangleF? SelectionBounds
    {
        get
        {
            if (_selectedId is not { } selectedId)
            {
                return null;
            }

            var selected = _session?.Document.FindAnnotation(selectedId);
            return selected is null ? null : ToPreview(selected.GetRotatedBounds());
        }
    }

    /// <summary>Converts a point from canvas screen coordinates to proxy coordinates.</summary>
    private Vector2 ToDocument(Vector2 previewPoint) => _session?.PreviewToOutput(previewPoint) ?? previewPoint;

    /// <summary>Converts a rectangle from proxy coordinates to canvas screen coordinates.</summary>
    private RectangleF ToPreview(RectangleF r)
    {
        var session = _session;
        if (session is null || !session.UsesProxy)
        {
            return r;
        }

        var scale = (float)session.ProxyScale;
        return new RectangleF(r.X * scale, r.Y * scale, r.Width * scale, r.Height * scale);
    }

    /// <summary>The scale factor from proxy coordinates to canvas screen coordinates.</summary>
    private float PreviewScale
    {
        get
        {
            var session = _session;
            return session is null || !session.UsesProxy ? 1f : (float)session.ProxyScale;
        }
    }

    private BraretorImageBuffer? ShownImage
    {
        get
        {
            if (_comparing && _sourcePreview is { IsDisposed: false } original)
            {
                return original;
            }

            return _session?.Preview;
        }
    }

    private SizeF ShownDisplaySize
    {
        get
        {
            if (_comparing && _sourcePreview is { IsDisposed: false } original)
            {
                return new SizeF(original.Width, original.Height);
            }

            return PreviewDisplaySize;
        }
    }

    /// <summary>The size of the preview buffer in display units.</summary>
    private SizeF PreviewDisplaySize
    {
        get
        {
            var preview = _session?.Preview;
            return preview is null
                ? SizeF.Empty
                : new SizeF((float)(preview.Width * _session!.ProxyScale / _session!.PreviewScale), (float)(preview.Height * _session.ProxyScale / _session.PreviewScale));
        }
    }

    /// <summary>Whether a draft render pays off: the draft is coarser than the proxy and the last
    /// preview took longer than the drag budget.</summary>
    private bool DraftsHelp => _session is { } session && session.DraftScale < session.ProxyScale && session.LastPreviewDuration > DraftBudget;

    #endregion

    #region Lifecycle

    protected override async Task OnInitializedAsync()
    {
        _browserCapabilities = await Capabilities.GetAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // After the Tools parameter changes, a tool that is no longer offered is replaced by the
        // default tool.
        if (!IsToolUsable && _tool != DefaultTool)
        {
            SelectTool(DefaultTool);
        }

        // The same Image instance is loaded only once. Loading clones it, so the caller keeps
        // ownership.
        if (Image is not null && !ReferenceEquals(_loadedParameter, Image))
        {
            _loadedParameter = Image;
            await LoadImageAsync(Image, takeOwnership: false);
        }
        else if (Image is null)
        {
            _loadedParameter = null;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_fitPending || _canvas is null || _session?.Preview is null)
        {
            return;
        }

        _fitPending = false;
        var viewport = await _canvas.GetViewportSizeAsync();
        _viewport = viewport;
        if (viewport is not { } size)
        {
            return;
        }

        var preview = PreviewDisplaySize;
        // A 12-pixel margin is left on each side. Zoom is never raised above 1 when fitting.
        var fit = Math.Min((size.Width - 24) / preview.Width, (size.Height - 24) / preview.Height);
        _zoom = Math.Clamp(Math.Min(1, fit), 0.05, 32); // never enlarge beyond actual size when fitting
        _pan = new Vector2((float)((size.Width - preview.Width * _zoom) / 2), (float)((size.Height - preview.Height * _zoom) / 2));
        StateHasChanged();
    }

    #endregion

    #region Markup

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        var prerendering = _browserCapabilities is not null && _browserCapabilities.Environment == BraretorImageEnvironment.Prerender;
        builder.AddAttribute(1, "class", string.Concat("bmg-editor ", Class, " ", prerendering ? "bmg-prerender" : null));
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "dir", Direction);
        builder.AddAttribute(4, "role", "region");
        builder.AddAttribute(5, "aria-label", AriaLabel ?? Strings.EditorLabel);
        builder.AddAttribute(6, "aria-busy", _busy ? "true" : "false");

        if (Toolbar is not null)
        {
            builder.AddContent(7, Toolbar(BuildContext()));
        }
        else if (ShowToolbar)
        {
            builder.OpenComponent<BraretorEditorToolbar>(8);
            builder.AddComponentParameter(9, "Context", BuildContext());
            builder.CloseComponent();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "bmg-editor-body");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "bmg-editor-stage");

        if (_session is null)
        {
            if (EmptyState is not null)
            {
                builder.AddContent(14, EmptyState);
            }
            else
            {
                builder.OpenComponent<BraretorDropZone>(15);
                builder.AddComponentParameter(16, "Strings", Strings);
                builder.AddComponentParameter(17, "Accept", AcceptedFileTypes);
                builder.AddComponentParameter(18, "Multiple", false);
                builder.AddComponentParameter(19, "OnFilesSelected", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, OnFilesSelected));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenComponent<BraretorEditorCanvas>(20);
            builder.AddComponentParameter(21, "Image", ShownImage);
            builder.AddComponentParameter(22, "DisplaySize", ShownDisplaySize);
            builder.AddComponentParameter(23, "Version", _previewVersion);
            builder.AddComponentParameter(24, "Zoom", _zoom);
            builder.AddComponentParameter(25, "Pan", _pan);
            builder.AddComponentParameter(26, "Strings", Strings);
            builder.AddComponentParameter(27, "Busy", _busy);
            builder.AddComponentParameter(28, "ShowCropOverlay", _tool == BraretorEditorToolKind.Crop && !_comparing);
            builder.AddComponentParameter(29, "CropRectangle", _comparing ? null : _cropRectangle);
            builder.AddComponentParameter(30, "SelectionBounds", _comparing ? null : SelectionBounds);
            builder.AddComponentParameter(31, "SelectionOutline", _comparing ? null : _selectionOutline);
            builder.AddComponentParameter(32, "OnDragStart", EventCallback.Factory.Create<BraretorCanvasPointerArgs>(this, OnDragStart));
            builder.AddComponentParameter(33, "OnDragMove", EventCallback.Factory.Create<BraretorCanvasPointerArgs>(this, OnDragMove));
            builder.AddComponentParameter(34, "OnDragEnd", EventCallback.Factory.Create<BraretorCanvasPointerArgs>(this, OnDragEnd));
            builder.AddComponentParameter(35, "OnCropHandleDown", EventCallback.Factory.Create<BraretorCropHandleArgs>(this, OnCropHandleDown));
            builder.AddComponentParameter(36, "OnZoom", EventCallback.Factory.Create<BraretorZoomArgs>(this, OnZoomGesture));
            builder.AddComponentParameter(37, "OnKeyPressed", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyPressed));
            builder.AddComponentReferenceCapture(38, value => _canvas = (BraretorEditorCanvas)value);
            builder.CloseComponent();

            if (_comparing)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "bmg-compare-badge");
                builder.AddAttribute(41, "role", "status");
                builder.AddContent(42, Strings.ShowingOriginal);
                builder.CloseElement();
            }
        }

        if (_message is not null)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "bmg-message bmg-message-" + (_messageIsError ? "error" : "info"));
            builder.AddAttribute(45, "role", _messageIsError ? "alert" : "status");
            builder.AddAttribute(46, "aria-live", "polite");
            builder.OpenElement(47, "span");
            builder.AddContent(48, _message);
            builder.CloseElement();
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "bmg-message-dismiss");
            builder.AddAttribute(53, "aria-label", Strings.Cancel);
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _message = null; }));
            builder.AddMarkupContent(55, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        if (Panel is not null)
        {
            builder.AddContent(56, Panel(BuildContext()));
        }
        else if (ShowPanel && Panels != BraretorEditorPanels.None && _session is not null)
        {
            builder.OpenComponent<BraretorEditorPanel>(57);
            builder.AddComponentParameter(58, "Context", BuildContext());
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (Footer is not null)
        {
            builder.AddContent(59, Footer(BuildContext()));
        }

        builder.CloseElement();
    }

    #endregion

    #region Loading & export

    private BraretorEditorContext BuildContext() => new(this);

    private async Task OnFilesSelected(IReadOnlyList<IBrowserFile> files)
    {
        if (files.Count == 0)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var image = await Loader.LoadAsync(files[0]);
            await LoadImageAsync(image, takeOwnership: true);
        });
    }

    /// <summary>
    /// Loads an image into the editor.
    /// </summary>
    public async Task LoadImageAsync(BraretorImageBuffer image, bool takeOwnership = true)
    {
        ArgumentNullException.ThrowIfNull(image);

        _session?.Dispose();
        var owned = takeOwnership ? image : image.Clone();
        _session = new BraretorImageEditSession(owned, new BraretorImageEditSessionOptions
        {
            MaxProxyDimension = EffectiveProxyDimension,
            MaxHistoryDepth = MaxHistoryDepth,
            TextRasterizer = new SessionTextRasterizer(this),
            Allocator = Options.Allocator,
            Limits = Options.Limits,
            MaxDegreeOfParallelism = Options.MaxDegreeOfParallelism,
        });
        _selectedId = null;
        _cropRectangle = null;
        _stepCounter = 0;
        _zoom = 1;
        _pan = default;
        _comparing = false;
        _sourcePreview = null;
        _activeLayerId = null;
        _pickingWhiteBalance = false;
        _selection = null;
        _selectionOutline = null;

        await RenderPreviewAsync();
        FitToWindow();
        await OnImageLoaded.InvokeAsync(owned);
        StateHasChanged();
    }

    /// <summary>
    /// Loads an image from any supported source and opens it in the editor.
    /// </summary>
    public Task LoadAsync(BraretorImageSource source) => RunAsync(async () =>
    {
        var image = await Loader.LoadAsync(source);
        await LoadImageAsync(image, takeOwnership: true);
    });

    /// <summary>
    /// Opens the image from the clipboard.
    /// </summary>
    public Task PasteAsync() => RunAsync(async () =>
    {
        var image = await Loader.LoadFromClipboardAsync();
        if (image is null)
        {
            ShowMessage(Strings.NoImage, isError: false);
            return;
        }

        await LoadImageAsync(image, takeOwnership: true);
    });

    #endregion

    #region Rendering

    // Scales the proxy down in the browser.
    [SupportedOSPlatform("browser")]
    private ValueTask<BraretorImageBuffer> ScaleProxyInBrowserAsync(BraretorImageBuffer source, Size size, CancellationToken cancellationToken) =>
        BraretorBrowserPixels.ScaleAsync(EditorServices.GetRequiredService<BraretorBrowserImageInterop>(), source, size,
            Options.Allocator ?? BraretorPooledPixelAllocator.Shared, cancellationToken);

    /// <summary>
    /// Re-renders the preview and updates the displayed image.
    /// </summary>
    private Task RenderPreviewAsync(Func<BraretorImageDocument, BraretorImageDocument>? overlay = null, bool draft = false, bool refine = false)
    {
        if (_session is null)
        {
            return Task.CompletedTask;
        }

        // A drag or slider wants the screen now: whatever precise render is running must not finish
        // first, so its partial work yields sooner.
        _wantedOverlay = overlay;
        _wantedDraft = draft;
        _wantedRefine = refine;
        _renderWanted = true;
        _renderRequests++;
        // A refine is always expendable. A full render is cancelled only for a draft, because a
        // full render requested without a draft should still finish and show the precise picture.
        if (_renderingNow == RenderKind.Refine || (draft && _renderingNow == RenderKind.Full))
        {
            CancelQuietly(_renderCts);
        }

        // Every caller since the last pass began shares one source. RunContinuationsAsynchronously
        // keeps the awaiting code from running inline inside the loop when it calls TrySetResult.
        var waiters = _renderWaiters ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_renderLoopRunning)
        {
            // The loop is started without being awaited. Callers wait on the returned task
            // instead, which completes when a render that includes their request has been shown.
            _ = RenderLoopAsync();
        }

        return waiters.Task;
    }

    /// <summary>
    /// The only render loop, at any moment.
    /// </summary>
    private async Task RenderLoopAsync()
    {
        // Only one loop may run at a time; RenderPreviewAsync starts a new loop only when this
        // flag is false, so it must be set before the first await.
        _renderLoopRunning = true;
        try
        {
            while (_renderWanted && _session is not null)
            {
                // The flag is cleared before rendering. A request that arrives during the await
                // sets it again and runs one more pass, so any number of requests made during a
                // render shrink to a single follow-up.
                _renderWanted = false;
                var overlay = _wantedOverlay;
                var draft = _wantedDraft;
                // The waiters are taken off here so that requests made during this render collect
                // in a fresh source. That source completes only with a later pass that includes
                // those requests.
                var waiters = _renderWaiters;
                _renderWaiters = null;
                // Refine is read here but not kept in a local, because only _renderingNow needs
                // it. A draft request wins over a refine request when both flags are set.
                _renderingNow = draft ? RenderKind.Draft : _wantedRefine ? RenderKind.Refine : RenderKind.Full;

                var error = await RenderOnceAsync(overlay, draft);
                _renderingNow = RenderKind.None;
                // A cancelled render has shown nothing. Its waiters must not complete yet, because
                // the picture they asked for has not been drawn.
                if (error is OperationCanceledException)
                {
                    error = null;
                    // The render was cut short by a newer request. Without one, the cancellation
                    // came from somewhere else, and the waiters complete below with the preview
                    // that is already shown.
                    if (_renderWanted)
                    {
                        // Carry them to the render that cut this one short.
                        if (waiters is not null)
                        {
                            if (_renderWaiters is { } later)
                            {
                                // Both this render's callers and newer callers are waiting. The
                                // older callers finish when the newer source completes, since that
                                // render includes their change as well.
                                _ = later.Task.ContinueWith(_ => waiters.TrySetResult(), TaskScheduler.Default);
                                continue;
                            }
                        }

                        // Or let the next request adopt them, so nobody waits on a loop that has gone.
                        if (_renderWaiters is not null)
                        {
                            // There are no old waiters to carry, and the newer source is already
                            // set.
                            continue;
                        }

                        // This render's waiters become the source that the next pass will
                        // complete.
                        _renderWaiters = waiters;
                        continue;
                    }
                }

                // The redraw happens before the waiters are released, so any caller that awaits a
                // render sees the new version in the markup.
                StateHasChanged();
                waiters?.TrySetResult();
                if (error is not null)
                {
                    _ = ReportRenderErrorAsync(error);
                }

                // A refine is scheduled only when this was a draft and nothing newer is queued. A
                // newer draft schedules its own refine once it finishes.
                if (draft && !_renderWanted)
                {
                    // A draft is sharpened once the requests have gone quiet.
                    _ = RefineWhenIdleAsync(_renderRequests, overlay!);
                }

                if (_renderWanted)
                {
                    // Let the pointer events queued meanwhile coalesce before the next render.
                    await Task.Yield();
                }
            }
        }
        finally
        {
            // Any waiters left over complete here, whether the loop ended normally, ended because
            // the session went away, or threw. Otherwise a caller of RenderPreviewAsync could wait
            // forever.
            _renderLoopRunning = false;
            _renderWaiters?.TrySetResult();
            _renderWaiters = null;
        }
    }

    /// <summary>Folds the settled picture into the preview once the slider has been quiet, so the draft
    /// rendered during a drag is sharp by the time it matters.</summary>
    private async Task RefineWhenIdleAsync(int request, Func<BraretorImageDocument, BraretorImageDocument>? overlay)
    {
        // The refine happens only if no render was requested during the 200 ms pause. The counter
        // captured when the draft finished must still match.
        await Task.Delay(200);
        if (request == _renderRequests && _session is not null)
        {
            await RenderPreviewAsync(overlay, refine: true);
        }
    }

    private async Task ReportRenderErrorAsync(Exception error)
    {
        try
        {
            // An error handler that throws must not escape, because this runs fire-and-forget from
            // the render loop. A message banner is shown instead.
            await ReportErrorAsync(error);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowMessage(Strings.LoadFailed, isError: true);
        }
    }

    /// <summary>One render of whatever the request currently asks for; returns the exception it failed
    /// with (including a cancellation), or <c>null</c> on success.</summary>
    private async Task<Exception?> RenderOnceAsync(Func<BraretorImageDocument, BraretorImageDocument>? overlay, bool draft)
    {
        if (_session is null)
        {
            return null;
        }

        var cts = new CancellationTokenSource();
        // Any render still in flight is cancelled before this one starts, so only one render at a
        // time holds a live token.
        CancelQuietly(Interlocked.Exchange(ref _renderCts, cts));
        try
        {
            var preview = draft
                ? await _session.RenderDraftAsync(overlay, cts.Token)
                : await _session.RenderPreviewAsync(overlay, cts.Token);
            // The session can return the same buffer when nothing changed. The version is bumped
            // only for a new buffer, which keeps the canvas from redrawing for nothing.
            if (!ReferenceEquals(preview, _shownPreview))
            {
                _shownPreview = preview;
                _previewVersion++;
            }
        }
        catch (Exception ex)
        {
            return ex;
        }
        finally
        {
            // The field is cleared only if it still holds this source. A newer render may already
            // have put its own source there.
            Interlocked.CompareExchange(ref _renderCts, null, cts);
            cts.Dispose();
        }

        return null;
    }

    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Applies a change to the editor's document (adding it to the undo history), re-renders the
    /// preview and notifies <see cref="OnDocumentChanged"/>.
    /// </summary>
    private async Task ApplyAndRenderAsync(
        Func<BraretorImageDocument, BraretorImageDocument> change,
        string label,
        bool transient = false)
    {
        if (_session is null)
        {
            return;
        }

        if (_comparing)
        {
            // Editing with the original showing would fold the comparison into the cached preview.
            _comparing = false;
        }

        var size = PreviewDisplaySize;
        if (transient)
        {
            _session.ApplyTransient(change, label);
        }
        else
        {
            _session.Apply(change, label);
        }

        // Only a transient change, such as a slider scrub or a selection drag, may render as a
        // draft, and only when drafts are expected to be faster than the budget.
        await RenderPreviewAsync(draft: transient && DraftsHelp);
        // A pending crop was measured on a picture of the old size (before a turn, a resize, a
        // canvas size or a trim); it starts again on the new one.
        if (_cropRectangle is not null && PreviewDisplaySize != size)
        {
            BeginCrop(_cropAspect);
        }

        // The outline is traced from the preview. It is refreshed only on a committed change,
        // because recomputing it on every transient step of a drag would repeat the work for each
        // move.
        if (!transient && _selection is not null)
        {
            _ = UpdateSelectionOutlineAsync();
        }

        await NotifyDocumentChangedAsync();
        StateHasChanged();
    }

    private async Task NotifyDocumentChangedAsync()
    {
        var document = _session?.Document;
        // The same document instance is never reported twice. A no-op change, or a render after
        // undo that lands on the instance already reported, does not fire OnDocumentChanged.
        if (document is null || ReferenceEquals(document, _notifiedDocument))
        {
            return;
        }

        _notifiedDocument = document;
        await OnDocumentChanged.InvokeAsync(document);
    }

    #endregion

    #region Pointer interaction

    private async Task OnDragStart(BraretorCanvasPointerArgs e)
    {
        if (_session is null || !IsToolUsable)
        {
            return;
        }

        if (_comparing && _tool != BraretorEditorToolKind.Pan)
        {
            return; // nothing to draw over — the original is showing
        }

        // The crop rectangle is kept in canvas preview coordinates, so the crop tool skips the
        // conversion. Every other tool works in document coordinates.
        var point = _tool == BraretorEditorToolKind.Crop ? e.Point : ToDocument(e.Point);

        switch (_tool)
        {
            case BraretorEditorToolKind.Pan:
                _drag = new BraretorToolDrag { Start = point, Current = point };
                _panLast = e.Screen;
                break;
            case BraretorEditorToolKind.Crop:
                if (_cropRectangle is null)
                {
                    _cropRectangle = new RectangleF(point.X, point.Y, 0, 0);
                    _drag = new BraretorToolDrag { Start = point, Current = point, ShiftKey = e.ShiftKey };
                }
                else if (e.Handle is null)
                {
                    _cropHandle = _cropRectangle.Value.Contains(point.X, point.Y) ? BraretorCropHandle.Move : null;
                    _cropStart = _cropRectangle.Value;
                    _drag = new BraretorToolDrag { Start = point, Current = point };
                }

                break;
            case BraretorEditorToolKind.Select:
                // A 6-pixel hit radius on screen is turned into document units. For example, at
                // zoom 2 with a proxy scale of 0.5, it becomes 6 / 2 / 0.5 = 6 document units. The
                // zoom is floored at 0.01 to avoid dividing by zero.
                var hit = _session.Document.HitTest(point, 6f / (float)Math.Max(_zoom, 0.01) / PreviewScale);
                _selectedId = hit?.Id;
                if (hit is not null)
                {
                    _selectionDragOrigin = point;
                    _drag = new BraretorToolDrag { Start = point, Current = point };
                }

                break;
            case BraretorEditorToolKind.Text:
                WarnIfTextCannotRender();
                await AddTextAnnotationAsync(point);
                break;
            case BraretorEditorToolKind.Step:
                WarnIfTextCannotRender();
                // Step numbers rise by one per click and reset only on load or Reset. Undo does
                // not lower the counter, so an undone step leaves a gap in the numbering.
                _stepCounter++;
                await ApplyAndRenderAsync(doc => doc.AddAnnotation(new BraretorStepAnnotation
                {
                    Center = point,
                    Number = _stepCounter,
                    Radius = Math.Max(12f, _settings.StrokeWidth * 4f),
                    BackgroundColor = _settings.StrokeColor,
                    TextStyle = _settings.ToTextStyle() with
                    {
                        Alignment = BraretorTextAlignment.Center,
                        Baseline = BraretorTextBaseline.Middle,
                        Bold = true,
                        FillColor = BraretorRgba32.White,
                    },
                }), Strings.Step);
                break;
            case BraretorEditorToolKind.Brush or BraretorEditorToolKind.Eraser:
                _drag = new BraretorToolDrag { Start = point, Current = point };
                _drag.Points.Add(point);
                // Pressures are recorded only for a pen. A mouse stroke leaves the list empty, and
                // the stroke then goes without pressures because the counts differ.
                if (e.IsPen)
                {
                    _drag.Pressures.Add(e.Pressure);
                }

                await RenderStrokePreviewAsync();
                break;
            case BraretorEditorToolKind.Eyedropper:
                await PickColorAsync(e.Point);
                break;
            case BraretorEditorToolKind.Fill:
                await FillAsync(point);
                break;
            case BraretorEditorToolKind.MagicEraser:
                await MagicEraseAsync(point);
                break;
            case BraretorEditorToolKind.SelectRectangle or BraretorEditorToolKind.SelectEllipse or BraretorEditorToolKind.Lasso:
                _selectionMode = e.ShiftKey ? SelectionMode.Add : e.AltKey ? SelectionMode.Subtract : SelectionMode.Replace;
                _drag = new BraretorToolDrag { Start = point, Current = point };
                _drag.Points.Add(point);
                break;
            case BraretorEditorToolKind.MagicWand:
                _selectionMode = e.ShiftKey ? SelectionMode.Add : e.AltKey ? SelectionMode.Subtract : SelectionMode.Replace;
                // The magic wand changes the selection on press and does not start a drag.
                CombineSelection(new BraretorFloodMask([point]) { Tolerance = _settings.Tolerance });
                break;
            default:
                // Any other tool built into the core (Pixelate, Focus, Vignette, NumberedCallout, …)
                // is placed by dragging a box — its tool decides what gets added from the two corners.
                if (BraretorEditorTools.BuiltIn.ContainsKey(_tool))
                {
                    _drag = new BraretorToolDrag { Start = point, Current = point, ShiftKey = e.ShiftKey, AltKey = e.AltKey };
                    _drag.Points.Add(point);
                }

                break;
        }

        StateHasChanged();
    }

    private async Task OnDragMove(BraretorCanvasPointerArgs e)
    {
        if (_session is null || _drag is null)
        {
            return;
        }

        var point = _tool == BraretorEditorToolKind.Crop ? e.Point : ToDocument(e.Point);
        _drag.Current = point;
        _drag.ShiftKey = e.ShiftKey;
        _drag.AltKey = e.AltKey;

        switch (_tool)
        {
            case BraretorEditorToolKind.Pan:
                _pan += e.Screen - _panLast;
                _panLast = e.Screen;
                StateHasChanged();
                break;
            case BraretorEditorToolKind.Crop:
                UpdateCropRectangle(point);
                StateHasChanged();
                break;
            case BraretorEditorToolKind.Select when _selectedId is { } selectedId:
            {
                // Moves shorter than 0.1 document units are ignored, so jitter adds no history
                // steps. The origin moves forward only after a real move.
                var delta = point - _selectionDragOrigin;
                if (delta.LengthSquared() < 0.01f)
                {
                    break;
                }

                _selectionDragOrigin = point;
                var annotation = _session.Document.FindAnnotation(selectedId);
                if (annotation is null || annotation.IsLocked)
                {
                    break;
                }

                // Each move is transient. OnDragEnd commits the whole drag as one undo entry.
                await ApplyAndRenderAsync(doc => doc.UpdateAnnotation(annotation.Translate(delta.X, delta.Y)), Strings.Select, transient: true);
                break;
            }
            case BraretorEditorToolKind.Brush or BraretorEditorToolKind.Eraser:
                AddSmoothedPoint(point, e.IsPen ? e.Pressure : null);
                await RenderStrokePreviewAsync();
                break;
            case BraretorEditorToolKind.SelectRectangle or BraretorEditorToolKind.SelectEllipse or BraretorEditorToolKind.Lasso:
                if (_tool == BraretorEditorToolKind.Lasso)
                {
                    // Only the lasso collects points. A rectangle or ellipse selection needs just
                    // Start and Current.
                    AddSmoothedPoint(point);
                }

                _selectionOutline = ShapePath(_drag);
                StateHasChanged();
                break;
            default:
                if (BraretorEditorTools.BuiltIn.TryGetValue(_tool, out var tool))
                {
                    // Freehand drawing collects its points along the way.
                    if (_tool is BraretorEditorToolKind.Draw)
                    {
                        AddSmoothedPoint(point);
                    }

                    _dragPreview = tool.BuildPreview(_drag, _settings);
                    await RenderWithPreviewAsync();
                }

                break;
        }
    }

    private async Task OnDragEnd(BraretorCanvasPointerArgs e)
    {
        if (_session is null || _drag is null)
        {
            return;
        }

        var drag = _drag;
        _drag = null;
        _cropHandle = null;
        _dragPreview = null;

        switch (_tool)
        {
            case BraretorEditorToolKind.Pan or BraretorEditorToolKind.Crop:
                StateHasChanged();
                break;
            case BraretorEditorToolKind.Select:
                if (_selectedId is not null)
                {
                    // Folds every move of the drag into one undo entry.
                    _session.Commit(Strings.Select);
                }

                StateHasChanged();
                break;
            case BraretorEditorToolKind.Brush or BraretorEditorToolKind.Eraser:
                await PaintStrokeAsync(drag);
                break;
            case BraretorEditorToolKind.SelectRectangle or BraretorEditorToolKind.SelectEllipse or BraretorEditorToolKind.Lasso:
            {
                var shape = SelectionShape(drag);
                if (shape is not null)
                {
                    CombineSelection(shape);
                }
                else if (_selectionMode == SelectionMode.Replace)
                {
                    SetSelection(null); // a click without a drag clears the selection
                }
                else
                {
                    _ = UpdateSelectionOutlineAsync(); // adding or subtracting nothing keeps it
                }

                break;
            }
            default:
                if (BraretorEditorTools.BuiltIn.TryGetValue(_tool, out var tool))
                {
                    // The end point is taken from the release event, because the last move event
                    // may have been dropped by the distance filter or may not have fired at all.
                    drag.Current = ToDocument(e.Point);
                    var final_ = tool.BuildFinal(drag, _settings);
                    if (final_ is not null)
                    {
                        // The opacity from the tool settings overrides whatever the tool built, so
                        // every shape placed by dragging follows the panel's opacity.
                        await ApplyAndRenderAsync(doc => doc.AddAnnotation(final_ with { Opacity = _settings.Opacity }), ToolLabel(_tool));
                        _selectedId = final_.Id;
                    }
                    else
                    {
                        // The tool produced nothing, for example a drag too small to count. This
                        // render removes the drag preview overlay.
                        await RenderPreviewAsync();
                        StateHasChanged();
                    }
                }

                break;
        }
    }

    private async Task RenderWithPreviewAsync()
    {
        if (_session is null)
        {
            return;
        }

        var preview = _dragPreview;
        if (preview is null)
        {
            await RenderPreviewAsync();
            return;
        }

        await RenderPreviewAsync(doc => doc.AddAnnotation(preview));
        StateHasChanged();
    }

    /// <summary>Adds a drag point unless it lies closer than 1.5 screen pixels to the previous one; a
    /// pen's pressures stay paired with the points.</summary>
    private void AddSmoothedPoint(Vector2 point, float? pressure = null)
    {
        if (_drag is null)
        {
            return;
        }

        // The 1.5-pixel spacing is in screen pixels and is converted to document units. For
        // example, at zoom 0.5 with a proxy scale of 1, it becomes 3 document units.
        var minDistance = 1.5f / (float)Math.Max(_zoom, 0.05) / PreviewScale;
        if (_drag.Points.Count > 0 && Vector2.Distance(_drag.Points[^1], point) < minDistance)
        {
            return;
        }

        // New pressures are added only while the two lists are the same length. A stroke that
        // began without pressure stays without it. A missing reading repeats the previous
        // pressure.
        var paired = _drag.Pressures.Count == _drag.Points.Count && _drag.Points.Count > 0;
        _drag.Points.Add(point);
        if (paired)
        {
            _drag.Pressures.Add(pressure ?? _drag.Pressures[^1]);
        }
    }

    private async Task RenderStrokePreviewAsync()
    {
        if (_drag is null)
        {
            return;
        }

        // The eraser preview is drawn as a translucent white stroke, because the real erase shows
        // only once the stroke is committed.
        var color = _tool == BraretorEditorToolKind.Eraser
            ? new BraretorRgba32(255, 255, 255, 150)
            : _settings.StrokeColor.WithAlpha((byte)Math.Round(255f * Math.Clamp(_settings.Opacity, 0f, 1f)));
        _dragPreview = new BraretorFreehandAnnotation
        {
            Points = [.. _drag.Points],
            Style = new BraretorShapeStyle { StrokeColor = color, FillColor = null, Stroke = new BraretorStrokeStyle { Width = _settings.BrushSize, Cap = BraretorLineCap.Round, Join = BraretorLineJoin.Round } },
        };
        await RenderWithPreviewAsync();
    }

    #endregion

    #region Painting

    private async Task PaintStrokeAsync(BraretorToolDrag drag)
    {
        if (_session is null)
        {
            return;
        }

        var erase = _tool == BraretorEditorToolKind.Eraser;

        // Erasing without any paint underneath does nothing: don't create a layer just for that.
        var target = FindPaintLayer(_session.Document);
        if (drag.Points.Count == 0 || (target is null && erase))
        {
            if (erase)
            {
                ShowMessage(Strings.NoPaintLayer, isError: false);
            }

            await RenderPreviewAsync();
            StateHasChanged();
            return;
        }

        // The colour is made fully opaque here. The stroke's own Opacity carries the transparency,
        // so it is not applied twice.
        var stroke = new BraretorPaintStroke(drag.Points, _settings.BrushSize, _settings.StrokeColor.WithAlpha(255))
        {
            Pressures = drag.Pressures.Count == drag.Points.Count ? drag.Pressures : null,
            Opacity = _settings.Opacity,
            Hardness = _settings.BrushHardness,
            Erase = erase,
        };

        // The stroke goes onto the target layer, or onto a new paint layer when there is none.
        var layer = (target ?? new BraretorPaintLayer { Name = Strings.Paint }).Add(stroke);
        // The layer was built outside the lambda, so the change uses the same Id that becomes the
        // active layer afterwards.
        await ApplyAndRenderAsync(doc => target is null ? doc.AddLayer(layer) : doc.UpdateLayer(layer), erase ? Strings.Eraser : Strings.Brush);
        _activeLayerId = layer.Id;
    }

    private BraretorPaintLayer? FindPaintLayer(BraretorImageDocument document)
    {
        // The active layer is used only if it still exists in this document, is a paint layer and
        // is not locked. Otherwise the topmost unlocked paint layer is used.
        if (_activeLayerId is { } activeLayerId && document.FindLayer(activeLayerId) is BraretorPaintLayer active && !active.IsLocked)
        {
            return active;
        }

        for (var index = document.Layers.Count - 1; index >= 0; index--)
        {
            if (document.Layers[index] is BraretorPaintLayer paint && !paint.IsLocked)
            {
                return paint;
            }
        }

        return null;
    }

    private async Task PickColorAsync(Vector2 previewPoint)
    {
        var preview = _session?.Preview;
        if (preview is null || preview.IsDisposed)
        {
            return;
        }

        // The pointer is in display units and the preview buffer is in preview pixels. For
        // example, with a preview scale of 0.5 and a proxy scale of 1, display point (100, 40)
        // samples pixel (50, 20).
        var factor = (float)(_session!.PreviewScale / _session.ProxyScale);
        var sample = BraretorColorSampler.Sample(preview, new Point((int)MathF.Floor(previewPoint.X * factor), (int)MathF.Floor(previewPoint.Y * factor)));
        if (_pickingWhiteBalance)
        {
            _pickingWhiteBalance = false;
            // The tool is reset directly instead of through SelectTool, which would have kept the
            // crop and annotation state that the white-balance pick leaves alone.
            _tool = DefaultTool;
            var white = BraretorWhiteBalanceAdjustment.FromNeutral(sample);
            // A second pick refines the first: the picks multiply instead of the earlier one being replaced.
            var existing = _session.Document.Pipeline.OfType<BraretorWhiteBalanceAdjustment>().FirstOrDefault();
            var combined = existing is null
                ? white
                : new BraretorWhiteBalanceAdjustment(existing.RedGain * white.RedGain, existing.GreenGain * white.GreenGain, existing.BlueGain * white.BlueGain);
            await SetAdjustmentAsync(combined, Strings.WhiteBalance);
            return;
        }

        // The fill colour keeps its own alpha and takes only the sampled RGB.
        _settings = _settings with { StrokeColor = sample.WithAlpha(255), FillColor = sample.WithAlpha(_settings.FillColor.A) };
        ShowMessage(Strings.FormatPickedColor(sample.WithAlpha(255).ToHex()), isError: false);
    }

    private Task FillAsync(Vector2 point) => ApplyAndRenderAsync(doc =>
    {
        var layer = new BraretorFillLayer(_settings.FillColor.WithAlpha(255)) { Name = Strings.Fill, Opacity = _settings.Opacity, Mask = new BraretorFloodMask([point]) { Tolerance = _settings.Tolerance } };
        return doc.AddLayer(layer);
    }, Strings.Fill);

    private Task MagicEraseAsync(Vector2 point) => ApplyAndRenderAsync(doc =>
    {
        // The alpha mask keeps what its mask covers, so the flooded region is inverted to erase it.
        var erase = new BraretorFloodMask([point])
        {
            Tolerance = _settings.Tolerance,
            Inverted = true,
        };
        return doc.AddOperation(new BraretorAlphaMaskOperation(erase));
    }, Strings.MagicEraser);

    #endregion

    #region Selection

    /// <summary>Traces the selection's outline as an SVG path for the marching ants. Previews larger
    /// than 640 px are traced from a downscaled copy; a newer request supersedes an older one.</summary>
    private async Task UpdateSelectionOutlineAsync()
    {
        // Each call takes a new version number. Any earlier trace still running sees the mismatch
        // after its await and throws its result away.
        var version = ++_outlineVersion;
        var selection = _selection;
        var preview = _session?.Preview;
        if (selection is null || preview is null || preview.IsDisposed)
        {
            _selectionOutline = null;
            return;
        }

        // The yield lets the current render finish before tracing. It also lets a burst of
        // selection changes collapse into the last one.
        await Task.Yield();
        if (version != _outlineVersion || preview.IsDisposed)
        {
            return;
        }

        string? path;
        try
        {
            // The trace runs on a copy no larger than 640 pixels on its longest side. For example,
            // a 2048×1024 preview is traced at 640×320.
            var traceScale = Math.Min(1.0, 640.0 / Math.Max(preview.Width, preview.Height));
            using var annotated = traceScale < 1.0 ? new BraretorResizeOperation(Math.Max(1, (int)Math.Round(preview.Width * traceScale)), Math.Max(1, (int)Math.Round(preview.Height * traceScale)), BraretorResizeMode.Stretch, BraretorResamplingFilter.Bilinear).Apply(preview, new BraretorOperationContext(Options.Allocator, Options.Limits).WithMutation(false)) : null;
            var drawn = annotated ?? preview;
            var scale = _session!.PreviewScale * drawn.Width / preview.Width;
            using var rendered = selection.ForScale(scale).Render(drawn.Size, drawn);
            // The cap keeps a busy, noisy mask from sending a flood of path segments through interop.
            var contours = BraretorMaskContours.Trace(rendered, 128, 40000);

            // Contour points are scaled back from traced pixels to display units, the same space
            // that ShapePath and the canvas overlay use.
            var output = (float)((double)preview.Width / rendered.Width * _session.ProxyScale / _session.PreviewScale);
            var builder = new StringBuilder();
            foreach (var ring in contours)
            {
                for (var index = 0; index < ring.Length; index++)
                {
                    builder.Append(index == 0 ? 'M' : 'L');
                    builder.Append((ring[index].X * output).ToString("0.#", CultureInfo.InvariantCulture)).Append(' ');
                    builder.Append((ring[index].Y * output).ToString("0.#", CultureInfo.InvariantCulture));
                }

                builder.Append('Z');
            }

            path = builder.ToString();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            path = null;
        }

        // The version is checked again, because a newer request may have started while the trace
        // ran.
        if (version != _outlineVersion)
        {
            return;
        }

        _selectionOutline = path;
        StateHasChanged();
    }

    private BraretorMask? SelectionShape(BraretorToolDrag drag)
    {
        if (_tool == BraretorEditorToolKind.Lasso)
        {
            // A lasso needs at least three points to enclose an area. Rectangles and ellipses need
            // to be at least 2 units on each side, so a plain click counts as no shape.
            return drag.Points.Count < 3 ? null : new BraretorPolygonMask([.. drag.Points]);
        }

        var rect = RectangleF.FromLTRB(
            MathF.Min(drag.Start.X, drag.Current.X), MathF.Min(drag.Start.Y, drag.Current.Y),
            MathF.Max(drag.Start.X, drag.Current.X), MathF.Max(drag.Start.Y, drag.Current.Y));
        if (rect.Width < 2 || rect.Height < 2)
        {
            return null;
        }

        return _tool == BraretorEditorToolKind.SelectEllipse ? new BraretorEllipseMask(rect) : new BraretorRectangleMask(rect);
    }

    /// <summary>The outline of the selection being dragged, as an SVG path in preview coordinates.</summary>
    private string? ShapePath(BraretorToolDrag drag)
    {
        static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        if (drag is null || _session is null)
        {
            return null;
        }

        var scale = PreviewScale;
        if (_tool == BraretorEditorToolKind.Lasso)
        {
            if (drag.Points.Count < 2)
            {
                return null;
            }

            var builder = new StringBuilder();
            for (var index = 0; index < drag.Points.Count; index++)
            {
                builder.Append(index == 0 ? 'M' : 'L').Append(N(drag.Points[index].X * scale)).Append(' ').Append(N(drag.Points[index].Y * scale));
            }

            return builder.Append('Z').ToString();
        }

        var left = MathF.Min(drag.Start.X, drag.Current.X) * scale;
        var top = MathF.Min(drag.Start.Y, drag.Current.Y) * scale;
        var right = MathF.Max(drag.Start.X, drag.Current.X) * scale;
        var bottom = MathF.Max(drag.Start.Y, drag.Current.Y) * scale;
        if (_tool == BraretorEditorToolKind.SelectRectangle)
        {
            return $"M{N(left)} {N(top)}H{N(right)}V{N(bottom)}H{N(left)}Z";
        }

        var rx = (right - left) / 2;
        var ry = (bottom - top) / 2;
        // The ellipse is drawn as two half-arcs starting at its left point, since a single SVG arc
        // cannot close a full ellipse.
        return $"M{N(left)} {N(top + ry)}a{N(rx)} {N(ry)} 0 1 0 {N(2 * rx)} 0a{N(rx)} {N(ry)} 0 1 0 {N(-2 * rx)} 0Z";
    }

    private void CombineSelection(BraretorMask shape)
    {
        var selection = _selectionMode switch
        {
            SelectionMode.Add => _selection?.Union(shape) ?? shape,
            SelectionMode.Subtract => _selection?.Subtract(shape),
            _ => shape,
        };
        SetSelection(selection);
    }

    /// <summary>The active selection mask.</summary>
    public BraretorMask? Selection => _selection;

    /// <summary>Replaces the selection mask; null clears it.</summary>
    public void SetSelection(BraretorMask? selection)
    {
        _selection = selection;
        _ = UpdateSelectionOutlineAsync();
        StateHasChanged();
    }

    /// <summary>Selects the whole image.</summary>
    public void SelectAll() => SetSelection(BraretorMask.All());

    /// <summary>Flips the selection between selected and unselected.</summary>
    public void InvertSelection()
    {
        if (_selection is not null)
        {
            SetSelection(_selection.Invert());
        }
    }

    /// <summary>Erases the selected part of the image, making it transparent.</summary>
    public Task ClearSelectionAsync()
    {
        if (_selection is not { } selection)
        {
            return Task.CompletedTask;
        }

        return ApplyAndRenderAsync(doc => doc.AddOperation(new BraretorAlphaMaskOperation(selection.Invert())), Strings.ClearSelection);
    }

    /// <summary>Fills the selected part of the image with the current fill color, as a fill layer —
    /// visible, and not destructive to the part that was not selected.</summary>
    public Task FillSelectionAsync()
    {
        if (_selection is not { } selection)
        {
            return Task.CompletedTask;
        }

        return ApplyAndRenderAsync(doc =>
        {
            var layer = new BraretorFillLayer(_settings.FillColor.WithAlpha(255)) { Name = Strings.FillSelection, Opacity = _settings.Opacity, Mask = selection };
            return doc.AddLayer(layer);
        }, Strings.FillSelection);
    }

    /// <summary>Crops to the bounding box of the selection.</summary>
    public Task CropToSelectionAsync() => RunAsync(async () =>
    {
        var session = _session;
        if (session is null || _selection is not { } selection)
        {
            return;
        }

        var document = session.Document;
        var bounds = await SelectedBoundsAsync(selection);
        // The selection bounds are computed asynchronously, so the crop goes ahead only if the
        // same session, document and selection are still in place when the render returns.
        if (!IsStill(session, document) || !ReferenceEquals(_selection, selection))
        {
            return;
        }

        if (bounds is not { } rectangle)
        {
            ShowMessage(Strings.NothingSelected, isError: false);
            return;
        }

        var crop = new BraretorCropOperation(rectangle);
        // The selection is moved before the crop is applied, because the transform is read from
        // the document as it was before the crop.
        MoveSelectionWith(crop);
        await ApplyAndRenderAsync(doc => doc.AddOperation(crop, replaceGeometry: true), Strings.CropToSelection);
        FitToWindow();
    });

    /// <summary>Copies the selected part of the image onto a layer of its own; the source stays as
    /// it was.</summary>
    public Task CopySelectionToLayerAsync() => RunAsync(async () =>
    {
        var session = _session;
        if (session is null || _selection is not { } selection)
        {
            return;
        }

        var document = session.Document;
        using var full = await session.RenderFullAsync();
        if (!IsStill(session, document) || !ReferenceEquals(_selection, selection))
        {
            return;
        }

        // The mask is rendered at full size because the copy is taken from the full render, not
        // the preview.
        using var mask = selection.Render(full.Size, full);
        var bounds = mask.GetBounds();
        if (bounds.IsEmptyArea())
        {
            ShowMessage(Strings.NothingSelected, isError: false);
            return;
        }

        var pixels = full.CopyRegion(bounds);
        try
        {
            for (var row = 0; row < bounds.Height; row++)
            {
                var target = pixels.GetRow(row);
                var alpha = mask.GetRow(bounds.Y + row).Slice(bounds.X, bounds.Width);
                for (var column = 0; column < target.Length; column++)
                {
                    // The mask's coverage scales the pixel's alpha with rounding. For example,
                    // alpha 200 with coverage 128 gives (200·128+127)/255 = 100.
                    target[column] = target[column].WithAlpha((byte)((target[column].A * alpha[column] + 127) / 255));
                }
            }

            // Only now does the session own the new pixels — a cancelled or failed copy must not leak
            // them, the session keeps every buffer it owns until it is disposed.
            session.Own(pixels);
        }
        catch
        {
            pixels.Dispose();
            throw;
        }

        var layer = new BraretorImageLayer
        {
            Image = pixels,
            Bounds = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height),
            Name = Strings.CopyToLayer,
        };
        await ApplyAndRenderAsync(doc => doc.AddLayer(layer), Strings.CopyToLayer);
        _activeLayerId = layer.Id;
    });

    /// <summary>The bounds of <paramref name="selection"/> — its coverage at the source's full size,
    /// rendered off the UI thread.</summary>
    private async Task<Rectangle?> SelectedBoundsAsync(BraretorMask selection)
    {
        if (_session is not { Document: { } document } session || !document.TryGetOutputSize(out var size))
        {
            return null;
        }

        using var source = await session.RenderFullAsync();
        using var mask = selection.Render(size, source);
        var bounds = mask.GetBounds();
        return bounds.IsEmptyArea() ? null : bounds;
    }

    private bool IsStill(BraretorImageEditSession session, BraretorImageDocument document) =>
        ReferenceEquals(_session, session) && ReferenceEquals(session.Document, document);

    /// <summary>Keeps <see cref="_selection"/> over the same picture after undo, redo or a history
    /// jump — a selection follows the image it was made on, not the index of the edit.</summary>
    private void FollowSelection(BraretorImageDocument from, BraretorImageDocument to)
    {
        var selection = _selection;
        if (selection is null || ReferenceEquals(from.Pipeline, to.Pipeline))
        {
            return;
        }

        // The length of the pipeline prefix that the two documents share is found by reference
        // equality of the operations.
        var prefix = 0;
        while (prefix < from.Pipeline.Count && prefix < to.Pipeline.Count && ReferenceEquals(from.Pipeline[prefix], to.Pipeline[prefix]))
        {
            prefix++;
        }

        // The selection can be moved only if the source size is unchanged and the geometry of both
        // diverging tails can be expressed as transforms from the same intermediate size. The
        // selection is then mapped back through the old tail and forward through the new one.
        if (from.SourceSize == to.SourceSize
            && BraretorImagePipeline.From(from.Pipeline.Take(prefix)).TryGetOutputSize(from.SourceSize, out var middle)
            && BraretorImagePipeline.From(from.Pipeline.Skip(prefix)).TryGetTransform(middle, out var oldFrom)
            && BraretorImagePipeline.From(to.Pipeline.Skip(prefix)).TryGetTransform(middle, out var oldTo)
            && Matrix3x2.Invert(oldFrom, out var undo))
        {
            // With System.Numerics row-vector matrices, undo × oldTo applies the undo first and
            // then the new tail.
            var change = undo * oldTo;
            if (!change.IsIdentity)
            {
                SetSelection(selection.Transform(change));
            }

            return;
        }

        // A change whose geometry cannot be followed clears the selection.
        SetSelection(null);
    }

    /// <summary>Carries the selection through a geometric change about to be committed; a change it
    /// cannot follow clears it.</summary>
    private void MoveSelectionWith(IBraretorImageOperation operation)
    {
        var selection = _selection;
        if (selection is null || _session is null)
        {
            return;
        }

        if (operation is IBraretorGeometricOperation geometric
            && _session.Document.TryGetOutputSize(out var before)
            && geometric.GetTransform(before) is { } transform)
        {
            SetSelection(selection.Transform(transform));
        }
        else
        {
            SetSelection(null);
        }
    }

    #endregion

    #region Annotations

    private async Task AddTextAnnotationAsync(Vector2 point)
    {
        var annotation = new BraretorTextAnnotation { Text = Strings.Text, Position = point, Style = _settings.ToTextStyle() };
        await ApplyAndRenderAsync(doc => doc.AddAnnotation(annotation), Strings.Text);
        _selectedId = annotation.Id;
    }

    /// <summary>Warns that text annotations are being added with nothing that can draw them.</summary>
    private void WarnIfTextCannotRender()
    {
        if (EffectiveTextRasterizer is null)
        {
            ShowMessage(Strings.TextNeedsFont, isError: false);
        }
    }

    /// <summary>Which font backend text is drawn with: the explicit rasterizer if one was given,
    /// otherwise the editor's own <see cref="BraretorFontTextRasterizer"/> when it has fonts.</summary>
    private IBraretorTextRasterizer? EffectiveTextRasterizer
    {
        get
        {
            if (TextRasterizer is not null)
            {
                return TextRasterizer;
            }

            // The editor's own font rasterizer counts as usable only once it has fonts.
            return FontRasterizer.HasFonts ? FontRasterizer : null;
        }
    }

    #endregion

    #region Crop

    private void UpdateCropRectangle(Vector2 point)
    {
        if (_session is null)
        {
            return;
        }

        var display = PreviewDisplaySize;
        // The crop rectangle is held within the displayed image. The proxy size is the fallback
        // when no preview has been rendered yet.
        var bounds = display.IsEmpty
            ? new RectangleF(PointF.Empty, _session.ProxySize)
            : new RectangleF(PointF.Empty, display);

        if (_cropHandle is { } handle && handle != BraretorCropHandle.Move)
        {
            // Dragging a handle drags that handle from where it was before, not from the first
            // touch: a tap landing a few pixels off the handle must not move it.
            var start = _cropStart;
            var left = start.Left;
            var top = start.Top;
            var right = start.Right;
            var bottom = start.Bottom;
            if (handle is BraretorCropHandle.TopLeft or BraretorCropHandle.Left or BraretorCropHandle.BottomLeft)
            {
                left = point.X;
            }

            if (handle is BraretorCropHandle.TopRight or BraretorCropHandle.Right or BraretorCropHandle.BottomRight)
            {
                right = point.X;
            }

            if (handle is BraretorCropHandle.TopLeft or BraretorCropHandle.Top or BraretorCropHandle.TopRight)
            {
                top = point.Y;
            }

            if (handle is BraretorCropHandle.BottomLeft or BraretorCropHandle.Bottom or BraretorCropHandle.BottomRight)
            {
                bottom = point.Y;
            }

            var rect = RectangleF.FromLTRB(
                MathF.Min(left, right), MathF.Min(top, bottom),
                MathF.Max(left, right), MathF.Max(top, bottom));
            _cropRectangle = ApplyAspect(Clamp(rect, bounds));
        }
        else if (_cropHandle == BraretorCropHandle.Move && _drag is not null)
        {
            var delta = point - _drag.Start;
            var moved = new RectangleF(_cropStart.X + delta.X, _cropStart.Y + delta.Y, _cropStart.Width, _cropStart.Height);
            // When the crop rectangle is moved, its size is kept and only its position is held in
            // bounds. The upper limit never drops below the left or top edge, even for a rectangle
            // wider than the image.
            moved.X = Math.Clamp(moved.X, bounds.Left, Math.Max(bounds.Left, bounds.Right - moved.Width));
            moved.Y = Math.Clamp(moved.Y, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - moved.Height));
            _cropRectangle = moved;
        }
        else if (_drag is not null)
        {
            _cropRectangle = ApplyAspect(Clamp(_drag.Rectangle, bounds));
        }
    }

    /// <summary>Shrinks a dragged or resized rectangle to the locked aspect ratio, keeping its top-left corner.</summary>
    private RectangleF ApplyAspect(RectangleF rect)
    {
        if (_cropAspect is not { } lockedLock || rect.Width <= 0 || rect.Height <= 0)
        {
            return rect;
        }

        var aspect = lockedLock.Value;
        // The side that is too long shrinks to fit the ratio. For example, 300×100 at a ratio of
        // 1.5 becomes 150×100.
        if (rect.Width / rect.Height > aspect)
        {
            rect.Width = rect.Height * (float)aspect;
        }
        else
        {
            rect.Height = rect.Width / (float)aspect;
        }

        return rect;
    }

    private static RectangleF Clamp(RectangleF rect, RectangleF bounds) => RectangleF.FromLTRB(
        Math.Clamp(rect.Left, bounds.Left, bounds.Right),
        Math.Clamp(rect.Top, bounds.Top, bounds.Bottom),
        Math.Clamp(rect.Right, bounds.Left, bounds.Right),
        Math.Clamp(rect.Bottom, bounds.Top, bounds.Bottom));

    /// <summary>Starts dragging a crop handle (the canvas captures the pointer itself). The captured
    /// rectangle is the reference point for every move of the drag.</summary>
    private async Task OnCropHandleDown(BraretorCropHandleArgs e)
    {
        _cropHandle = e.Handle;
        _cropStart = _cropRectangle ?? default;
        _drag = new BraretorToolDrag { Start = e.Pointer.Point, Current = e.Pointer.Point };
        await Task.CompletedTask;
    }

    #endregion

    #region Gestures

    /// <summary>Scales around the pointer — or the viewport center for a keyboard zoom — as pinch and
    /// the <c>+</c> / <c>-</c> shortcuts report it.</summary>
    private void OnZoomGesture(BraretorZoomArgs e)
    {
        // Zoom is always held between 0.05 and 32 here. SetZoom and the keyboard shortcuts pass
        // through this method too.
        var zoom = Math.Clamp(_zoom * e.Factor, 0.05, 32);
        // The focus point is kept fixed on screen. Pan changes by focus × (old zoom − new zoom).
        var focus = e.Focus * (float)_zoom;
        var newFocus = e.Focus * (float)zoom;
        _pan += focus - newFocus;
        _zoom = zoom;
        StateHasChanged();
    }

    private async Task OnKeyPressed(KeyboardEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        var ctrl = e.CtrlKey || e.MetaKey;
        switch (e.Key)
        {
            // Ctrl or Cmd with Z and no Shift undoes. With Shift, or with Y, it redoes. The two
            // cases are mutually exclusive through their guards.
            case "z" or "Z" when ctrl && !e.ShiftKey:
                Undo();
                break;
            case "y" or "Y" or "z" or "Z" when ctrl && (e.ShiftKey || e.Key is "y" or "Y"):
                Redo();
                break;
            // An annotation selected on the canvas takes precedence over the pixel selection for
            // Delete.
            case "Delete" or "Backspace" when _selectedId is { } selectedId:
                await DeleteAnnotationAsync(selectedId);
                break;
            case "Delete" or "Backspace" when _selection is not null:
                await ClearSelectionAsync();
                break;
            case "Escape":
                _selectedId = null;
                if (_tool == BraretorEditorToolKind.Crop)
                {
                    _cropRectangle = null;
                }

                if (_selection is not null)
                {
                    SetSelection(null);
                }

                break;
            case "a" or "A" when ctrl:
                SelectAll();
                break;
            case "d" or "D" when ctrl:
                SetSelection(null);
                break;
            case "i" or "I" when ctrl && e.ShiftKey:
                InvertSelection();
                break;
            case "ArrowLeft" or "ArrowRight" or "ArrowUp" or "ArrowDown" when _selectedId is { } selectedId:
            {
                var step = e.ShiftKey ? 10f : 1f;
                var delta = e.Key switch { "ArrowLeft" => new Vector2(-step, 0), "ArrowRight" => new Vector2(step, 0), "ArrowUp" => new Vector2(0, -step), _ => new Vector2(0, step) };
                var annotation = _session.Document.FindAnnotation(selectedId);
                if (annotation is not null && !annotation.IsLocked)
                {
                    await ApplyAndRenderAsync(doc => doc.UpdateAnnotation(annotation.Translate(delta.X, delta.Y)), Strings.Select);
                }

                break;
            }
            case "+" or "=":
                OnZoomGesture(new BraretorZoomArgs(1.2, ViewCentre()));
                break;
            case "-" or "_":
                // The zoom-out factor is 1/1.2, so one press of + followed by one press of −
                // returns to the same zoom.
                OnZoomGesture(new BraretorZoomArgs(0.8333333333333334, ViewCentre()));
                break;
            case "0" when ctrl:
                FitToWindow();
                break;
            case "\\":
                await SetCompareAsync(!_comparing);
                break;
            case "[" when _tool is BraretorEditorToolKind.Brush or BraretorEditorToolKind.Eraser:
                // Brush size is held between 1 and 1000 and changes by a factor of 1.2 each step.
                _settings = _settings with { BrushSize = Math.Max(1, _settings.BrushSize / 1.2f) };
                break;
            case "]" when _tool is BraretorEditorToolKind.Brush or BraretorEditorToolKind.Eraser:
                _settings = _settings with { BrushSize = Math.Min(1000, _settings.BrushSize * 1.2f) };
                break;
        }

        StateHasChanged();
    }

    /// <summary>The viewport center in document (preview) units — keyboard zoom pins this instead of
    /// the mouse position that a key press does not have.</summary>
    private Vector2 ViewCentre()
    {
        var display = PreviewDisplaySize;
        // Before the viewport has been measured, the scaled preview stands in for it.
        var viewport = _viewport ?? new SizeF((float)(display.Width * _zoom), (float)(display.Height * _zoom));
        return (new Vector2(viewport.Width / 2f, viewport.Height / 2f) - _pan) / (float)_zoom;
    }

    private string ToolLabel(BraretorEditorToolKind kind) => kind switch
    {
        BraretorEditorToolKind.Draw => Strings.Draw,
        BraretorEditorToolKind.Line => Strings.Line,
        BraretorEditorToolKind.Arrow => Strings.Arrow,
        BraretorEditorToolKind.Rectangle => Strings.Rectangle,
        BraretorEditorToolKind.Ellipse => Strings.Ellipse,
        BraretorEditorToolKind.Highlight => Strings.Highlight,
        BraretorEditorToolKind.Redact => Strings.Redact,
        BraretorEditorToolKind.Text => Strings.Text,
        BraretorEditorToolKind.Step => Strings.Step,
        BraretorEditorToolKind.Brush => Strings.Brush,
        BraretorEditorToolKind.Eraser => Strings.Eraser,
        BraretorEditorToolKind.Eyedropper => Strings.Eyedropper,
        BraretorEditorToolKind.Fill => Strings.Fill,
        BraretorEditorToolKind.MagicEraser => Strings.MagicEraser,
        BraretorEditorToolKind.SelectRectangle => Strings.SelectRectangle,
        BraretorEditorToolKind.SelectEllipse => Strings.SelectEllipse,
        BraretorEditorToolKind.Lasso => Strings.Lasso,
        BraretorEditorToolKind.MagicWand => Strings.MagicWand,
        _ => kind.ToString(),
    };

    #endregion

    #region Public API

    /// <summary>The selected tool.</summary>
    public BraretorEditorToolKind Tool => _tool;

    /// <summary>The tool settings in use.</summary>
    public BraretorEditorToolSettings Settings => _settings;

    /// <summary>What the browser can decode, encode and scale, once that is known.</summary>
    public BraretorImageCapabilities? BrowserCapabilities => _browserCapabilities;

    /// <summary>The current zoom level.</summary>
    public double Zoom => _zoom;

    /// <summary>Whether an operation is in progress.</summary>
    public bool IsBusy => _busy;

    /// <summary>The selected annotation.</summary>
    public Guid? SelectedAnnotationId => _selectedId;

    /// <summary>The tools enabled for this editor instance: <see cref="Tools"/> when given, otherwise
    /// every tool — the toolbar offers exactly this set.</summary>
    public IReadOnlyList<BraretorEditorToolKind> OfferedTools => Tools?.Distinct().ToArray() ?? AllTools;

    /// <summary>Whether a tool is offered by this editor instance.</summary>
    public bool IsToolOffered(BraretorEditorToolKind tool) => Tools is null || Tools.Contains(tool);

    /// <summary>
    /// When Select is not offered, the first configured tool is the fallback. An empty Tools list
    /// still falls back to Select.
    /// </summary>
    private BraretorEditorToolKind DefaultTool =>
        !IsToolOffered(BraretorEditorToolKind.Select) && Tools is { Count: > 0 } tools ? tools[0] : BraretorEditorToolKind.Select;

    /// <summary>
    /// An eyedropper armed for white balance stays usable even when the eyedropper is not among the
    /// offered tools.
    /// </summary>
    private bool IsToolUsable => IsToolOffered(_tool) || (_pickingWhiteBalance && _tool == BraretorEditorToolKind.Eyedropper);

    /// <summary>Switches the active tool.</summary>
    public void SetTool(BraretorEditorToolKind tool)
    {
        if (!IsToolOffered(tool))
        {
            return;
        }

        SelectTool(tool);
    }

    private void SelectTool(BraretorEditorToolKind tool)
    {
        _tool = tool;
        if (tool != BraretorEditorToolKind.Eyedropper)
        {
            _pickingWhiteBalance = false;
        }

        // Pan keeps the crop rectangle, so the user can move the view during a crop without losing
        // it.
        if (tool is not (BraretorEditorToolKind.Pan or BraretorEditorToolKind.Crop))
        {
            _cropRectangle = null;
        }

        if (tool is not BraretorEditorToolKind.Select)
        {
            _selectedId = null;
        }

        StateHasChanged();
    }

    /// <summary>Replaces the tool settings.</summary>
    public void SetSettings(BraretorEditorToolSettings settings)
    {
        _settings = settings ?? new BraretorEditorToolSettings();
        StateHasChanged();
    }

    /// <summary>Locks the crop selection to an aspect ratio (null = free form). An existing crop
    /// selection is fitted to the new ratio.</summary>
    public void SetCropAspect(BraretorAspectRatio? aspect)
    {
        _cropAspect = aspect;
        if (_cropRectangle is { } selection)
        {
            _cropRectangle = ApplyAspect(selection);
        }

        StateHasChanged();
    }

    /// <summary>Starts a crop selection that covers most of the image, optionally locked to an aspect
    /// ratio, and shows the crop handles.</summary>
    public void BeginCrop(BraretorAspectRatio? aspect = null)
    {
        if (_session is null || !IsToolOffered(BraretorEditorToolKind.Crop))
        {
            return;
        }

        _cropAspect = aspect;
        SelectTool(BraretorEditorToolKind.Crop);
        var size = PreviewDisplaySize.IsEmpty ? new SizeF(_session.ProxySize) : PreviewDisplaySize;
        var width = size.Width;
        var height = size.Height;
        if (aspect is { } lockedLock)
        {
            var value = (float)lockedLock.Value;
            if (width / height > value)
            {
                width = height * value;
            }
            else
            {
                height = width / value;
            }
        }

        _cropRectangle = new RectangleF((size.Width - width) / 2f, (size.Height - height) / 2f, width, height);
        StateHasChanged();
    }

    /// <summary>Applies the current crop selection (in document coordinates) as a crop operation.</summary>
    public async Task ApplyCropAsync()
    {
        if (_session is null || _cropRectangle is not { Width: > 1, Height: > 1 } selection)
        {
            return;
        }

        // The crop rectangle is in display units and is divided by the proxy scale. For example, a
        // 400-pixel-wide crop at a proxy scale of 0.25 becomes 1600 source pixels. Sizes never go
        // below 1.
        var factor = _session.UsesProxy ? 1 / _session.ProxyScale : 1;
        var bounds = new Rectangle(
            (int)Math.Round(selection.X * factor),
            (int)Math.Round(selection.Y * factor),
            Math.Max(1, (int)Math.Round(selection.Width * factor)),
            Math.Max(1, (int)Math.Round(selection.Height * factor)));

        _cropRectangle = null;
        // As in the white-balance pick, the tool is reset directly and SelectTool is not called.
        _tool = DefaultTool;
        var crop = new BraretorCropOperation(bounds);
        MoveSelectionWith(crop);
        await ApplyAndRenderAsync(doc => doc.AddOperation(crop, replaceGeometry: true), Strings.Crop);
        FitToWindow();
    }

    /// <summary>Discards the crop selection without applying it.</summary>
    public void CancelCrop()
    {
        _cropRectangle = null;
        StateHasChanged();
    }

    /// <summary>Rotates the image by the specified number of degrees (multiples of 90 are lossless).</summary>
    public async Task RotateAsync(int degrees)
    {
        var rotation = BraretorOrientationOperation.FromRotation(degrees);
        MoveSelectionWith(rotation);
        await ApplyAndRenderAsync(doc => doc.AddOperation(rotation, replaceGeometry: true), degrees > 0 ? Strings.RotateRight : Strings.RotateLeft);
    }

    /// <summary>Flips the image horizontally or vertically.</summary>
    public Task FlipAsync(bool horizontal)
    {
        var flip = horizontal ? BraretorOrientationOperation.FlipHorizontal : BraretorOrientationOperation.FlipVertical;
        MoveSelectionWith(flip);
        return ApplyAndRenderAsync(doc => doc.AddOperation(flip, replaceGeometry: true), horizontal ? Strings.FlipHorizontal : Strings.FlipVertical);
    }

    /// <summary>
    /// Sets the straighten rotation in degrees (positive turns clockwise); 0 removes it.
    /// </summary>
    /// <param name="transient">True while scrubbing a slider: the change is not yet an undo step and
    /// the preview may render as a draft.</param>
    public Task SetStraightenAsync(double degrees, bool transient = false)
    {
        // A straightened image no longer matches the selection.
        if (_selection is not null)
        {
            SetSelection(null);
        }

        // Non-finite or zero angles remove the straighten. Other angles are held between −45 and
        // 45 degrees.
        return SetAdjustmentAsync(degrees == 0 || !double.IsFinite(degrees) ? null : new BraretorStraightenOperation(Math.Clamp(degrees, -45, 45), BraretorWarpSampling.Bicubic), Strings.Straighten, transient);
    }

    /// <summary>Resizes the image.</summary>
    public async Task ResizeAsync(int width, int height)
    {
        if (_session is null || width <= 0 || height <= 0)
        {
            return;
        }

        var resize = new BraretorResizeOperation(width, height, BraretorResizeMode.Stretch, BraretorResamplingFilter.Lanczos3);
        MoveSelectionWith(resize);
        await ApplyAndRenderAsync(doc => doc.AddOperation(resize, replaceGeometry: true), Strings.Resize);
        FitToWindow();
    }

    /// <summary>Sets the canvas size, keeping the image at the given anchor.</summary>
    public async Task SetCanvasSizeAsync(int width, int height, BraretorAnchor anchor, BraretorRgba32 background)
    {
        if (_session is null || width <= 0 || height <= 0)
        {
            return;
        }

        var canvas = new BraretorCanvasSizeOperation(width, height, anchor, background);
        MoveSelectionWith(canvas);
        await ApplyAndRenderAsync(doc => doc.AddOperation(canvas, replaceGeometry: true), Strings.CanvasSize);
        FitToWindow();
    }

    /// <summary>Crops away uniform edges around the content.</summary>
    public Task TrimAsync() => RunAsync(async () =>
    {
        var session = _session;
        if (session is null)
        {
            return;
        }

        var document = session.Document;
        Rectangle? content;
        Size size;
        using (var output = await session.RenderFullAsync())
        {
            content = BraretorContentBounds.Find(output);
            size = output.Size;
        }

        if (!IsStill(session, document))
        {
            return;
        }

        // Trimming is skipped when no content was found or when the content already fills the
        // whole image.
        if (content is not { } bounds || bounds.Size == size)
        {
            ShowMessage(Strings.NothingToTrim, isError: false);
            return;
        }

        var trim = new BraretorCropOperation(bounds);
        MoveSelectionWith(trim);
        await ApplyAndRenderAsync(doc => doc.AddOperation(trim, replaceGeometry: true), Strings.Trim);
        FitToWindow();
    });

    /// <summary>Toggles automatic white balance.</summary>
    public Task ToggleAutoWhiteBalanceAsync()
    {
        var current = FindAdjustment<BraretorAutoWhiteBalanceOperation>();
        return SetAdjustmentAsync(current is null ? new BraretorAutoWhiteBalanceOperation() : null, Strings.AutoWhiteBalance);
    }

    /// <summary>Toggles automatic level stretching.</summary>
    public Task ToggleAutoLevelsAsync()
    {
        var current = FindAdjustment<BraretorAutoLevelsOperation>();
        return SetAdjustmentAsync(current is null ? new BraretorAutoLevelsOperation() : null, Strings.AutoLevels);
    }

    /// <summary>The next click on the image picks a neutral gray and balances the white on it — the
    /// standard white-balance workflow. The default tool comes back when the pick lands.</summary>
    public void PickWhiteBalance()
    {
        if (_session is null)
        {
            return;
        }

        SelectTool(BraretorEditorToolKind.Eyedropper);
        _pickingWhiteBalance = true;
        ShowMessage(Strings.PickNeutralHint, isError: false);
    }

    /// <summary>Whether the eyedropper is currently armed for a white-balance pick.</summary>
    public bool IsPickingWhiteBalance => _pickingWhiteBalance;

    private TOperation? FindAdjustment<TOperation>() where TOperation : class, IBraretorImageOperation => _session?.Document.Pipeline
        .OfType<TOperation>()
        .FirstOrDefault();

    /// <summary>Whether the preview currently shows the untouched original.</summary>
    public bool IsComparing => _comparing;

    /// <summary>Shows the original image (without any edits) for as long as <paramref name="compare"/> is true.</summary>
    public async Task SetCompareAsync(bool compare)
    {
        var session = _session;
        if (session is null || compare == _comparing)
        {
            return;
        }

        if (compare)
        {
            try
            {
                var original = await session.GetSourcePreviewAsync();
                // The image may have been replaced while the original preview was loading, and in
                // that case the result is dropped.
                if (!ReferenceEquals(_session, session))
                {
                    return;
                }

                _sourcePreview = original;
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        _comparing = compare;
        // The version is bumped so the canvas redraws even though the preview buffer has not
        // changed.
        _previewVersion++;
        StateHasChanged();
    }

    #region Layers

    /// <summary>The layer new paint lands on — selected from the panel and updated when a paint layer
    /// is added. Null while nothing has been selected; painting then uses the topmost paint layer,
    /// adding one when there is none.</summary>
    public Guid? ActiveLayerId => _activeLayerId;

    /// <summary>Selects a layer from the stack as the paint target (null clears the selection).</summary>
    public void SelectLayer(Guid? id)
    {
        _activeLayerId = id;
        StateHasChanged();
    }

    /// <summary>Adds an empty paint layer above the stack and selects it for painting.</summary>
    public async Task AddPaintLayerAsync()
    {
        if (_session is null)
        {
            return;
        }

        var layer = new BraretorPaintLayer { Name = Strings.Paint };
        await ApplyAndRenderAsync(doc => doc.AddLayer(layer), Strings.AddPaintLayer);
        _activeLayerId = layer.Id;
        SetTool(BraretorEditorToolKind.Brush); // so painting is possible immediately
    }

    /// <summary>Adds an image as a layer above the stack, centered and scaled down to at most 60% of
    /// the image it is laid over.</summary>
    public Task AddImageLayerAsync(BraretorImageSource source) => RunAsync(async () =>
    {
        if (_session is null)
        {
            return;
        }

        var pixels = await Loader.LoadAsync(source);
        var session = _session;
        // The session is checked again after the load, because a different image may have been
        // opened during it. The loaded pixels are then freed instead of leaking.
        if (session is null)
        {
            pixels.Dispose();
            return; // no image is open any more
        }

        session.Own(pixels);
        var budget = session.Document.TryGetOutputSize(out var budgetSize) ? budgetSize : session.SourceSize;
        // The layer is never enlarged, and it shrinks so that it takes at most 60% of each side of
        // the image it sits on.
        var scale = Math.Min(1.0, Math.Min(budget.Width * 0.6 / pixels.Width, budget.Height * 0.6 / pixels.Height));
        var width = (float)(pixels.Width * scale);
        var height = (float)(pixels.Height * scale);
        var layer = new BraretorImageLayer
        {
            Image = pixels,
            Bounds = new RectangleF((budget.Width - width) / 2f, (budget.Height - height) / 2f, width, height),
            Name = string.IsNullOrWhiteSpace(source.FileName) ? Strings.AddImageLayer : Path.GetFileNameWithoutExtension(source.FileName),
        };
        await ApplyAndRenderAsync(doc => doc.AddLayer(layer), Strings.AddImageLayer);
        _activeLayerId = layer.Id;
    });

    /// <summary>Adds a copy of a layer above it — a moved or edited version while the original stays.</summary>
    public async Task DuplicateLayerAsync(Guid id)
    {
        Guid? copy = null;
        await ApplyAndRenderAsync(doc => doc.DuplicateLayer(id, out copy), Strings.Duplicate);
        if (copy is not null)
        {
            _activeLayerId = copy;
        }
    }

    /// <summary>Groups a layer with the one beneath it; when that one is a group already, the layer
    /// moves into it.</summary>
    public async Task GroupWithLayerBelowAsync(Guid id)
    {
        if (_session?.Document is not { } document || !document.TryLocateLayer(id, out var holder, out var index) || index == 0)
        {
            return;
        }

        // The layer below is looked up in the same group, or in the root stack when the layer is
        // not in a group. Index 0 has nothing below it and was rejected above.
        var below = (holder?.Layers ?? document.Layers)[index - 1];
        Guid? group = null;
        try
        {
            if (below is BraretorGroupLayer existing)
            {
                await ApplyAndRenderAsync(doc => doc.MoveLayerIntoGroup(id, existing.Id), Strings.MoveIntoGroupBelow);
            }
            else
            {
                await ApplyAndRenderAsync(doc => doc.GroupLayers([below.Id, id], out group, Strings.Group), Strings.Group);
            }
        }
        catch (ArgumentException)
        {
            ShowMessage(Strings.GroupTooDeep, isError: true);
            return;
        }

        if (group is not null)
        {
            _activeLayerId = group;
        }
    }

    /// <summary>Dissolves a group, its layers taking its place.</summary>
    public async Task UngroupAsync(Guid id)
    {
        if (_session?.Document.FindLayer(id) is not BraretorGroupLayer)
        {
            return;
        }

        await ApplyAndRenderAsync(doc => doc.Ungroup(id), Strings.Ungroup);
        if (_activeLayerId == id)
        {
            _activeLayerId = null;
        }
    }

    /// <summary>Moves a layer out of its group, onto the group's own level just above it.</summary>
    public Task MoveLayerOutOfGroupAsync(Guid id) => ApplyAndRenderAsync(doc => doc.MoveLayerOutOfGroup(id), Strings.MoveOutOfGroup);

    /// <summary>Sets the single pipeline-wide adjustment of the given type (null removes it).</summary>
    public Task SetAdjustmentAsync<TOperation>(TOperation? operation, string label, bool transient = false) where TOperation : class, IBraretorImageOperation => ApplyAndRenderAsync(doc =>
    {
        var pipeline = doc.Pipeline;
        var index = -1;
        for (var i = 0; i < pipeline.Count; i++)
        {
            if (pipeline[i] is TOperation)
            {
                index = i;
                break;
            }
        }

        // An identity adjustment is removed rather than stored, so a slider set back to neutral
        // leaves no operation in the pipeline.
        if (operation is null || operation.IsIdentity)
        {
            return index < 0 ? doc : doc.WithPipeline(pipeline.RemoveAt(index), replaceGeometry: true);
        }

        var replaced = index >= 0 ? pipeline.Replace(index, operation) : pipeline.Add(operation);
        return doc.WithPipeline(replaced, replaceGeometry: true);
    }, label, transient);

    /// <summary>Applies an arbitrary change to the editor's document (one undo step) — the escape hatch
    /// for editing things the built-in controls do not expose, such as the layer stack.</summary>
    public Task ApplyAsync(Func<BraretorImageDocument, BraretorImageDocument> change, string label, bool transient = false)
    {
        ArgumentNullException.ThrowIfNull(change);
        return ApplyAndRenderAsync(change, label, transient);
    }

    #endregion

    /// <summary>Re-renders the preview and redraws — call after externally modifying the document.</summary>
    public Task RefreshAsync()
    {
        // The session cache is cleared first, so a document modified outside the editor renders
        // again instead of reusing the cached preview.
        _session?.Invalidate();
        return RenderPreviewAsync();
    }

    /// <summary>Applies an operation as an undoable step and re-renders — the public escape hatch for
    /// operations the toolbar doesn't model.</summary>
    public Task AddOperationAsync(IBraretorImageOperation operation, string? label = null) =>
        ApplyAndRenderAsync(doc => doc.AddOperation(operation), label ?? operation.Name);

    /// <summary>Adds an annotation as an undoable step.</summary>
    public Task AddAnnotationAsync(BraretorAnnotation annotation, string? label = null) =>
        ApplyAndRenderAsync(doc => doc.AddAnnotation(annotation), label ?? Strings.FormatKind(annotation.Kind));

    /// <summary>Replaces an annotation (for example after editing its text) as an undoable step.</summary>
    public Task UpdateAnnotationAsync(BraretorAnnotation annotation, bool transient = false) =>
        ApplyAndRenderAsync(doc => doc.UpdateAnnotation(annotation), Strings.FormatKind(annotation.Kind), transient);

    /// <summary>Deletes an annotation.</summary>
    public async Task DeleteAnnotationAsync(Guid id)
    {
        if (_selectedId == id)
        {
            _selectedId = null;
        }

        await ApplyAndRenderAsync(doc => doc.RemoveAnnotation(id), Strings.Delete);
    }

    /// <summary>Selects an annotation (null clears the selection).</summary>
    public void SelectAnnotation(Guid? id)
    {
        _selectedId = id;
        StateHasChanged();
    }

    /// <summary>Undoes the last edit.</summary>
    public void Undo()
    {
        // History moves are blocked while a busy operation runs, because that operation checks the
        // document again afterwards and would otherwise drop its result.
        if (_session is null || _busy)
        {
            return;
        }

        var before = _session.Document;
        _session.Undo();
        FollowSelection(before, _session.Document);
        _selectedId = null;
        // The task is not awaited. Errors from the render reach the user through the render loop's
        // error reporting.
        RenderAndNotifyAsync();
    }

    /// <summary>Redoes the last undone edit.</summary>
    public void Redo()
    {
        if (_session is null || _busy)
        {
            return;
        }

        var before = _session.Document;
        _session.Redo();
        FollowSelection(before, _session.Document);
        _selectedId = null;
        RenderAndNotifyAsync();
    }

    /// <summary>Jumps to an entry of the edit history.</summary>
    public Task GoToHistoryAsync(int index)
    {
        var session = _session;
        if (session is null || _busy || index < 0 || index >= session.History.Entries.Count)
        {
            return Task.CompletedTask;
        }

        var before = session.Document;
        session.History.GoTo(index);
        FollowSelection(before, session.Document);
        _selectedId = null;
        return RenderAndNotifyAsync();
    }

    /// <summary>Resets all changes.</summary>
    public void Reset()
    {
        if (_session is null || _busy)
        {
            return;
        }

        var before = _session.Document;
        _session.Reset();
        FollowSelection(before, _session.Document);
        _selectedId = null;
        // A reset goes back to the original image, so the crop rectangle and step numbering start
        // over as well.
        _cropRectangle = null;
        _stepCounter = 0;
        RenderAndNotifyAsync();
    }

    /// <summary>Renders, notifies <see cref="OnDocumentChanged"/> and redraws — shared tail of Undo,
    /// Redo, GoTo and Reset.</summary>
    private async Task RenderAndNotifyAsync()
    {
        var size = PreviewDisplaySize;
        await RenderPreviewAsync();
        // As after an editing step, a pending crop measured on a picture of another size starts
        // again on the one the move brings back.
        if (_cropRectangle is not null && PreviewDisplaySize != size)
        {
            BeginCrop(_cropAspect);
        }

        if (_selection is not null)
        {
            _ = UpdateSelectionOutlineAsync();
        }

        await NotifyDocumentChangedAsync();
        StateHasChanged();
    }

    /// <summary>Sets the zoom level.</summary>
    public void SetZoom(double zoom) => OnZoomGesture(new BraretorZoomArgs(Math.Clamp(zoom, 0.05, 32) / _zoom, ViewCentre()));

    /// <summary>Zooms so that the whole image fits the viewport.</summary>
    public void FitToWindow()
    {
        // The fit needs the viewport size, which only the canvas can report after rendering, so
        // the fit is done in OnAfterRenderAsync.
        _fitPending = true;
        StateHasChanged();
    }
    #endregion

    #region Exporting

    /// <summary>
    /// Renders the current edit at full resolution and encodes it.
    /// </summary>
    public async Task<BraretorEncodedImage?> ExportAsync(BraretorImageExportOptions? options = null)
    {
        if (_session is null)
        {
            return null;
        }

        BraretorEncodedImage? result = null;
        await RunAsync(async () =>
        {
            using var full = await _session.RenderFullAsync(null);
            result = await Exporter.EncodeAsync(full, options ?? ExportOptions);
            await OnExported.InvokeAsync(result);
        });
        return result;
    }

    /// <summary>
    /// Renders the current edit, encodes it and downloads it as a file.
    /// </summary>
    public async Task DownloadAsync(string fileName, BraretorImageExportOptions? options = null)
    {
        var encoded = await ExportAsync(options);
        if (encoded is not null)
        {
            await RunAsync(() => Exporter.DownloadAsync(encoded, fileName).AsTask());
        }
    }

    /// <summary>
    /// Saves the current edit as a re-openable <c>.braretor</c> project — the document stays editable,
    /// unlike a flattened export.
    /// </summary>
    public Task SaveProjectAsync(string fileName = "edit") => RunAsync(async () =>
    {
        if (_session is null)
        {
            return;
        }

        using var stream = new MemoryStream();
        // The project stores the untouched original and the document, so every edit can be
        // reopened later.
        await BraretorProject.SaveAsync(stream, _session.Original, _session.Document, new BraretorProjectOptions { Limits = Options.Limits });
        var name = fileName.EndsWith(".braretor", StringComparison.OrdinalIgnoreCase) ? fileName : fileName + ".braretor";
        await Exporter.DownloadFileAsync(stream.ToArray(), name, "application/zip");
    });

    /// <summary>
    /// Loads a <c>.braretor</c> project: its original image opens in the editor and its document is
    /// applied as one undo step.
    /// </summary>
    public Task OpenProjectAsync(Stream stream) => RunAsync(async () =>
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var project = await BraretorProject.LoadAsync(stream, new BraretorProjectOptions { Limits = Options.Limits, Allocator = Options.Allocator });
        var document = project.Document;
        var original = project.DetachOriginal();
        var images = project.DetachImages();
        var handedOn = false;
        try
        {
            // The original is loaded with ownership passed to the session, and the rest of the
            // project's images are added afterwards.
            await LoadImageAsync(original);
            // If the load failed, or a different image was opened during it, the detached images
            // must not join that session.
            if (_session is not { } session || !ReferenceEquals(session.Original, original))
            {
                return;
            }

            foreach (var image in images)
            {
                session.Own(image);
            }

            handedOn = true;
        }
        finally
        {
            // Images no session took over would leak with nobody to dispose them.
            if (!handedOn)
            {
                foreach (var image in images)
                {
                    image.Dispose();
                }
            }
        }

        // The document from the project replaces the fresh one as a single undo step.
        await ApplyAndRenderAsync(_ => document, Strings.OpenProject);
        FitToWindow();
    });

    /// <summary>Opens a <c>.braretor</c> project from a browser file.</summary>
    public async Task OpenProjectAsync(IBrowserFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        Stream stream;
        try
        {
            // A project holds its source plus the images its layers hold, so it may be larger than a
            // single source.
            stream = file.OpenReadStream(Options.MaxSourceBytes * 4L);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            ShowMessage(Strings.ProjectFailed, isError: true);
            return;
        }

        await using (stream)
        {
            await OpenProjectAsync(stream);
        }
    }

    /// <summary>
    /// Renders the current edit at full resolution and copies it to the clipboard as PNG.
    /// </summary>
    public Task CopyToClipboardAsync() => RunAsync(async () =>
    {
        if (_session is null)
        {
            return;
        }

        using var full = await _session.RenderFullAsync(null);
        var png = await Exporter.EncodeAsync(full, BraretorImageExportOptions.Png);
        await Exporter.CopyToClipboardAsync(png);
    });
    #endregion

    #region Helpers

    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _message = null;
        StateHasChanged();

        try
        {
            // The yield lets the busy state render before the work starts.
            await Task.Yield();
            await action();
        }
        catch (Exception ex)
        {
            await ReportErrorAsync(ex);
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    private async Task ReportErrorAsync(Exception ex)
    {
        if (OnError.HasDelegate)
        {
            await OnError.InvokeAsync(ex);
            return;
        }

        var message = ex switch
        {
            BraretorImageLimitExceededException => Strings.ImageTooLarge,
            BraretorImageDecodeException => Strings.UnsupportedFormat,
            BraretorImageCapabilityException capability => capability.Message,
            BraretorImageEncodeException => Strings.ExportFailed,
            BraretorImageDocumentFormatException => Strings.ProjectFailed,
            _ => Strings.LoadFailed,
        };
        ShowMessage(message, isError: true);
    }

    private void ShowMessage(string message, bool isError)
    {
        _message = message;
        _messageIsError = isError;
        StateHasChanged();
    }

    #endregion

    #region Disposal

    public async ValueTask DisposeAsync()
    {
        // The source is taken out of the field before it is cancelled, so a render that finishes
        // later does not cancel it a second time.
        CancelQuietly(Interlocked.Exchange(ref _renderCts, null));
        _session?.Dispose();
        _session = null;
        await ValueTask.CompletedTask;
    }

    private sealed class SessionTextRasterizer(BraretorEditor editor) : IBraretorTextRasterizer
    {
        /// <summary>
        /// The rasterizer is looked up on every call, so changes to TextRasterizer or newly
        /// registered fonts apply to sessions that already exist. With no rasterizer, text measures
        /// as the default value and has no path.
        /// </summary>
        public BraretorTextMetrics Measure(string text, BraretorTextStyle style)
            => editor.EffectiveTextRasterizer?.Measure(text, style) ?? default;

        public BraretorVectorPath? GetTextPath(string text, Vector2 origin, BraretorTextStyle style)
            => editor.EffectiveTextRasterizer?.GetTextPath(text, origin, style);
    }

    #endregion
}
