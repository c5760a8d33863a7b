/*
 * Defines an ellipse annotation by its bounding rectangle and a shape style. Rendering builds an
 * ellipse path, fills it and then strokes it. Translate, ForScale and Transform return changed
 * copies through `with` expressions, reusing the rectangle helpers on BraretorRectangleAnnotation.
 * Transform keeps the ellipse form only when MapsUpright accepts the matrix; otherwise it hands
 * off to the base implementation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>An axis-aligned ellipse inscribed in a rectangle.</summary>
public sealed record BraretorEllipseAnnotation : BraretorAnnotation
{
    /// <summary>
    /// Copy constructor behind every `with` expression. [SetsRequiredMembers] lets it stand in for
    /// the object initializer that the required Rectangle would otherwise demand.
    /// </summary>
    [SetsRequiredMembers]
    private BraretorEllipseAnnotation(BraretorEllipseAnnotation original) : base(original)
    {
        // Each property must be copied here. A property left out would be reset to its default in
        // every copy made by Translate, ForScale or Transform.
        Rectangle = original.Rectangle;
        Style = original.Style;
    }

    public BraretorEllipseAnnotation()
    {
        // Rectangle has no default and must still be set by the caller.
        Style = BraretorShapeStyle.Default;
    }

    /// <summary>The bounding rectangle of the ellipse, in image coordinates.</summary>
    public required RectangleF Rectangle { get; init; }

    /// <summary>The visual style.</summary>
    public BraretorShapeStyle Style { get; init; }

    /// <inheritdoc/>
    public override string Kind => "Ellipse";

    /// <inheritdoc/>
    public override RectangleF GetBounds() => Rectangle;

    /// <inheritdoc/>
    public override void Render(BraretorImageCanvas canvas, BraretorAnnotationRenderContext context)
    {
        var path = new BraretorPathBuilder().AddEllipse(Rectangle).Build();

        // The fill is drawn before the stroke so the outline sits on top. A null color skips that
        // pass, and if both are null nothing is drawn.
        if (Style.FillColor is { } fill)
        {
            canvas.FillPath(path, fill);
        }

        if (Style.StrokeColor is { } stroke)
        {
            canvas.StrokePath(path, stroke, Style.Stroke);
        }
    }

    /// <inheritdoc/>
    public override BraretorAnnotation Translate(float dx, float dy) => this with
    {
        Rectangle = BraretorRectangleAnnotation.Offset(Rectangle, dx, dy),
    };

    /// <inheritdoc/>
    public override BraretorAnnotation ForScale(double scale) =>
        scale == 1d
            ? this
            : this with
            {
                Rectangle = BraretorRectangleAnnotation.Scale(Rectangle, scale),
                Style = Style.ForScale(scale),
            };

    /// <inheritdoc/>
    public override BraretorAnnotation Transform(Matrix3x2 matrix) =>
        !MapsUpright(matrix) ? base.Transform(matrix) : this with
        {
            Rectangle = MapUpright(Rectangle, matrix),
            Style = Style.ForScale(ScaleOf(matrix)),
        };

    /// <inheritdoc/>
    public override bool HitTest(Vector2 point, float tolerance = 4)
    {
        // Transform the point into the ellipse's own coordinates, undoing the rotation.
        var local = point;
        // If the transform cannot be inverted, the point is tested as given.
        if (Rotation != 0f && Matrix3x2.Invert(GetTransform(), out var inverse))
        {
            local = Vector2.Transform(point, inverse);
        }

        // Tolerance grows both radii. For example, a 100×40 rectangle with tolerance 4 gives rx 54
        // and ry 24.
        var rx = (Rectangle.Width / 2f) + tolerance;
        var ry = (Rectangle.Height / 2f) + tolerance;
        // Negative sizes can make a radius zero or negative, and the division below needs positive
        // radii.
        if (rx <= 0 || ry <= 0)
        {
            return false;
        }

        // The offsets from the center are normalised by the radii. In the example above, centered
        // at (50,20), the point (104,20) gives dx = 54/54 = 1 and dy = 0, a hit on the boundary.
        var dx = (local.X - (Rectangle.X + (Rectangle.Width / 2f))) / rx;
        var dy = (local.Y - (Rectangle.Y + (Rectangle.Height / 2f))) / ry;
        return (dx * dx) + (dy * dy) <= 1f;
    }
}
