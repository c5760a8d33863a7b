/*
 * Defines a highlight annotation: a rectangle filled with one color over the image, drawn with a
 * single FillRectangle call. Translate, ForScale and Transform change only the rectangle. Color is
 * never scaled, and ForScale returns the same instance when the scale is exactly 1.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>A translucent rectangle laid over the image.</summary>
public sealed record BraretorHighlightAnnotation : BraretorAnnotation
{
    /// <summary>
    /// Copy constructor used by `with`. It must copy both properties, or copies lose them.
    /// </summary>
    [SetsRequiredMembersAttribute]
    private BraretorHighlightAnnotation(BraretorHighlightAnnotation original) : base(original)
    {
        Rectangle = original.Rectangle;
        Color = original.Color;
    }

    public BraretorHighlightAnnotation()
    {
        // This default is used only when the caller sets no Color. The last component, 110 of 255,
        // makes it partly see-through.
        Color = new BraretorRgba32(255, 235, 59, 110);
    }

    /// <summary>The highlighted rectangle, in image coordinates.</summary>
    public required RectangleF Rectangle { get; init; }

    /// <summary>The highlight color, normally translucent.</summary>
    public BraretorRgba32 Color { get; init; }

    /// <inheritdoc/>
    public override string Kind => "Highlight";

    /// <inheritdoc/>
    public override RectangleF GetBounds() => Rectangle;

    /// <inheritdoc/>
    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context) =>
        canvas.FillRectangle(Rectangle, Color);

    /// <inheritdoc/>
    public override BraretorAnnotation Translate(float dx, float dy) => this with
    {
        Rectangle = BraretorRectangleAnnotation.Offset(Rectangle, dx, dy),
    };

    /// <inheritdoc/>
    public override BraretorAnnotation ForScale(double scale) =>
        scale == 1d ? this : this with { Rectangle = BraretorRectangleAnnotation.Scale(Rectangle, scale) };

    /// <inheritdoc/>
    public override BraretorAnnotation Transform(Matrix3x2 matrix) =>
        !MapsUpright(matrix) ? base.Transform(matrix) : this with
        {
            Rectangle = MapUpright(Rectangle, matrix),
        };
}
