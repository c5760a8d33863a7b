/*
 * Holds an immutable, ordered list of image operations and runs it. Editing methods return a
 * pipeline rather than changing this one; where the resulting list can shrink or take arbitrary
 * items, they go through From, which refuses nulls and collapses an empty list to the shared
 * Empty. Size and transform queries walk the operations in order without touching pixels. Execute
 * and ExecuteAsync can optimise first, then pass each buffer on to the next operation, disposing
 * intermediates once they are replaced, and clone at the end if no step produced a new buffer, so
 * the caller never receives the source itself.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>An immutable, ordered list of operations run one after another.</summary>
public sealed class BraretorImagePipeline : IReadOnlyList<IBraretorImageOperation>
{
    private readonly ImmutableList<IBraretorImageOperation> _operations;

    private BraretorImagePipeline(ImmutableList<IBraretorImageOperation> operations) => _operations = operations;

    public static BraretorImagePipeline Empty { get; } = new(ImmutableList<IBraretorImageOperation>.Empty);

    public static BraretorImagePipeline From(IEnumerable<IBraretorImageOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        // An existing pipeline is returned as it is; this is safe because pipelines are immutable.
        if (operations is BraretorImagePipeline pipeline) return pipeline;
        var list = operations.ToImmutableList();
        if (list.Contains(null!)) throw new ArgumentException("A pipeline cannot hold null operations.", nameof(operations));
        // Every empty result shares the single Empty instance.
        return list.IsEmpty ? Empty : new(list);
    }

    public static BraretorImagePipeline From(params IBraretorImageOperation[] operations) => From((IEnumerable<IBraretorImageOperation>)operations);

    public int Count => _operations.Count;

    public bool IsEmpty => _operations.IsEmpty;

    public IBraretorImageOperation this[int index] => _operations[index];

    public BraretorImagePipeline Add(IBraretorImageOperation operation) =>
        new(_operations.Add(operation ?? throw new ArgumentNullException(nameof(operation))));

    public BraretorImagePipeline AddRange(IEnumerable<IBraretorImageOperation> operations) => From(_operations.AddRange(operations));

    public BraretorImagePipeline Insert(int index, IBraretorImageOperation operation) =>
        new(_operations.Insert(index, operation ?? throw new ArgumentNullException(nameof(operation))));

    /// <summary>
    /// Going through From means removing the last operation yields Empty.
    /// </summary>
    public BraretorImagePipeline RemoveAt(int index) => From(_operations.RemoveAt(index));

    public BraretorImagePipeline Replace(int index, IBraretorImageOperation operation) =>
        new(_operations.SetItem(index, operation ?? throw new ArgumentNullException(nameof(operation))));

    public Size GetOutputSize(Size inputSize)
    {
        // The sizes are folded through the operations in order, and any operation may throw for a
        // size it cannot handle.
        foreach (var operation in _operations) inputSize = operation.GetOutputSize(inputSize);
        return inputSize;
    }

    public bool TryGetOutputSize(Size inputSize, out Size outputSize)
    {
        try
        {
            outputSize = GetOutputSize(inputSize);
            // A size that comes out as zero or negative also counts as failure, even though no
            // exception was thrown.
            return outputSize.Width > 0 && outputSize.Height > 0;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or BraretorImageException)
        {
            outputSize = default;
            return false;
        }
    }

    /// <summary>
    /// The input-to-output mapping of the whole pipeline. Operations that keep the size without
    /// being geometric count as identity; one that changes the size without a transform fails.
    /// </summary>
    public bool TryGetTransform(Size inputSize, out Matrix3x2 transform)
    {
        transform = Matrix3x2.Identity;
        var size = inputSize;
        foreach (var operation in _operations)
        {
            Size next;
            try
            {
                next = operation.GetOutputSize(size);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or BraretorImageException)
            {
                return false;
            }

            if (operation is IBraretorGeometricOperation geometric)
            {
                if (geometric.GetTransform(size) is not { } step) return false;
                // System.Numerics matrices act on row vectors, so multiplying on the right applies
                // this step after the earlier ones. For example, a scale followed by a translation
                // composes as scale times translation.
                transform *= step;
            }
            else if (next != size)
            {
                // A non-geometric step that changes the size has no known mapping, so the whole
                // transform is reported as unavailable.
                return false;
            }

            size = next;
        }

        return true;
    }

    /// <summary>
    /// A scale of 1 or an empty list returns this same instance, so the cheap case allocates
    /// nothing.
    /// </summary>
    public BraretorImagePipeline ForScale(double scale) =>
        scale == 1 || IsEmpty ? this : new(_operations.Select(operation => operation.ForScale(scale)).ToImmutableList());

    /// <summary>
    /// The pipeline as it should run for an input of <paramref name="inputSize"/>: identities are
    /// dropped, neighbouring per-pixel steps fused.
    /// </summary>
    public BraretorImagePipeline Optimize(Size inputSize)
    {
        var result = ImmutableList.CreateBuilder<IBraretorImageOperation>();
        foreach (var operation in _operations)
        {
            if (operation.IsIdentity) continue;
            // Only neighbouring point operations are merged; any other operation between them
            // breaks the run.
            if (operation is BraretorPointOperation point && result.Count > 0 && result[^1] is BraretorPointOperation previous)
            {
                // A pair the first step cannot merge itself still runs in one pass.
                result[^1] = previous.TryFuse(point) ?? new BraretorFusedPointOperation([previous, point]);
                continue;
            }

            result.Add(operation);
        }

        // When nothing was dropped or merged, the same instance comes back, so callers can detect
        // "no change" by reference.
        return result.Count == _operations.Count && result.SequenceEqual(_operations) ? this : From(result.ToImmutable());
    }

    /// <summary>Runs the operations in order. The result may be the source when the context allows mutating it.</summary>
    public static BraretorImageBuffer Run(BraretorImagePipeline pipeline, BraretorImageBuffer source, BraretorOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(source);
        var current = source;
        var count = pipeline.Count;
        try
        {
            for (var index = 0; index < count; index++)
            {
                context.ThrowIfCancellationRequested();
                // Intermediate buffers belong to the pipeline, so later steps may overwrite them.
                var owned = !ReferenceEquals(current, source);
                var stepContext = context
                    .WithMutation(owned || context.CanMutateSource)
                    .WithProgress(context.Progress is null ? null : new BraretorScaledProgress(context.Progress, (double)index / count, 1d / count));
                var next = pipeline[index].Apply(current, stepContext);
                // A step may return its input unchanged, so the buffer is disposed only when it
                // was replaced, and only if it is an intermediate.
                if (owned && !ReferenceEquals(next, current)) current.Dispose();
                current = next;
                context.ReportProgress((double)(index + 1) / count);
            }

            return current;
        }
        catch
        {
            // On failure, the intermediate in flight is released, while the caller's source is
            // left alone.
            if (!ReferenceEquals(current, source)) current.Dispose();
            throw;
        }
    }

    /// <summary>Runs the pipeline into a new buffer owned by the caller; the source is never changed.</summary>
    public BraretorImageBuffer Execute(BraretorImageBuffer source, BraretorPipelineExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= BraretorPipelineExecutionOptions.Default;
        var runnable = options.Optimize ? Optimize(source.Size) : this;
        var result = Run(runnable, source, ContextFor(options));
        // An empty or all-identity pipeline returns the source, so it is cloned to keep the
        // promise that the result belongs to the caller.
        return ReferenceEquals(result, source) ? source.Clone(options.Allocator) : result;
    }

    /// <summary>Like <see cref="Execute"/>, yielding between operations so a UI thread stays responsive.</summary>
    public async ValueTask<BraretorImageBuffer> ExecuteAsync(BraretorImageBuffer source, BraretorPipelineExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= BraretorPipelineExecutionOptions.Default;
        var runnable = options.Optimize ? Optimize(source.Size) : this;
        var context = ContextFor(options);
        var current = source;
        try
        {
            for (var index = 0; index < runnable.Count; index++)
            {
                // The yield comes before every step except the first, so a single-operation
                // pipeline never yields.
                if (options.YieldBetweenOperations && index > 0) await options.Yield();
                context.ThrowIfCancellationRequested();
                var owned = !ReferenceEquals(current, source);
                // Unlike Run, this loop allows mutation only of intermediate buffers and never of
                // the source.
                var stepContext = context.WithMutation(owned)
                    .WithProgress(context.Progress is null ? null : new BraretorScaledProgress(context.Progress, (double)index / runnable.Count, 1d / runnable.Count));
                var next = runnable[index].Apply(current, stepContext);
                if (owned && !ReferenceEquals(next, current)) current.Dispose();
                current = next;
            }

            // Completion is reported once, after the last step, rather than after each one as Run
            // does.
            context.ReportProgress(1d);
            return ReferenceEquals(current, source) ? source.Clone(options.Allocator) : current;
        }
        catch
        {
            if (!ReferenceEquals(current, source)) current.Dispose();
            throw;
        }
    }

    private static BraretorOperationContext ContextFor(BraretorPipelineExecutionOptions options) =>
        new(options.Allocator, options.Limits, options.CancellationToken, options.Progress, false, options.MaxDegreeOfParallelism);

    public IEnumerator<IBraretorImageOperation> GetEnumerator() => _operations.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Joins the operations' own texts with arrows, so an empty pipeline prints as an empty string.
    /// </summary>
    public override string ToString() => string.Join(" → ", _operations.Select(static o => o.ToString()));
}
