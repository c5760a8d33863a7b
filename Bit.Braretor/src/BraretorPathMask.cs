using System;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// An arbitrary vector path as a mask, filled under a fill rule.
/// </summary>
/// <param name="Path">The path. In pixels under <see cref="BraretorMaskUnits.Pixel"/>, unit coordinates under <see cref="BraretorMaskUnits.Relative"/>.</param>
public sealed record BraretorPathMask(BraretorVectorPath Path) : BraretorMask
{
    public BraretorVectorPath Path { get; init; } = Path ?? throw new ArgumentNullException(nameof(Path));

    /// <summary>
    /// How the path's insides are decided.
    /// </summary>
    public BraretorFillRule Rule { get; init; }

    public override string Kind => "Path";

    private protected override bool DrawsWindows => true;

    /// <summary>
    /// Only a relative path is mapped through ToPixels; a pixel path is filled exactly as stored.
    /// </summary>
    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
        => BraretorMaskRasterizer.Fill(target, context.Window, Units == BraretorMaskUnits.Relative ? Path.Transform(context.ToPixels) : Path, Rule);

    /// <summary>
    /// An empty path reports an empty rectangle rather than null, so there are always bounds to
    /// return.
    /// </summary>
    public override RectangleF? GetCoverageBounds(Size size)
        => Path.IsEmpty ? RectangleF.Empty : BraretorMaskRasterizer.Transform(Path.Bounds, BraretorMaskRasterizer.ToPixels(Units, size));

    protected override BraretorMask ScaleGeometry(double scale) => this with { Path = Path.Transform(Matrix3x2.CreateScale((float)scale)) };

    protected override BraretorMask TransformGeometry(Matrix3x2 matrix) => this with { Path = Path.Transform(matrix) };
}
