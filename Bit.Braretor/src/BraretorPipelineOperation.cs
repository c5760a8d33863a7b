using System;
using System.Drawing;
using System.Linq;

namespace Bit.Braretor;

/// <summary>Represents a pipeline of operations as a single one.</summary>
public sealed class BraretorPipelineOperation : BraretorImageOperation
{
    /// <summary>
    /// Kept separately so Name can fall back to a fixed label and ForScale can pass the same name
    /// to the scaled copy.
    /// </summary>
    private readonly string? _name;

    /// <summary>Initializes a new instance of the <see cref="BraretorPipelineOperation" /> class.</summary>
    /// <param name="pipeline">The pipeline to run.</param>
    /// <param name="name">The optional name of the pipeline.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pipeline" /> is <see langword="null" />.</exception>
    public BraretorPipelineOperation(BraretorImagePipeline pipeline, string? name = null)
    {
        Pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _name = name;
    }

    /// <summary>Gets the pipeline of operations.</summary>
    public BraretorImagePipeline Pipeline { get; }

    /// <inheritdoc />
    public override string Name => _name ?? nameof(Pipeline);

    /// <inheritdoc />
    public override bool IsIdentity => Pipeline.All(operation => operation.IsIdentity);

    /// <inheritdoc />
    public override Size GetOutputSize(Size inputSize) => Pipeline.GetOutputSize(inputSize);

    /// <inheritdoc />
    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Optimization depends on this source's size, so the steps that run can differ between
        // inputs.
        var runnable = Pipeline.Optimize(source.Size);
        if (runnable.IsEmpty)
        {
            // The caller's buffer is returned only when the context allows mutating it; otherwise
            // a copy keeps later changes away from the source.
            return context.CanMutateSource ? source : source.Clone(context.Allocator);
        }

        var buffer = BraretorImagePipeline.Run(runnable, source, context);

        // Run can return the source itself, so the same copy rule applies here.
        return ReferenceEquals(buffer, source) && !context.CanMutateSource
            ? source.Clone(context.Allocator)
            : buffer;
    }

    /// <inheritdoc />
    public override IBraretorImageOperation ForScale(double scale)
        => scale == 1 ? this : new BraretorPipelineOperation(Pipeline.ForScale(scale), _name);

    /// <inheritdoc />
    public override string ToString() => $"{Name}[{Pipeline}]";
}
