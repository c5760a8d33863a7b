using System;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A radial gradient as a mask: selection that fades with distance from a center, circular or
/// elliptical, rotatable, with a <see cref="Hardness"/> knob from a hard edge to a feathered one.
/// </summary>
/// <param name="Center">The center, in pixels.</param>
/// <param name="RadiusX">The horizontal reach before the edge, before <see cref="Rotation"/>, in pixels.</param>
/// <param name="RadiusY">The vertical reach before the edge, before <see cref="Rotation"/>, in pixels.</param>
public sealed record BraretorRadialGradientMask(Vector2 Center, float RadiusX, float RadiusY) : BraretorMask
{
    private readonly float hardness = 0.5f;

    /// <summary>
    /// The fraction of the radius that is fully selected before the fade begins, from 0 to 1; half by default.
    /// </summary>
    public float Hardness
    {
        get => hardness;
        // NaN becomes 0, then the value is clamped: 1.5 gives 1, -0.2 gives 0.
        init => hardness = Math.Clamp(float.IsNaN(value) ? 0 : value, 0, 1);
    }

    /// <summary>
    /// Clockwise, in degrees, of the ellipse's own axes, from the mask's.
    /// </summary>
    public float Rotation { get; init; }

    public override string Kind => "Radial gradient";

    private protected override bool DrawsWindows => true;

    /// <summary>
    /// Only M11 and M22 are read, so any rotation or shear in the matrix is ignored. Abs keeps a
    /// mirrored axis's radius positive.
    /// </summary>
    private (Vector2 Center, float RadiusX, float RadiusY) InPixels(Matrix3x2 m)
        => (Vector2.Transform(Center, m), MathF.Abs(RadiusX * m.M11), MathF.Abs(RadiusY * m.M22));

    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var (center, rx, ry) = InPixels(context.ToPixels);
        if (!(rx > 0.001f && ry > 0.001f))
        {
            // A gradient so small it's nothing is nothing, rather than a hard center pixel.
            return;
        }
        // Negated to turn pixel offsets back into the ellipse's unrotated axes.
        var radians = -Rotation * MathF.PI / 180f;
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        var inner = Hardness;
        var fade = 1f - inner;
        var size = context.Size;
        // This class always returns a value, so the ! holds. The box is clamped to the image and
        // then to the window, so only pixels that can change are visited.
        var bounds = GetCoverageBounds(size)!.Value;
        var area = Rectangle.FromLTRB((int)MathF.Floor(Math.Max(bounds.Left, 0)), (int)MathF.Floor(Math.Max(bounds.Top, 0)), (int)MathF.Ceiling(Math.Min(bounds.Right, size.Width)), (int)MathF.Ceiling(Math.Min(bounds.Bottom, size.Height)));
        var window = context.Window;
        area.Intersect(window);
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }
        BraretorParallelRows.For(context.Operation, area.Top, area.Bottom, area.Width, (first, last, band) =>
        {
            for (var y = first; y < last; y++)
            {
                // Checks for cancellation on each band's first row and every 64th row after it.
                if ((y - first & 63) == 0)
                {
                    band.ThrowIfCancellationRequested();
                }
                var row = target.GetRow(y - window.Top);
                var dy = y + 0.5f - center.Y;
                for (var x = area.Left; x < area.Right; x++)
                {
                    var dx = x + 0.5f - center.X;
                    // Into the ellipse's own axes, which squash a circle into an ellipse along them.
                    var lx = (dx * cos - dy * sin) / rx;
                    var ly = (dx * sin + dy * cos) / ry;
                    var t = MathF.Sqrt(lx * lx + ly * ly);
                    // Outside pixels are skipped, keeping whatever the buffer already holds.
                    if (t >= 1) { continue; }
                    // At hardness 1 the fade is 0, and this branch avoids dividing by it.
                    if (t <= inner || fade <= 0)
                    {
                        row[x - window.Left] = 255;
                        continue;
                    }
                    // 1 at the inner edge, 0 at the outer, run through a smoothstep so the falloff has no
                    // knee.
                    var v = (1 - t) / fade;
                    row[x - window.Left] = BraretorRgba32.ClampToByte(v * v * (3 - 2 * v) * 255);
                }
            }
        });
    }

    public override RectangleF? GetCoverageBounds(Size size)
    {
        var (center, rx, ry) = InPixels(BraretorMaskRasterizer.ToPixels(Units, size));
        var radians = Rotation * MathF.PI / 180f;
        var cos = MathF.Abs(MathF.Cos(radians));
        var sin = MathF.Abs(MathF.Sin(radians));
        // The box of the rotated axes' extents contains the ellipse. With rx 10 and ry 4 at 90
        // degrees, the reach is 4 across and 10 down. The angle's sign cancels under Abs.
        var reachX = rx * cos + ry * sin;
        var reachY = rx * sin + ry * cos;
        // One pixel of margin on every side.
        return RectangleF.FromLTRB(center.X - reachX - 1, center.Y - reachY - 1, center.X + reachX + 1, center.Y + reachY + 1);
    }

    protected override BraretorMask ScaleGeometry(double scale)
        => this with { Center = Center * (float)scale, RadiusX = (float)(RadiusX * scale), RadiusY = (float)(RadiusY * scale) };

    protected override BraretorMask TransformGeometry(Matrix3x2 matrix)
    {
        var parts = BraretorAffineParts.Of(matrix);
        // Both axes grow by the matrix's scale, and the angle turns with the axes, backwards when mirrored.
        return this with
        {
            Center = Vector2.Transform(Center, matrix),
            RadiusX = RadiusX * parts.Scale,
            RadiusY = RadiusY * parts.Scale,
            Rotation = BraretorAffineParts.Normalize(parts.Mirrored ? parts.Angle - Rotation : Rotation + parts.Angle)
        };
    }
}
