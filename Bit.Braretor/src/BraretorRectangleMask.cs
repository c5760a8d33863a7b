using System;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// An axis-aligned rectangle, optionally with rounded corners, as a mask.
/// </summary>
/// <param name="Rectangle">The rectangle. In pixels under <see cref="BraretorMaskUnits.Pixel"/>, unit coordinates under <see cref="BraretorMaskUnits.Relative"/>.</param>
public sealed record BraretorRectangleMask(RectangleF Rectangle) : BraretorMask
{
    /// <summary>
    /// The radius of the corners' rounding, in the same space as <see cref="Rectangle"/>. Zero corners is a sharp rectangle.
    /// </summary>
    public float CornerRadius { get; init; }

    public override string Kind => "Rectangle";

    private protected override bool DrawsWindows => true;

    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var rect = BraretorMaskRasterizer.Transform(Rectangle, context.ToPixels);
        // A relative radius is a fraction of the shorter side, so a rounded relative rectangle keeps its corners on a resized image.
        var radius = Units == BraretorMaskUnits.Relative ? CornerRadius * Math.Min(context.Size.Width, context.Size.Height) : CornerRadius;
        var builder = new BraretorPathBuilder();
        var path = (radius > 0 ? builder.AddRoundedRectangle(rect, radius) : builder.AddRectangle(rect)).Build();
        // A rectangle is one simple contour, so the fill rule makes no difference.
        BraretorMaskRasterizer.Fill(target, context.Window, path, BraretorFillRule.NonZero);
    }

    public override RectangleF? GetCoverageBounds(Size size)
        => BraretorMaskRasterizer.Transform(Rectangle, BraretorMaskRasterizer.ToPixels(Units, size));

    /// <summary>
    /// The radius scales with the rectangle, so the corners keep their proportion.
    /// </summary>
    protected override BraretorMask ScaleGeometry(double scale)
        => this with { Rectangle = BraretorRectangleAnnotation.Scale(Rectangle, scale), CornerRadius = (float)(CornerRadius * scale) };

    protected override BraretorMask TransformGeometry(Matrix3x2 matrix)
    {
        // A matrix that keeps the axes leaves an axis-aligned rectangle, and the radius grows by
        // the matrix's scale.
        if (BraretorAffineParts.PreservesAxes(matrix))
        {
            return this with { Rectangle = BraretorAffineParts.MapRectangle(Rectangle, matrix), CornerRadius = CornerRadius * BraretorAffineParts.Of(matrix).Scale };
        }
        // Rotation or shear leaves it no longer axis-aligned, so the outline is rebuilt as a path,
        // transformed, and returned as a path mask.
        var builder = new BraretorPathBuilder();
        var path = (CornerRadius > 0 ? builder.AddRoundedRectangle(Rectangle, CornerRadius) : builder.AddRectangle(Rectangle)).Build();
        return Inherit(new BraretorPathMask(path.Transform(matrix)));
    }
}
