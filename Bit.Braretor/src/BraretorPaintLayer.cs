using System.Buffers;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A layer of free-hand brush and eraser <see cref="BraretorPaintStroke">strokes</see>. The strokes are rasterised into one
/// straight-alpha bitmap that blends normally onto the canvas; an erasing stroke cuts transparency into the strokes beneath it.
/// </summary>
public sealed record BraretorPaintLayer : BraretorLayer
{
    /// <summary>
    /// Never null: an empty layer starts with no strokes, and the init accessor replaces the array
    /// rather than writing into it.
    /// </summary>
    private readonly BraretorPaintStroke[] _strokes = [];

    /// <summary>
    /// Creates an empty paint layer.
    /// </summary>
    public BraretorPaintLayer()
    {
    }

    /// <summary>
    /// Creates a paint layer from its strokes.
    /// </summary>
    /// <param name="strokes">
    /// The strokes, bottom to top.
    /// </param>
    public BraretorPaintLayer(IReadOnlyList<BraretorPaintStroke> strokes)
    {
        Strokes = strokes;
    }

    /// <summary>
    /// The strokes, bottom to top — every stroke, brush and eraser.
    /// </summary>
    public IReadOnlyList<BraretorPaintStroke> Strokes
    {
        get => _strokes;
        // Copying to an array means a caller who later changes its list cannot change this record,
        // and "with" copies share the same array safely.
        init => _strokes = (value ?? throw new ArgumentNullException(nameof(Strokes))).ToArray();
    }

    /// <summary>
    /// A copy of this layer with <paramref name="stroke"/> appended on top.
    /// </summary>
    /// <param name="stroke">
    /// The stroke to add.
    /// </param>
    /// <returns>
    /// The new paint layer.
    /// </returns>
    public BraretorPaintLayer Add(BraretorPaintStroke stroke)
    {
        // Checked here so a null stroke fails at once, not later inside the stroke loop.
        ArgumentNullException.ThrowIfNull(stroke);
        var result = this with
        {
            Strokes = [.. _strokes,
                       stroke]
        };

        return result;
    }

    /// <inheritdoc />
    public override string Kind => "Paint";

    /// <inheritdoc />
    public override bool IsNoOp => base.IsNoOp || !_strokes.Any(s => !s.Erase);

    /// <summary>
    /// Rasterises the strokes and blends them onto the canvas.
    /// </summary>
    /// <param name="target">
    /// The canvas, mutated in place.
    /// </param>
    /// <param name="context">
    /// Operation context (cancellation).
    /// </param>
    protected internal override void CompositeCore(BraretorImageBuffer target, BraretorOperationContext context)
    {
        // Only painting strokes set the area; an eraser outside it has nothing beneath it to cut.
        var area = PaintedArea(target.Size);

        if (area.IsEmptyArea())
        {
            return;
        }

        using var raster = Rasterize(area, context);

        // The raster starts at area.Y, so a canvas row y maps to raster row y - area.Y.
        BlendRows(target, area, context, y => raster.GetRow(y - area.Y), false);
    }

    /// <summary>
    /// The union of the painting strokes' bounds, rounded outward and clipped to the canvas; empty when nothing is painted.
    /// </summary>
    private Rectangle PaintedArea(Size size)
    {
        var bounds = RectangleF.Empty;

        foreach (var stroke in _strokes)
        {
            if (!stroke.Erase)
            {
                // Empty is the start value, so the first painting stroke's bounds are taken as
                // they are instead of being joined with an empty rectangle at the origin.
                bounds = bounds.IsEmpty ? stroke.GetBounds() : RectangleF.Union(bounds, stroke.GetBounds());
            }
        }

        if (bounds.IsEmpty)
        {
            return Rectangle.Empty;
        }

        // Bounds are clamped to one pixel past the canvas before the float-to-int casts, so huge
        // co-ordinates cannot overflow the cast; the intersection below then trims that margin.
        var area = Rectangle.FromLTRB((int)MathF.Floor(Math.Max(bounds.Left, -1f)),
                                      (int)MathF.Floor(Math.Max(bounds.Top, -1f)),
                                      (int)MathF.Ceiling(Math.Min(bounds.Right, size.Width + 1)),
                                      (int)MathF.Ceiling(Math.Min(bounds.Bottom, size.Height + 1)));

        area.Intersect(new Rectangle(Point.Empty, size));

        return area;
    }

    /// <summary>
    /// The strokes rasterised over <paramref name="area"/>, as a transparent straight-alpha buffer.
    /// </summary>
    internal BraretorImageBuffer Rasterize(Rectangle area, BraretorOperationContext context)
    {
        var buffer = BraretorImageBuffer.Create(area.Width, area.Height, context.Allocator, true, BraretorImageLimits.Unrestricted);
        // The pool may hand back a longer array, so every use slices it to exactly count cells.
        var count = area.Width * area.Height;
        var coverage = ArrayPool<float>.Shared.Rent(count);

        try
        {
            foreach (var stroke in _strokes)
            {
                context.ThrowIfCancellationRequested();

                // Rounding can shave up to half a pixel, so the reach is grown by one more pixel
                // on each side before it is clipped to the area.
                var reach = Rectangle.Round(stroke.GetBounds()); // Grown by the dab radius and the anti-aliasing fringe, in GetBounds.

                reach.Inflate(1, 1);
                reach.Intersect(area);

                if (reach.IsEmptyArea())
                {
                    continue;
                }

                var cover = coverage.AsSpan(0, count);

                // The coverage buffer is shared by all strokes, so only the rows of this stroke's
                // reach are reset; cells outside the reach are never read for this stroke.
                ClearRows(cover, area, reach);
                stroke.RenderCoverage(cover, area, reach, context.CancellationToken);
                Lay(buffer, cover, area, reach, stroke);
            }

            return buffer;
        }
        catch
        {
            buffer.Dispose();

            throw;
        }
        finally
        {
            ArrayPool<float>.Shared.Return(coverage);
        }
    }

    private static void ClearRows(Span<float> coverage, Rectangle area, Rectangle reach)
    {
        for (var y = reach.Top; y < reach.Bottom; y++)
        {
            coverage.Slice((y - area.Top) * area.Width + (reach.Left - area.Left), reach.Width).Clear();
        }
    }

    private static void Lay(BraretorImageBuffer raster, ReadOnlySpan<float> coverage, Rectangle area, Rectangle reach, BraretorPaintStroke stroke)
    {
        // An eraser's colour alpha is ignored, so only opacity and coverage set how much it
        // removes.
        var strength = stroke.Opacity * (stroke.Erase ? 1f : stroke.Color.A / 255f);
        var color = new Vector3(stroke.Color.R, stroke.Color.G, stroke.Color.B);

        for (var y = reach.Top; y < reach.Bottom; y++)
        {
            var cover = coverage.Slice((y - area.Top) * area.Width, area.Width);
            var row = raster.GetRow(y - area.Top);

            for (var x = reach.Left; x < reach.Right; x++)
            {
                var alpha = cover[x - area.Left] * strength;

                if (alpha <= 0f)
                {
                    continue;
                }

                ref var pixel = ref row[x - area.Left];
                var below = pixel.A / 255f;

                if (stroke.Erase)
                {
                    // Erasing scales the alpha below and keeps the colour; for example 200 below
                    // with alpha 0.25 leaves 150.
                    pixel = new BraretorRgba32(pixel.R, pixel.G, pixel.B, BraretorRgba32.ClampToByte(below * (1f - alpha) * 255));
                    continue;
                }

                // Straight-alpha "over": out alpha = a + b(1 - a). For example a = 0.5 on b = 1
                // gives 1, and on b = 0 gives 0.5.
                var source = alpha + below * (1f - alpha);
                // Colour is weighted by each side's share of the output alpha; source is above
                // zero here because alpha is above zero.
                var blended = (color * alpha + new Vector3(pixel.R, pixel.G, pixel.B) * below * (1f - alpha)) / source;

                pixel = new BraretorRgba32(BraretorRgba32.ClampToByte(blended.X),
                                        BraretorRgba32.ClampToByte(blended.Y),
                                        BraretorRgba32.ClampToByte(blended.Z),
                                        BraretorRgba32.ClampToByte(source * 255));
            }
        }
    }

    /// <inheritdoc />
    protected override BraretorLayer ScaleCore(double scale)
    {
        var result = this with
        {
            Strokes = [.. _strokes.Select(s => s.Scale(scale))]
        };

        return result;
    }

    /// <inheritdoc />
    protected override BraretorLayer TransformCore(Matrix3x2 matrix)
    {
        // One uniform scale factor from the matrix sets the brush size, so under a non-uniform
        // scale dabs stay round.
        var scale = BraretorAffineParts.Of(matrix).Scale;
        var result = this with
        {
            Strokes = [.. _strokes.Select(s =>
            {
                var stroke = s with
                {
                    Points = [.. s.Points.Select(p => Vector2.Transform(p, matrix))],
                    Size = Math.Max(0.01f, s.Size * scale)
                };

                return stroke;
            })]
        };

        return result;
    }
}
