/*
 * Defines an annotation that draws another image buffer stretched into a rectangle given in image
 * coordinates. Rendering skips a buffer that has been disposed. Transform keeps the rectangle form
 * only when the annotation has no rotation and the matrix is pure scale plus translation; any
 * other case goes to the base implementation. Translate and ForScale only move or scale the
 * rectangle.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Draws another <see cref="BraretorImageBuffer"/> scaled to a rectangle.
/// </summary>
public sealed record BraretorImageAnnotation : BraretorAnnotation
{
    /// <summary>
    /// Copy constructor used by `with`. It carries over both required properties.
    /// </summary>
    [SetsRequiredMembersAttribute]
    private BraretorImageAnnotation(BraretorImageAnnotation original) : base(original)
    {
        Image = original.Image;
        Rectangle = original.Rectangle;
    }

    /// <summary>
    /// This constructor sets no defaults: Image and Rectangle must both be set in the initializer.
    /// </summary>
    public BraretorImageAnnotation()
    {
    }

    /// <summary>The image to draw.</summary>
    public required BraretorImageBuffer Image { get; init; }

    /// <summary>Where to draw it, in image coordinates.</summary>
    public required RectangleF Rectangle { get; init; }

    /// <inheritdoc/>
    public override string Kind => "Image";

    /// <inheritdoc/>
    public override RectangleF GetBounds() => Rectangle;

    /// <inheritdoc/>
    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        // A disposed buffer draws nothing, but the annotation keeps its bounds and can still be
        // moved.
        if (Image.IsDisposed)
        {
            return;
        }

        canvas.DrawImage(Image, Rectangle);
    }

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
        Rotation != 0f || !BraretorAffineParts.IsScaleAndTranslation(matrix) ? base.Transform(matrix) : this with
        {
            Rectangle = MapUpright(Rectangle, matrix),
        };
}
