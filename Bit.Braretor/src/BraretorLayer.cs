/*
 * Base record for layers. It holds the shared settings: blend mode, clamped opacity, mask,
 * visibility and clipping. Composite skips layers that cannot change pixels before it calls the
 * derived CompositeCore. ForScale and Transform return the same instance for a scale of 1 or an
 * identity matrix, and otherwise pair the derived copy with a matching mask copy. BlendRows is the
 * shared pixel loop: it narrows the area to the target and mask, renders only that mask window,
 * and blends rows in parallel bands.
 */
using System.Drawing;

namespace Bit.Braretor;

public abstract record BraretorLayer
{
    public abstract string Kind { get; }

    /// <summary>
    /// When reached through Composite, it runs only after the IsNoOp check and with a non-null
    /// context.
    /// </summary>
    protected internal abstract void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context);

    /// <summary>
    /// Only the layer's own content is scaled here; ForScale replaces the mask on the returned
    /// copy.
    /// </summary>
    protected abstract BraretorLayer ScaleCore(double scale);

    public Guid Id { get; set; } = Guid.NewGuid();

    public string? Name { get; set; }

    public BraretorBlendMode BlendMode { get; set; } = BraretorBlendMode.SourceOver;

    public float Opacity
    {
        get;
        // NaN becomes 0 and other values are clamped, so 1.5 is stored as 1 and -0.2 as 0.
        set => field = Math.Clamp(float.IsNaN(value) ? 0F : value, 0F, 1F);
    } = 1F;

    /// <summary>Limits where the layer is written.</summary>
    public BraretorMask? Mask { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool IsLocked { get; set; }

    /// <summary>When true, the layer is composited within the alpha of the layer beneath it.</summary>
    public bool ClipToLayerBelow { get; set; }

    public string DisplayName => Name ?? Kind;

    /// <summary>A layer that cannot affect the produced pixels; it is skipped before any work is allocated.</summary>
    public virtual bool IsNoOp => !IsVisible || Opacity <= 0F || Mask is { IsEmpty: true };

    public void Composite(BraretorImageBuffer target, BraretorOperationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (!IsNoOp)
        {
            CompositeCore(target, context ?? BraretorOperationContext.Default);
        }
    }

    public BraretorLayer ForScale(double scale)
    {
        // The mask is scaled on the copy that ScaleCore returns, so derived layers need not handle
        // it.
        return scale == 1 ? this : ScaleCore(scale) with { Mask = Mask?.ForScale(scale) };
    }

    public BraretorLayer Transform(System.Numerics.Matrix3x2 matrix)
    {
        // Even when TransformCore returns this, the with expression yields a new record carrying
        // the transformed mask.
        return matrix.IsIdentity ? this : TransformCore(matrix) with { Mask = Mask?.Transform(matrix) };
    }

    protected virtual BraretorLayer TransformCore(System.Numerics.Matrix3x2 matrix) => this;

    internal virtual BraretorLayer WithNewIds() => this with { Id = Guid.NewGuid() };

    /// <summary>Writes modified pixels within the masked and clipped area.</summary>
    protected void BlendRows(
        BraretorImageBuffer target,
        Rectangle area,
        BraretorOperationContext context,
        LayerRow rows,
        bool mixForSourceOver = false)
    {
        // Keeps the unclipped left edge because rows from the delegate start at this column. An
        // area starting at -5 is clipped to 0, and each source row is then read from index 5.
        var origin = area.Left;
        area.Intersect(target.Bounds);
        if (Mask is { } layerMask)
        {
            // Pixels outside the mask's affected bounds cannot change, so they are dropped before
            // any mask is rendered.
            area.Intersect(layerMask.GetAffectedBounds(target.Size));
        }

        if (area.IsEmptyArea())
        {
            return;
        }

        // Only the clipped window of the mask is rendered, without progress, and its row 0 matches
        // area.Top.
        using var mask = Mask?.RenderWindow(target.Size, area, target, context.WithProgress(null));
        var mode = BlendMode;
        var opacity = Opacity;
        var mix = mixForSourceOver && mode == BraretorBlendMode.SourceOver;
        // Opacity as a 0–255 weight for the mix path; for example, 0.4 gives 102.
        var coverageScale = (int)MathF.Round(opacity * 255F);
        // The per-row work weight given to the parallel loop is four times larger for modes other
        // than SourceOver and Copy.
        BraretorParallelRows.For(context, area.Top, area.Bottom, area.Width
            * (mode is BraretorBlendMode.SourceOver or BraretorBlendMode.Copy ? 1L : 4L), (start, end, band) =>
        {
            // A scratch row for opacity-scaled mask values is needed only when mixing with a mask
            // at partial opacity; each band rents its own and returns it in finally.
            var temp = mix && mask is not null && coverageScale < 255
                ? System.Buffers.ArrayPool<byte>.Shared.Rent(area.Width)
                : null;
            try
            {
                for (var y = start; y < end; y++)
                {
                    if (((y - start) & 31) == 0)
                    {
                        band.ThrowIfCancellationRequested();
                    }

                    var sourceRow = rows(y).Slice(area.Left - origin, area.Width);
                    var destinationRow = target.GetRow(y).Slice(area.Left, area.Width);
                    ReadOnlySpan<byte> rowMask = mask is null ? default : mask.GetRow(y - area.Top);
                    if (!mix)
                    {
                        BraretorCompositor.BlendRow(sourceRow, destinationRow, mode, opacity, rowMask);
                    }
                    else if (rowMask.IsEmpty)
                    {
                        if (coverageScale >= 255)
                        {
                            sourceRow.CopyTo(destinationRow);
                        }
                        else
                        {
                            for (var x = 0; x < destinationRow.Length; x++)
                            {
                                destinationRow[x] = BraretorMaskedOperation.Mix(
                                    destinationRow[x], sourceRow[x], coverageScale);
                            }
                        }
                    }
                    else
                    {
                        if (temp is not null)
                        {
                            var scaled = temp.AsSpan(0, area.Width);
                            for (var x = 0; x < scaled.Length; x++)
                            {
                                // Mask and opacity combine with rounding: a mask value of 200 at
                                // weight 102 gives (20400 + 127) / 255 = 80.
                                scaled[x] = (byte)((rowMask[x] * coverageScale + 127) / 255);
                            }

                            rowMask = scaled;
                        }

                        BraretorMaskedOperation.Mix(destinationRow, sourceRow, rowMask, destinationRow);
                    }
                }
            }
            finally
            {
                if (temp is not null)
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(temp);
                }
            }
        });
    }

    /// <summary>
    /// Returns the layer's pixels for row y, starting at the area's original left column.
    /// </summary>
    protected delegate ReadOnlySpan<BraretorRgba32> LayerRow(int y);
}
