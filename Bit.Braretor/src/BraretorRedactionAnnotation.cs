/*
 * An annotation that hides a document rectangle. Solid mode paints an opaque box through the
 * canvas. The blur and pixelate modes transform the rectangle's corners by the canvas transform
 * and take their pixel bounds clipped to the buffer. They then change those buffer pixels
 * directly, with Strength multiplied by the transform's scale.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Hides what lies under a rectangle: a solid box, coarse pixels or a strong blur.</summary>
public sealed record BraretorRedactionAnnotation : BraretorAnnotation
{
    public required RectangleF Rectangle { get; init; }

    public BraretorRedactionMode Mode { get; init; } = BraretorRedactionMode.Solid;

    /// <summary>The box colour in solid mode.</summary>
    public BraretorRgba32 Color { get; init; } = BraretorRgba32.Black;

    /// <summary>The pixel block size or blur radius, in document pixels.</summary>
    public float Strength { get; init; } = 12F;

    public override string Kind => "Redaction";

    public override RectangleF GetBounds() => Rectangle;

    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        if (Mode == BraretorRedactionMode.Solid)
        {
            // Alpha is forced to 255 so that nothing under the box shows through.
            canvas.FillRectangle(Rectangle, Color.WithAlpha(255));
            return;
        }

        // Pixel modes work on the canvas pixels under the (possibly rotated) rectangle's bounds.
        var corners = new[]
        {
            new Vector2(Rectangle.Left, Rectangle.Top), new Vector2(Rectangle.Right, Rectangle.Top),
            new Vector2(Rectangle.Right, Rectangle.Bottom), new Vector2(Rectangle.Left, Rectangle.Bottom),
        }.Select(p => Vector2.Transform(p, canvas.Transform));
        var bounds = BraretorMaskRasterizer.BoundsOf(corners);
        // Floor and ceiling round outward, so partly covered pixels are included.
        var area = System.Drawing.Rectangle.FromLTRB((int)MathF.Floor(bounds.Left), (int)MathF.Floor(bounds.Top), (int)MathF.Ceiling(bounds.Right), (int)MathF.Ceiling(bounds.Bottom));
        area.Intersect(canvas.Buffer.Bounds);
        if (area.IsEmptyArea()) return;
        // The scaled strength is kept at 1 pixel or more.
        var strength = Math.Max(1F, Strength * ScaleOf(canvas.Transform));
        var buffer = canvas.Buffer;
        if (Mode == BraretorRedactionMode.Blur)
        {
            BraretorBoxBlur.GaussianInPlace(buffer, area, strength, context.Operation);
            return;
        }

        // Blocks are at least 2 pixels and tile from the area's top-left corner; the last column
        // and row of cells are clipped to the area and may be smaller.
        var block = Math.Max(2, (int)MathF.Round(strength));
        for (var top = area.Top; top < area.Bottom; top += block)
        {
            for (var left = area.Left; left < area.Right; left += block)
            {
                var cell = System.Drawing.Rectangle.FromLTRB(left, top, Math.Min(left + block, area.Right), Math.Min(top + block, area.Bottom));
                long r = 0, g = 0, b = 0, a = 0;
                for (var y = cell.Top; y < cell.Bottom; y++)
                {
                    foreach (var p in buffer.GetRow(y).Slice(cell.Left, cell.Width))
                    {
                        // Colour is weighted by alpha so transparent pixels add no colour, while
                        // alpha is averaged over the whole cell. An opaque red pixel and a
                        // transparent one therefore give red at alpha 255 / 2 = 127.
                        r += p.R * p.A;
                        g += p.G * p.A;
                        b += p.B * p.A;
                        a += p.A;
                    }
                }

                var count = cell.Width * cell.Height;
                // A cell with no alpha at all becomes the zero value, which also avoids dividing
                // by zero.
                var average = a == 0 ? default : new BraretorRgba32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / count));
                for (var y = cell.Top; y < cell.Bottom; y++) buffer.GetRow(y).Slice(cell.Left, cell.Width).Fill(average);
            }
        }
    }

    public override BraretorAnnotation Translate(float dx, float dy) =>
        this with { Rectangle = BraretorRectangleAnnotation.Offset(Rectangle, dx, dy) };

    /// <summary>
    /// Strength scales with the rectangle so the effect stays in proportion.
    /// </summary>
    public override BraretorAnnotation ForScale(double scale) => scale == 1d ? this : this with
    {
        Rectangle = BraretorRectangleAnnotation.Scale(Rectangle, scale),
        Strength = (float)(Strength * scale),
    };

    public override BraretorAnnotation Transform(Matrix3x2 matrix)
    {
        // Only transforms that keep the rectangle axis-aligned are handled here; all others go to
        // the base implementation.
        if (!MapsUpright(matrix)) return base.Transform(matrix);
        return this with { Rectangle = MapUpright(Rectangle, matrix), Strength = Strength * ScaleOf(matrix) };
    }
}
