using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Draws shapes into a mask's coverage the way the pixel rasterizer draws them into an image.
/// </summary>
internal static class BraretorMaskRasterizer
{
    public static void Fill(
        BraretorMaskBuffer target,
        Rectangle window,
        BraretorVectorPath path,
        BraretorFillRule rule,
        float opacity = 1,
        bool erase = false)
    {
        // Opacity scales the most coverage a single fill can add; for example 0.5 caps it at
        // 127.5.
        var ceiling = float.Clamp(opacity, 0, 1) * 255;

        if (ceiling <= 0)
        {
            return;
        }

        BraretorRasterizer.Rasterize(path, window, rule, (y, x0, coverage) =>
        {
            var row = target.GetRow(y - window.Top).Slice(x0 - window.Left, coverage.Length);

            for (var i = 0; i < coverage.Length; i++)
            {
                var amount = coverage[i];

                // Very faint coverage from antialiasing is ignored, so the mask does not pick up
                // stray near-zero values.
                if (amount <= 0.0005f)
                {
                    continue;
                }

                var incoming = BraretorRgba32.ClampToByte(float.Min(amount, 1) * ceiling);

                //Erasing takes coverage away in proportion, painting keeps the larger of what is already in the
                //mask and what comes in.
                row[i] = erase
                    ? (byte)((row[i] * (255 - incoming) + 127) / 255)
                    : Math.Max(row[i], incoming);
            }
        });
    }

    /// <summary>
    /// The matrix that maps coordinates written in the units to the mask's pixels.
    /// </summary>
    public static Matrix3x2 ToPixels(BraretorMaskUnits units, Size size) =>
        units == BraretorMaskUnits.Relative
            ? Matrix3x2.CreateScale(size.Width, size.Height)
            : Matrix3x2.Identity;

    public static RectangleF Transform(RectangleF rect, Matrix3x2 m) => BraretorAffineParts.MapRectangle(rect, m);

    public static RectangleF BoundsOf(IEnumerable<Vector2> points)
    {
        var left = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;

        foreach (var point in points)
        {
            left = MathF.Min(left, point.X);
            top = MathF.Min(top, point.Y);
            right = MathF.Max(right, point.X);
            bottom = MathF.Max(bottom, point.Y);
        }

        // With no points, left is still greater than right, which gives an empty rectangle and not
        // an inverted one.
        return left > right ? RectangleF.Empty : RectangleF.FromLTRB(left, top, right, bottom);
    }
}
