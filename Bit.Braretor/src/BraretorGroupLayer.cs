/*
 * Composites a group of layers. When the group is plain (not isolated, source-over, fully opaque,
 * unmasked), its members are drawn straight onto the target. Otherwise they are first drawn into a
 * cleared buffer the target's size, whose rows are then blended onto the target as a single layer.
 * Scaling, transforming and re-identifying produce copies with each member handled the same way.
 */
using System.Collections.Immutable;

namespace Bit.Braretor;

/// <summary>
/// Layers composited as one. A group that blends or fades or masks as a whole (or is marked
/// isolated) is flattened first; a plain one passes its layers straight through.
/// </summary>
public sealed record BraretorGroupLayer : BraretorLayer
{
    public BraretorGroupLayer(IEnumerable<BraretorLayer> layers)
    {
        // A null sequence throws. Otherwise the members are copied into an immutable list.
        Layers = layers?.ToImmutableList() ?? throw new ArgumentNullException(nameof(layers));
    }

    public IReadOnlyList<BraretorLayer> Layers
    {
        get => LayerList;
        // An immutable list is kept as is, any other list is copied, and null becomes an empty
        // list.
        init => LayerList = value as ImmutableList<BraretorLayer> ?? value?.ToImmutableList() ?? ImmutableList<BraretorLayer>.Empty;
    }

    internal ImmutableList<BraretorLayer> LayerList { get; private init; } = ImmutableList<BraretorLayer>.Empty;

    /// <summary>Composites the members on their own before the result meets the layers below.</summary>
    public bool Isolated { get; init; }

    public override string Kind => "Group";

    /// <summary>
    /// All is true for an empty list, so an empty group counts as a no-op.
    /// </summary>
    public override bool IsNoOp => base.IsNoOp || LayerList.All(static l => l.IsNoOp);

    private bool PassesThrough => !Isolated && BlendMode == BraretorBlendMode.SourceOver && Opacity >= 1F && Mask is null;

    internal void Composite(BraretorImageBuffer target, BraretorOperationContext context, BraretorLayerImageCache? cache)
    {
        if (IsNoOp) return;
        // With nothing to apply as a whole, compositing members directly gives the same result
        // without an extra buffer.
        if (PassesThrough)
        {
            BraretorLayerCompositor.CompositeList(target, LayerList, context, cache);
            return;
        }

        // The buffer starts transparent and uses unrestricted limits, because the target's size
        // has already been accepted.
        using var flattened = BraretorImageBuffer.Create(target.Width, target.Height, context.Allocator, true, BraretorImageLimits.Unrestricted);
        // Progress is muted inside. The group reports completion once, after blending.
        BraretorLayerCompositor.CompositeList(flattened, LayerList, context.WithProgress(null), cache);
        // The flattened image is handed to BlendRows over the whole target, row by row.
        BlendRows(target, target.Bounds, context, y => flattened.GetRow(y));
        context.ReportProgress(1);
    }

    protected internal override void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context) =>
        Composite(target, context, null);

    /// <summary>
    /// The with-copy keeps the group's other properties and replaces only the members.
    /// </summary>
    protected override BraretorLayer ScaleCore(double scale) =>
        this with { Layers = LayerList.Select(l => l.ForScale(scale)).ToImmutableList() };

    protected override BraretorLayer TransformCore(System.Numerics.Matrix3x2 matrix) =>
        this with { Layers = LayerList.Select(l => l.Transform(matrix)).ToImmutableList() };

    /// <summary>
    /// The group and every nested member get fresh ids.
    /// </summary>
    internal override BraretorLayer WithNewIds() =>
        this with { Id = Guid.NewGuid(), Layers = LayerList.Select(static l => l.WithNewIds()).ToImmutableList() };
}
