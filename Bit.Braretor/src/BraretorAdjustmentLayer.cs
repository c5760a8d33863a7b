using System;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Text;
using static System.String;

namespace Bit.Braretor;

/// <summary>
/// A <see cref="BraretorLayer"/> that runs every pixel beneath it through its <see cref="BraretorImagePipeline"/> and composites the result at the layer's
/// <see cref="BraretorLayer.Opacity"/>, <see cref="BraretorLayer.BlendMode"/> and <see cref="BraretorLayer.Mask"/>.
/// </summary>
public sealed record BraretorAdjustmentLayer : BraretorLayer
{
    private readonly BraretorImagePipeline pipeline;

    /// <summary>
    /// The constructor goes through the init accessor, so a null pipeline throws here too.
    /// </summary>
    public BraretorAdjustmentLayer(BraretorImagePipeline pipeline)
    {
        Pipeline = pipeline;
    }

    /// <summary>The operations the pixels beneath go through; never <see langword="null"/>.</summary>
    public BraretorImagePipeline Pipeline
    {
        get => pipeline;
        init => pipeline = value ?? throw new ArgumentNullException(nameof(Pipeline));
    }

    public override string Kind => "Adjustment";

    /// <summary>Runs <see cref="Pipeline"/> over <paramref name="target"/> and blends the result back into it.</summary>
    /// <exception cref="InvalidOperationException">The pipeline changes the image's size.</exception>
    protected internal override void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context)
    {
        // The size is checked before execution, so a resizing pipeline fails before doing any
        // work.
        Size outputSize = Pipeline.GetOutputSize(target.Size);
        if (outputSize != target.Size)
            throw new InvalidOperationException($"An adjustment layer must keep the image's size, but its pipeline turns {target.Width}x{target.Height} into {outputSize.Width}x{outputSize.Height}.");

        using BraretorImageBuffer adjusted = Pipeline.Execute(target, new BraretorPipelineExecutionOptions
        {
            Allocator = context.Allocator,
            Limits = context.Limits,
            CancellationToken = context.CancellationToken,
            Progress = context.Progress,
            MaxDegreeOfParallelism = context.MaxDegreeOfParallelism,
        });

        // The output is checked again because rows are read from it by the target's row index.
        if (adjusted.Size != target.Size)
            throw new InvalidOperationException($"An adjustment layer must keep the image's size, but its pipeline produced {adjusted.Width}x{adjusted.Height} from {target.Width}x{target.Height}.");

        // Blending is not reported as progress. The adjusted buffer is disposed when the method
        // returns, so its rows are only used during this call.
        BlendRows(target, target.Bounds, context.WithProgress(null), y => adjusted.GetRow(y), mixForSourceOver: true);
    }
    /// <returns><see cref="Pipeline"/>, <see cref="BraretorImagePipeline.ForScale"/>'d to <paramref name="scale"/>.</returns>
    protected override BraretorLayer ScaleCore(double scale) => this with { Pipeline = Pipeline.ForScale(scale) };

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base method returns true only when it wrote members, so the separator goes in only
        // then.
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("Pipeline = "); builder.Append(Pipeline);
        return true;
    }

    /// <returns><see langword="true"/> when the base layer is a no-op, or in normal blend mode when every operation of <see cref="Pipeline"/> is an identity.</returns>
    public override bool IsNoOp => base.IsNoOp || (BlendMode is BraretorBlendMode.Normal && Pipeline.All(operation => operation.IsIdentity));
}
