using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// An arbitrary polygon as a mask - the straight-edged everything-else of masking, lens shapes to
/// parallelograms.
/// </summary>
public sealed record BraretorPolygonMask : BraretorMask
{
    private readonly Vector2[] _points = [];

    /// <param name="points">The vertices, in order, which is implicitly closed back to the first.</param>
    public BraretorPolygonMask(IReadOnlyList<Vector2> points)
    {
        Points = points;
    }

    /// <summary>
    /// The vertices, in order, which is implicitly closed back to the first.
    /// </summary>
    public IReadOnlyList<Vector2> Points
    {
        get => _points;
        // ToArray copies, so later changes to the caller's list never reach the mask. A null list
        // throws, and the constructor goes through here too.
        init => _points = value?.ToArray() ?? throw new ArgumentNullException(nameof(Points));
    }

    /// <summary>
    /// How the polygon's insides are decided.
    /// </summary>
    public BraretorFillRule Rule { get; init; }

    public override string Kind => "Polygon";

    private protected override bool DrawsWindows => true;

    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        // Fewer than three vertices enclose no area, so nothing is drawn.
        if (_points.Length < 3)
        {
            return;
        }

        var matrix = context.ToPixels;
        var vertices = new List<Vector2>();
        vertices.AddRange(_points.Select(p => Vector2.Transform(p, matrix)));
        var path = new BraretorPathBuilder().AddPolygon(vertices, closed: true).Build();
        BraretorMaskRasterizer.Fill(target, context.Window, path, Rule);
    }

    public override RectangleF? GetCoverageBounds(Size size)
    {
        if (_points.Length < 3)
        {
            // Same threshold as rendering: an empty rectangle, not null.
            return new RectangleF();
        }

        return BraretorMaskRasterizer.Transform(BraretorMaskRasterizer.BoundsOf(_points), BraretorMaskRasterizer.ToPixels(Units, size));
    }

    protected override BraretorMask ScaleGeometry(double scale)
    {
        var scaled = new List<Vector2>();
        // Scales about the origin, not the polygon's center; (2, 4) at scale 0.5 becomes (1, 2).
        scaled.AddRange(_points.Select(p => p * (float)scale));
        return this with { Points = scaled };
    }

    protected override BraretorMask TransformGeometry(Matrix3x2 matrix)
    {
        var transformed = new List<Vector2>();
        transformed.AddRange(_points.Select(p => Vector2.Transform(p, matrix)));
        return this with { Points = transformed };
    }
}
