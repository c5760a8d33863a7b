using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A picture placed over the document: its image, run through its own pipeline, drawn into
/// <see cref="Bounds"/> and turned by <see cref="Rotation"/> degrees about their centre.
/// </summary>
public sealed record BraretorImageLayer : BraretorLayer
{
    public required BraretorImageBuffer Image { get; init; }

    public required RectangleF Bounds { get; init; }

    public float Rotation { get; init; }

    /// <summary>Operations on the layer's own image, before it is placed.</summary>
    public BraretorImagePipeline Pipeline { get; init; } = BraretorImagePipeline.Empty;

    public BraretorResamplingFilter Filter { get; init; } = BraretorResamplingFilter.Auto;

    public override string Kind => "Image";

    public override bool IsNoOp => base.IsNoOp || Bounds.Width <= 0 || Bounds.Height <= 0 || Image.IsDisposed;

    /// <summary>
    /// The factor the prepared image is shrunk by: a picture drawn much smaller than its pixels is
    /// reduced once, with the layer's filter, rather than sampled sparsely on every render.
    /// </summary>
    internal double PrepareScale()
    {
        var size = Pipeline.TryGetOutputSize(Image.Size, out var output) ? output : Image.Size;
        var scale = Math.Max(Bounds.Width / size.Width, Bounds.Height / size.Height);
        return scale >= 1 || !double.IsFinite(scale) ? 1d : Math.Round(scale, 3);
    }

    /// <summary>The image after its pipeline and the prepare scale, in a new buffer the caller owns.</summary>
    internal BraretorImageBuffer PrepareImage(BraretorOperationContext context)
    {
        var prepared = Pipeline.Execute(Image, new BraretorPipelineExecutionOptions
        {
            Allocator = context.Allocator,
            Limits = context.Limits,
            CancellationToken = context.CancellationToken,
            MaxDegreeOfParallelism = context.MaxDegreeOfParallelism,
        });
        var scale = PrepareScale();
        if (scale >= 1) return prepared;
        try
        {
            var size = new Size(Math.Max(1, (int)Math.Round(prepared.Width * scale)), Math.Max(1, (int)Math.Round(prepared.Height * scale)));
            return BraretorResizeOperation.Resample(prepared, size, Filter, context.WithProgress(null));
        }
        finally
        {
            prepared.Dispose();
        }
    }

    internal void Composite(BraretorImageBuffer target, BraretorOperationContext context, BraretorLayerImageCache? cache)
    {
        if (IsNoOp) return;
        if (cache is null)
        {
            using var prepared = PrepareImage(context);
            Draw(target, context, prepared);
        }
        else
        {
            Draw(target, context, cache.GetOrAdd(this, context));
        }
    }

    protected internal override void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context)
    {
        using var prepared = PrepareImage(context);
        Draw(target, context, prepared);
    }

    private Matrix3x2 Placement() => Rotation == 0
        ? Matrix3x2.Identity
        : Matrix3x2.CreateRotation(Rotation * MathF.PI / 180F, new Vector2(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2));

    private void Draw(BraretorImageBuffer target, BraretorOperationContext context, BraretorImageBuffer prepared)
    {
        var placement = Placement();
        var corners = new[]
        {
            new Vector2(Bounds.Left, Bounds.Top), new Vector2(Bounds.Right, Bounds.Top),
            new Vector2(Bounds.Right, Bounds.Bottom), new Vector2(Bounds.Left, Bounds.Bottom),
        }.Select(p => Vector2.Transform(p, placement));
        var bounds = BraretorMaskRasterizer.BoundsOf(corners);
        var area = Rectangle.FromLTRB((int)MathF.Floor(bounds.Left), (int)MathF.Floor(bounds.Top), (int)MathF.Ceiling(bounds.Right), (int)MathF.Ceiling(bounds.Bottom));
        area.Intersect(target.Bounds);
        if (area.IsEmptyArea()) return;

        // The picture is drawn into a transparent buffer of the area, then blended like any layer.
        using var placed = BraretorImageBuffer.Create(area.Width, area.Height, context.Allocator, true, BraretorImageLimits.Unrestricted);
        using (var canvas = BraretorImageCanvas.FromBuffer(placed, context))
        {
            canvas.Transform = placement * Matrix3x2.CreateTranslation(-area.X, -area.Y);
            canvas.DrawImage(prepared, Bounds);
        }

        BlendRows(target, area, context, y => placed.GetRow(y - area.Top));
    }

    protected override BraretorLayer ScaleCore(double scale) =>
        this with { Bounds = BraretorRectangleAnnotation.Scale(Bounds, scale) };

    protected override BraretorLayer TransformCore(Matrix3x2 matrix)
    {
        var parts = BraretorAffineParts.Of(matrix);
        var centre = Vector2.Transform(new Vector2(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2), matrix);
        var width = Bounds.Width * parts.Scale;
        var height = Bounds.Height * parts.Scale;
        return this with
        {
            Bounds = new RectangleF(centre.X - width / 2, centre.Y - height / 2, width, height),
            Rotation = parts.RotationOf(Rotation),
        };
    }
}
