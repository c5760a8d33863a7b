using System.Diagnostics;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// An image being edited: the source it owns, a downscaled proxy for interactive previews, the
/// document of edits with its undo history, and the renders of both.
/// </summary>
public sealed class BraretorImageEditSession : IDisposable
{
    private readonly BraretorImageEditSessionOptions _options;
    private readonly BraretorImageBuffer _source;
    private readonly BraretorImageBuffer? _proxy;
    private readonly BraretorDocumentRenderer _renderer;
    private BraretorImageDocument? _previewDocument;
    private bool _previewIsDraft;
    private readonly List<BraretorImageBuffer> _owned = [];

    public BraretorImageEditSession(BraretorImageBuffer source, BraretorImageEditSessionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        _options = options ?? new BraretorImageEditSessionOptions();
        _source = source;
        var allocator = _options.Allocator ?? BraretorPooledPixelAllocator.Shared;
        var longest = Math.Max(source.Width, source.Height);
        var maxProxy = Math.Max(1, _options.MaxProxyDimension);
        if (longest > maxProxy)
        {
            ProxyScale = (double)maxProxy / longest;
            var size = new Size(Math.Max(1, (int)Math.Round(source.Width * ProxyScale)), Math.Max(1, (int)Math.Round(source.Height * ProxyScale)));
            _proxy = BraretorResizeOperation.Resample(source, size, BraretorResamplingFilter.Lanczos3, Context(CancellationToken.None));
        }
        else
        {
            ProxyScale = 1d;
        }

        _renderer = new BraretorDocumentRenderer(_options.TextRasterizer);
        History = new BraretorEditHistory(BraretorImageDocument.Create(source), Math.Max(1, _options.MaxHistoryDepth));
    }

    /// <summary>The source image, owned by the session.</summary>
    public BraretorImageBuffer Original => _source;

    public Size SourceSize => _source.Size;

    public BraretorEditHistory History { get; }

    public BraretorImageDocument Document => History.Current;

    /// <summary>True when previews render from a downscaled copy.</summary>
    public bool UsesProxy => _proxy is not null;

    /// <summary>The proxy's size relative to the source (1 without a proxy).</summary>
    public double ProxyScale { get; }

    public Size ProxySize => (_proxy ?? _source).Size;

    /// <summary>The scale of the last preview relative to the output.</summary>
    public double PreviewScale => _previewIsDraft ? DraftScale : ProxyScale;

    /// <summary>Drafts render at half the proxy's scale.</summary>
    public double DraftScale => ProxyScale / 2;

    /// <summary>The last rendered preview, owned by the session.</summary>
    public BraretorImageBuffer? Preview { get; private set; }

    public TimeSpan LastPreviewDuration { get; private set; }

    /// <summary>Applies a change as one undoable step; after transient changes it becomes their one step.</summary>
    public void Apply(Func<BraretorImageDocument, BraretorImageDocument> change, string label)
    {
        ArgumentNullException.ThrowIfNull(change);
        var next = change(Document);
        if (History.IsTransientOpen) History.CommitTransient(next, label);
        else if (!ReferenceEquals(next, Document)) History.Push(next, label);
    }

    /// <summary>Applies a change that later transient changes replace, until <see cref="Commit"/>.</summary>
    public void ApplyTransient(Func<BraretorImageDocument, BraretorImageDocument> change, string label)
    {
        ArgumentNullException.ThrowIfNull(change);
        History.PushTransient(change(Document), label);
    }

    /// <summary>Ends a run of transient changes as one step.</summary>
    public bool Commit(string label) => History.CommitTransient(Document, label);

    public BraretorImageDocument Undo() => History.Undo();

    public BraretorImageDocument Redo() => History.Redo();

    /// <summary>Returns to the unedited image as a new, undoable step.</summary>
    public void Reset()
    {
        if (!Document.IsEmpty) History.Push(BraretorImageDocument.Create(_source), "Reset");
    }

    /// <summary>Forgets the cached preview, so the next render starts afresh.</summary>
    public void Invalidate() => _previewDocument = null;

    /// <summary>The preview of the document (with an optional overlay change) at the proxy's scale.</summary>
    public ValueTask<BraretorImageBuffer> RenderPreviewAsync(Func<BraretorImageDocument, BraretorImageDocument>? overlay = null, CancellationToken cancellationToken = default) =>
        RenderPreviewCoreAsync(overlay, false, cancellationToken);

    /// <summary>A faster, half-scale preview for changes in progress.</summary>
    public ValueTask<BraretorImageBuffer> RenderDraftAsync(Func<BraretorImageDocument, BraretorImageDocument>? overlay = null, CancellationToken cancellationToken = default) =>
        RenderPreviewCoreAsync(overlay, true, cancellationToken);

    private async ValueTask<BraretorImageBuffer> RenderPreviewCoreAsync(Func<BraretorImageDocument, BraretorImageDocument>? overlay, bool draft, CancellationToken cancellationToken)
    {
        var document = overlay?.Invoke(Document) ?? Document;
        if (Preview is { IsDisposed: false } cached && ReferenceEquals(document, _previewDocument) && draft == _previewIsDraft)
        {
            return cached;
        }

        var watch = Stopwatch.StartNew();
        var scale = draft ? DraftScale : ProxyScale;
        BraretorImageBuffer rendered;
        if (draft)
        {
            var proxy = _proxy ?? _source;
            var size = new Size(Math.Max(1, (int)Math.Round(proxy.Width / 2d)), Math.Max(1, (int)Math.Round(proxy.Height / 2d)));
            using var small = BraretorResizeOperation.Resample(proxy, size, BraretorResamplingFilter.Bilinear, Context(cancellationToken));
            rendered = await RenderAsync(document, small, (double)size.Width / _source.Width, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            rendered = await RenderAsync(document, _proxy ?? _source, scale, cancellationToken).ConfigureAwait(false);
        }

        LastPreviewDuration = watch.Elapsed;
        var old = Preview;
        Preview = rendered;
        _previewDocument = document;
        _previewIsDraft = draft;
        old?.Dispose();
        return rendered;
    }

    /// <summary>The document at full resolution, in a new buffer the caller owns.</summary>
    public ValueTask<BraretorImageBuffer> RenderFullAsync(Func<BraretorImageDocument, BraretorImageDocument>? overlay = null, CancellationToken cancellationToken = default) =>
        RenderAsync(overlay?.Invoke(Document) ?? Document, _source, 1d, cancellationToken);

    /// <summary>The unedited image at the proxy's scale (the session keeps it).</summary>
    public ValueTask<BraretorImageBuffer> GetSourcePreviewAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(_proxy ?? _source);

    /// <summary>Keeps a buffer the document refers to (a layer's image) until the session is disposed.</summary>
    public void Own(BraretorImageBuffer buffer) => _owned.Add(buffer);

    /// <summary>Maps a point of the preview to output coordinates.</summary>
    public Vector2 PreviewToOutput(Vector2 point) => point / (float)PreviewScale;

    private async ValueTask<BraretorImageBuffer> RenderAsync(BraretorImageDocument document, BraretorImageBuffer source, double scale, CancellationToken cancellationToken)
    {
        if (scale == 1d) return await _renderer.RenderAsync(document, source, Options(cancellationToken)).ConfigureAwait(false);

        // At a reduced scale every length in the document shrinks with the image.
        var options = Options(cancellationToken);
        var rendered = await document.Pipeline.ForScale(scale).ExecuteAsync(source, options).ConfigureAwait(false);
        try
        {
            BraretorDocumentRenderer.CompositeLayers(document.Layers.Select(layer => layer.ForScale(scale)).ToList(), rendered, options);
            _renderer.RenderAnnotations(document.GetRenderOrder(), rendered, scale, Context(cancellationToken));
            return rendered;
        }
        catch
        {
            rendered.Dispose();
            throw;
        }
    }

    private BraretorPipelineExecutionOptions Options(CancellationToken cancellationToken) => new()
    {
        Allocator = _options.Allocator ?? BraretorPooledPixelAllocator.Shared,
        Limits = _options.Limits ?? BraretorImageLimits.Default,
        CancellationToken = cancellationToken,
        MaxDegreeOfParallelism = _options.MaxDegreeOfParallelism,
    };

    private BraretorOperationContext Context(CancellationToken cancellationToken) =>
        new(_options.Allocator, _options.Limits, cancellationToken, null, false, _options.MaxDegreeOfParallelism);

    public void Dispose()
    {
        Preview?.Dispose();
        Preview = null;
        _proxy?.Dispose();
        _source.Dispose();
        foreach (var buffer in _owned)
        {
            buffer.Dispose();
        }
    }
}
