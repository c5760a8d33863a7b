using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// The eight EXIF orientations as the dihedral group of the square: each is a rotation
/// (0, 90, 180 or 270° clockwise) optionally preceded by a horizontal mirror.
/// </summary>
public static class BraretorOrientationMath
{
    // Index: orientation 1..8. Value: (mirror first, quarter turns clockwise) that display the stored image.
    private static readonly (bool Mirror, int Turns)[] Parts =
    [
        (false, 0), // undefined = normal
        (false, 0), // 1 normal
        (true, 0),  // 2 flip horizontal
        (false, 2), // 3 rotate 180
        (true, 2),  // 4 flip vertical = mirror then 180
        (true, 3),  // 5 transpose = mirror then 270
        (false, 1), // 6 rotate 90
        (true, 1),  // 7 transverse = mirror then 90
        (false, 3), // 8 rotate 270
    ];

    private static (bool Mirror, int Turns) Split(BraretorOrientation orientation) =>
        (int)orientation is >= 0 and <= 8 ? Parts[(int)orientation] : (false, 0);

    private static BraretorOrientation Join(bool mirror, int turns)
    {
        turns &= 3;
        for (var i = 1; i <= 8; i++)
        {
            if (Parts[i].Mirror == mirror && Parts[i].Turns == turns)
            {
                return (BraretorOrientation)i;
            }
        }

        return BraretorOrientation.Normal;
    }

    /// <summary>True when the orientation turns the image a quarter, exchanging width and height.</summary>
    public static bool SwapsDimensions(BraretorOrientation orientation) => (Split(orientation).Turns & 1) == 1;

    /// <summary>The size of the image after the orientation is applied.</summary>
    public static Size Transform(BraretorOrientation orientation, Size size) =>
        SwapsDimensions(orientation) ? new Size(size.Height, size.Width) : size;

    /// <summary>The orientation that applies <paramref name="first"/> and then <paramref name="second"/>.</summary>
    public static BraretorOrientation Then(BraretorOrientation first, BraretorOrientation second)
    {
        var (m1, t1) = Split(first);
        var (m2, t2) = Split(second);
        // A mirror after a rotation equals the opposite rotation after the mirror: R(t)·M = M·R(-t).
        return m2 ? Join(!m1, -t1 + t2) : Join(m1, t1 + t2);
    }

    /// <summary>The orientation that undoes <paramref name="orientation"/>.</summary>
    public static BraretorOrientation Inverse(BraretorOrientation orientation)
    {
        var (m, t) = Split(orientation);
        return m ? Join(true, t) : Join(false, -t);
    }

    /// <summary>The orientation of a clockwise rotation by a multiple of 90 degrees.</summary>
    public static BraretorOrientation FromRotation(int degrees) => Join(false, (((degrees / 90) % 4) + 4) % 4);

    /// <summary>The continuous map (pixel edges, not centres) from the stored to the oriented image.</summary>
    public static System.Numerics.Matrix3x2 GetTransform(BraretorOrientation orientation, Size size)
    {
        var (mirror, turns) = Split(orientation);
        var matrix = System.Numerics.Matrix3x2.Identity;
        float width = size.Width, height = size.Height;
        if (mirror)
        {
            matrix *= new System.Numerics.Matrix3x2(-1, 0, 0, 1, width, 0);
        }

        for (var i = 0; i < turns; i++)
        {
            // A quarter turn clockwise: x' = h - y, y' = x.
            matrix *= new System.Numerics.Matrix3x2(0, 1, -1, 0, height, 0);
            (width, height) = (height, width);
        }

        return matrix;
    }

    /// <summary>Where the pixel (x, y) of a width × height image lands after the orientation.</summary>
    public static Point MapPoint(BraretorOrientation orientation, int x, int y, int width, int height)
    {
        var (mirror, turns) = Split(orientation);
        if (mirror)
        {
            x = width - 1 - x;
        }

        for (var i = 0; i < turns; i++)
        {
            // One quarter turn clockwise: (x, y) -> (h - 1 - y, x), and the dimensions swap.
            (x, y) = (height - 1 - y, x);
            (width, height) = (height, width);
        }

        return new Point(x, y);
    }
}
