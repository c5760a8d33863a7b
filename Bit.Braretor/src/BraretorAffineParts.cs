using System;
using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>The scale, angle and mirroring of a matrix.</summary>
/// <param name="Scale"><c>1</c> for no change.</param>
/// <param name="Angle">In degrees, in <c>(-180, 180]</c>: the direction the x axis is turned to, or its opposite when <see cref="Mirrored"/>.</param>
/// <param name="Mirrored">A reflection is part of the transform (a negative determinant).</param>
internal readonly record struct BraretorAffineParts(float Scale, float Angle, bool Mirrored)
{
    /// <summary>Splits <paramref name="m"/> into its parts; <see cref="Scale"/> is the square root of its determinant's size.</summary>
    public static BraretorAffineParts Of(Matrix3x2 m)
    {
        // The sign of the determinant shows whether there is a reflection, and its size is the
        // area scale. For scales 2 and 8 on the two axes it is 16, so Scale is 4.
        float determinant = (m.M11 * m.M22) - (m.M12 * m.M21);
        bool mirrored = determinant < 0;
        // With a reflection the x axis points the opposite way. Negating both entries measures
        // that opposite, so a plain mirror across the y axis gives 0 rather than 180.
        float radians = mirrored ? MathF.Atan2(-m.M12, -m.M11) : MathF.Atan2(m.M12, m.M11);
        return new BraretorAffineParts(MathF.Sqrt(MathF.Abs(determinant)), radians * 180f / MathF.PI, mirrored);
    }

    /// <returns>
    /// <paramref name="rotation"/> plus <see cref="Angle"/>; when <see cref="Mirrored"/>, <see cref="Angle"/> minus
    /// <paramref name="rotation"/>, turned by 180° when it is more than 90° either way. Always in <c>(-180, 180]</c>.
    /// </returns>
    public float RotationOf(float rotation)
    {
        if (!Mirrored)
            return Normalize(rotation + Angle);

        // With a reflection the rotation turns the other way, so it is subtracted. Results beyond
        // ±90 are turned by 180, e.g. 135 becomes -45.
        float unmirrored = Normalize(Angle - rotation);
        return MathF.Abs(unmirrored) > 90f ? Normalize(unmirrored + 180f) : unmirrored;
    }

    /// <returns><paramref name="degrees"/> taken into <c>(-180, 180]</c>, rounded to three decimals.</returns>
    public static float Normalize(float degrees)
    {
        // C#'s % keeps the dividend's sign, so d lies in (-360, 360) and one correction is enough,
        // e.g. -190 becomes 170.
        float d = degrees % 360f;
        if (d > 180f)
            d -= 360f;
        else if (d <= -180f)
            d += 360f;

        return MathF.Round(d, 3);
    }

    /// <summary>Whether <paramref name="m"/> maps the axes onto the axes, either unswapped or swapped.</summary>
    public static bool PreservesAxes(Matrix3x2 m) => (MathF.Abs(m.M12) < 1e-5f && MathF.Abs(m.M21) < 1e-5f) || (MathF.Abs(m.M11) < 1e-5f && MathF.Abs(m.M22) < 1e-5f);

    /// <summary>Whether <paramref name="m"/> is only a positive scale along each axis and a translation.</summary>
    public static bool IsScaleAndTranslation(Matrix3x2 m) => MathF.Abs(m.M12) < 1e-5f && MathF.Abs(m.M21) < 1e-5f && m.M11 > 0 && m.M22 > 0;

    /// <summary>The bounds of <paramref name="rectangle"/>'s top-left and bottom-right corners under <paramref name="m"/>.</summary>
    public static RectangleF MapRectangle(RectangleF rectangle, Matrix3x2 m)
    {
        // When m preserves axes, these two corners map to opposite corners of the result, so their
        // min and max span it.
        var p = Vector2.Transform(new Vector2(rectangle.Left, rectangle.Top), m);
        var q = Vector2.Transform(new Vector2(rectangle.Right, rectangle.Bottom), m);
        return RectangleF.FromLTRB(MathF.Min(p.X, q.X), MathF.Min(p.Y, q.Y), MathF.Max(p.X, q.X), MathF.Max(p.Y, q.Y));
    }

    /// <summary>The upright bounds of <paramref name="rectangle"/> under <paramref name="m"/>, for any matrix.</summary>
    public static RectangleF MapBounds(RectangleF rectangle, Matrix3x2 m)
    {
        if (PreservesAxes(m)) return MapRectangle(rectangle, m);
        // A rotated rectangle: bound all four corners.
        var corners = new[] { new Vector2(rectangle.Left, rectangle.Top), new Vector2(rectangle.Right, rectangle.Top), new Vector2(rectangle.Right, rectangle.Bottom), new Vector2(rectangle.Left, rectangle.Bottom) }
            .Select(p => Vector2.Transform(p, m));
        return BraretorMaskRasterizer.BoundsOf(corners);
    }
}
