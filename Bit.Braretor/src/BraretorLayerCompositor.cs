/*
 * Composites an ordered layer list onto a target, treating each layer plus the following layers
 * flagged ClipToLayerBelow as one run. A single-layer run is drawn directly. A clipped run draws
 * its base into a scratch buffer, saves the base's alpha, and draws the clipped layers over it. It
 * then restores that alpha, so the result shows only where the base did, and blends the buffer
 * onto the target with the base's own mode and opacity. An optional image cache is bracketed by
 * Begin and End.
 */
using System.Drawing;

namespace Bit.Braretor;

public static class BraretorLayerCompositor
{
    /// <summary>Composites layers onto a transparent image of <paramref name="target" />'s size, using clipping.</summary>
    internal static void Composite(
        BraretorImageBuffer target,
        IEnumerable<BraretorLayer> layers,
        BraretorOperationContext? context,
        BraretorLayerImageCache? cache)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(layers);
        context ??= BraretorOperationContext.Default;
        cache?.Begin();
        var list = layers as IReadOnlyList<BraretorLayer> ?? [.. layers];
        CompositeList(target, list, context, cache);
        cache?.End();
    }

    internal static void CompositeList(
        BraretorImageBuffer target,
        IReadOnlyList<BraretorLayer> list,
        BraretorOperationContext context,
        BraretorLayerImageCache? cache)
    {
        for (var start = 0; start < list.Count;)
        {
            context.ThrowIfCancellationRequested();
            var end = start + 1;
            // A run is its first layer plus every following flagged layer; the first layer acts as
            // a base even if it is flagged itself.
            while (end < list.Count && list[end].ClipToLayerBelow)
            {
                end++;
            }

            // The work shares are weighted by the run's size rather than being an even split.
            var progress = context.Progress is null
                ? null
                : new BraretorScaledProgress(context.Progress, (double)start / list.Count, (double)(end - start) / list.Count);
            // Each run reports into its own slice of progress: with 4 layers, a run over indices 1
            // and 2 maps to offset 0.25 and width 0.5.
            var sub = context.WithProgress(progress);
            if (end == start + 1)
            {
                CompositeOne(list[start], target, sub, cache);
            }
            else
            {
                CompositeClipped(list[start], list, start + 1, end, target, sub, cache);
            }

            context.ReportProgress((double)end / list.Count);
            start = end;
        }

        if (list.Count == 0)
        {
            context.ReportProgress(1);
        }
    }

    private static void CompositeOne(BraretorLayer layer, BraretorImageBuffer target, BraretorOperationContext context, BraretorLayerImageCache? cache)
    {
        // Image layers use the cache overload only when a cache exists; groups receive the cache,
        // possibly null, to pass it inward.
        if (cache is not null && layer is BraretorImageLayer image)
        {
            image.Composite(target, context, cache);
        }
        else if (layer is BraretorGroupLayer group)
        {
            group.Composite(target, context, cache);
        }
        else
        {
            layer.Composite(target, context);
        }
    }

    private static void CompositeClipped(
        BraretorLayer bottom,
        IReadOnlyList<BraretorLayer> list,
        int from,
        int to,
        BraretorImageBuffer target,
        BraretorOperationContext context,
        BraretorLayerImageCache? cache)
    {
        // A hidden or transparent base hides every layer clipped to it, so the whole run is
        // skipped.
        if (bottom.IsNoOp)
        {
            return;
        }

        // Inner draws report no progress; CompositeList reports the run's progress when it
        // finishes.
        var clipContext = context.WithProgress(null);
        using var result = BraretorImageBuffer.Create(target.Width, target.Height, context.Allocator, true, BraretorImageLimits.Unrestricted);
        // The base is drawn at full opacity with SourceOver; its real mode and opacity apply once,
        // when the finished stack is blended onto the target.
        CompositeOne(bottom with { BlendMode = BraretorBlendMode.SourceOver, Opacity = 1F }, result, clipContext, cache);
        var width = result.Width;
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(result.Pixels);
        var alpha = System.Buffers.ArrayPool<byte>.Shared.Rent(width * result.Height);
        try
        {
            // Saves every alpha byte, at pixel index * 4 + 3, and finds the bounding box of
            // non-zero alpha, the only place clipped content can show.
            var left = width;
            var right = -1;
            var top = -1;
            var bottomRow = -1;
            for (var y = 0; y < result.Height; y++)
            {
                var row = y * width;
                var rowLeft = -1;
                var rowRight = -1;
                for (var x = 0; x < width; x++)
                {
                    var value = bytes[((row + x) << 2) + 3];
                    alpha[row + x] = value;
                    if (value != 0)
                    {
                        rowLeft = rowLeft < 0 ? x : rowLeft;
                        rowRight = x;
                    }
                }

                if (rowLeft < 0)
                {
                    continue;
                }

                top = top < 0 ? y : top;
                bottomRow = y;
                left = Math.Min(left, rowLeft);
                right = Math.Max(right, rowRight);
            }

            // No covered pixel means nothing in the run can appear.
            if (top < 0)
            {
                return;
            }

            var area = Rectangle.FromLTRB(left, top, right + 1, bottomRow + 1);
            bool isOpaque = false, washed = false;
            for (var index = from; index < to; index++)
            {
                var child = list[index];
                if (child.IsNoOp)
                {
                    continue;
                }

                // Non-adjustment children are drawn with the box forced opaque, so they blend with
                // the base's colors without being weakened by its alpha.
                var stacked = child is not BraretorAdjustmentLayer;
                if (stacked && !isOpaque)
                {
                    SetAlpha(bytes, alpha, width, area, true);
                }
                else if (!stacked && (isOpaque || washed))
                {
                    // Before an adjustment layer that follows a drawn child, the saved alpha is
                    // restored over the whole buffer. This also clears coverage a child left
                    // outside the box.
                    SetAlpha(bytes, alpha, width, washed ? result.Bounds : area, false);
                }

                isOpaque = stacked;
                washed = stacked;
                CompositeOne(child, result, clipContext, cache);
            }

            // Restoring the base's alpha clips everything drawn in the run: a base pixel with
            // alpha 128 keeps alpha 128 whatever the children painted there.
            SetAlpha(bytes, alpha, width, area, false);
            // Only the box is blended, so alpha outside it needs no restore. The base's mask was
            // already applied when the base was drawn, and the stack carries none.
            new StackLayer(result, area) { BlendMode = bottom.BlendMode, Opacity = bottom.Opacity }.Composite(target, context);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(alpha);
        }
    }

    /// <summary>Replaces the alpha of the rows of <paramref name="area" />: their source alpha, or all of it.</summary>
    private static void SetAlpha(Span<byte> bytes, byte[] alpha, int width, Rectangle area, bool opaque)
    {
        for (var y = area.Top; y < area.Bottom; y++)
        {
            var index = y * width + area.Left;
            var end = index + area.Width;
            if (opaque)
            {
                for (var x = index; x < end; x++)
                {
                    bytes[(x << 2) + 3] = 255;
                }
            }
            else
            {
                for (var x = index; x < end; x++)
                {
                    bytes[(x << 2) + 3] = alpha[x];
                }
            }
        }
    }

    /// <summary>A precomposited result, as a layer of a new stack.</summary>
    private sealed record StackLayer(BraretorImageBuffer Pixels, Rectangle Area) : BraretorLayer
    {
        public override string Kind => "Stack";

        protected internal override void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context)
        {
            // Rows are sliced from Area.Left because BlendRows offsets source rows from the area's
            // original left edge.
            BlendRows(target, Area, context, y => Pixels.GetRow(y)[Area.Left..]);
        }

        protected override BraretorLayer ScaleCore(double scale) => this;
    }
}
