namespace Bit.Braretor;

// =========================================================
//  BraretorDocumentRenderer — source → pipeline → calques → annotations
//
//  The pipeline first renders the source, then the layers are
//  composited on the result through BraretorLayerCompositor, and ONLY
//  THEN the annotations are rendered on top, so annotations always
//  stay above every drawing layer.
// =========================================================
public sealed class BraretorDocumentRenderer
{
    private readonly IBraretorTextRasterizer? _textRasterizer;
    public BraretorDocumentRenderer(IBraretorTextRasterizer? textRasterizer = null)
    {
        _textRasterizer = textRasterizer;
    }
    public async ValueTask<BraretorImageBuffer> RenderAsync(
        BraretorImageDocument document,
        BraretorImageBuffer source,
        BraretorPipelineExecutionOptions? options = null,
        double annotationScale = 1d)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(source);
        options ??= BraretorPipelineExecutionOptions.Default;

        (BraretorPipelineExecutionOptions pipelineOptions, IProgress<double>? layerProgress)
            = SplitProgress(document, options);
        // The pipeline returns a new buffer owned here; it is disposed below if any later stage
        // throws, otherwise ownership passes to the caller.
        BraretorImageBuffer rendered = await document.Pipeline
            .ExecuteAsync(source, pipelineOptions).ConfigureAwait(false);
        try
        {
            // Layers are composited before annotations so annotations always land above every
            // paint layer.
            CompositeLayers(document.Layers, rendered, options, layerProgress);

            // The annotation stage gets no progress sink, so reported progress ends with the layer
            // stage.
            BraretorOperationContext context = ContextFor(options);
            RenderAnnotations(document.GetRenderOrder(), rendered, annotationScale, context);
            return rendered;
        }
        catch
        {
            rendered.Dispose();
            throw;
        }
    }

    // Progress budget between the pipeline and the layer stage, weighted
    // by stage count. With no progress sink or no layers, the options are
    // passed through unchanged.
    private static (BraretorPipelineExecutionOptions Pipeline, IProgress<double>? Layers) SplitProgress(
        BraretorImageDocument document, BraretorPipelineExecutionOptions options)
    {
        IProgress<double>? progress = options.Progress;
        // With no layers the pipeline keeps the whole progress range and no layer sink is made.
        if (progress is null || document.Layers.Count == 0) return (options, null);
        int pipelineCount = document.Pipeline.Count;
        // Example: 3 pipeline steps and 1 layer give the pipeline 0.75 of the range and the layers
        // the remaining 0.25.
        double pipelineShare = (double)pipelineCount / (pipelineCount + document.Layers.Count);
        BraretorPipelineExecutionOptions pipeline = options with
        {
            Progress = pipelineShare > 0d ? new BraretorScaledProgress(progress, 0d, pipelineShare) : null,
        };
        return (pipeline, new BraretorScaledProgress(progress, pipelineShare, 1d - pipelineShare));
    }
    internal static BraretorOperationContext ContextFor(
        BraretorPipelineExecutionOptions options, IProgress<double>? progress = null)
    {
        return new BraretorOperationContext(
            options.Allocator,
            options.Limits,
            options.CancellationToken,
            progress,
            maxDegreeOfParallelism: options.MaxDegreeOfParallelism);
    }

    // Stage 2 of the composite pipeline: paint beneath annotations.
    internal static void CompositeLayers(IReadOnlyList<BraretorLayer> layers,
        BraretorImageBuffer target, BraretorPipelineExecutionOptions options,
        IProgress<double>? progress = null,
        BraretorLayerImageCache? cache = null)
    {
        // With no layers the target is left untouched and no compositor context is built.
        if (layers.Count == 0) return;
        BraretorLayerCompositor.Composite(target, layers,
            ContextFor(options ?? BraretorPipelineExecutionOptions.Default, progress), cache);
    }

    // Sequential on purpose: annotations are blended onto the canvas in
    // z-order; cancellation is checked before each one and propagates.
    internal void RenderAnnotations(
        IReadOnlyList<BraretorAnnotation> order, BraretorImageBuffer target,
        double annotationScale, BraretorOperationContext context)
    {
        if (order.Count == 0) return;
        // annotationScale is carried in the render context so annotation lengths can be scaled per
        // render.
        BraretorAnnotationRenderContext renderContext = new(_textRasterizer, annotationScale) { Operation = context };
        using BraretorImageCanvas canvas = BraretorImageCanvas.FromBuffer(target, context);
        foreach (BraretorAnnotation annotation in order)
        {
            // Checked before each annotation, so a cancel request stops the loop between
            // annotations, never in the middle of one.
            context.ThrowIfCancellationRequested();
            annotation.RenderWithTransform(canvas, renderContext);
        }
    }
}
