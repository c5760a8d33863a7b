using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A 3x3 projective transform stored as its meaningful eight parameters (the ninth is fixed to 1).
/// </summary>
public readonly struct BraretorHomography
{
    /// <summary>
    /// Row-major coefficients: x' = (a·x + b·y + c) / w and y' = (d·x + e·y + f) / w, where w = g·x
    /// + h·y + 1.
    /// </summary>
    private readonly float _a, _b, _c, _d, _e, _f, _g, _h;

    private BraretorHomography(float a, float b, float c, float d, float e, float f, float g, float h)
    {
        _a = a;
        _b = b;
        _c = c;
        _d = d;
        _e = e;
        _f = f;
        _g = g;
        _h = h;
    }

    /// <summary>Maps a point through the projective transform.</summary>
    public Vector2 Transform(Vector2 p)
    {
        float w = (_g * p.X) + (_h * p.Y) + 1f;
        // A w near zero sends the point towards infinity. Any magnitude below 1e-9 is replaced by
        // +1e-9, so points near that line give huge but finite results.
        if (MathF.Abs(w) < 1e-9f)
        {
            w = 1e-9f;
        }

        return new Vector2(((_a * p.X) + (_b * p.Y) + _c) / w, ((_d * p.X) + (_e * p.Y) + _f) / w);
    }

    /// <summary>
    /// Solve for the 3x3 projective transform mapping <paramref name="from"/> onto
    /// <paramref name="to"/> (four point correspondences) using the standard 8x8 DLT
    /// equations with Gaussian elimination (h33 normalised to 1).
    /// </summary>
    /// <exception cref="ArgumentException">The corresponding points are degenerate (collinear).</exception>
    public static BraretorHomography Compute(IReadOnlyList<PointF> from, IReadOnlyList<PointF> to)
    {
        // Each correspondence yields two equations. Column 8 holds the right-hand side. Only the
        // first four points of each list are read.
        var a = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = from[i].X;
            double y = from[i].Y;
            double u = to[i].X;
            double v = to[i].Y;
            // This is u = (a·x + b·y + c) / (g·x + h·y + 1) multiplied out and rearranged: a·x +
            // b·y + c − u·g·x − u·h·y = u.
            a[i * 2, 0] = x;
            a[i * 2, 1] = y;
            a[i * 2, 2] = 1;
            a[i * 2, 6] = -u * x;
            a[i * 2, 7] = -u * y;
            a[i * 2, 8] = u;
            a[(i * 2) + 1, 3] = x;
            a[(i * 2) + 1, 4] = y;
            a[(i * 2) + 1, 5] = 1;
            a[(i * 2) + 1, 6] = -v * x;
            a[(i * 2) + 1, 7] = -v * y;
            a[(i * 2) + 1, 8] = v;
        }

        // Gauss-Jordan elimination clears every other row, not only the rows below, so the matrix
        // ends up diagonal.
        for (int i = 0; i < 8; i++)
        {
            // Partial pivoting.
            int pivot = i;
            for (int r = i + 1; r < 8; r++)
            {
                if (Math.Abs(a[r, i]) > Math.Abs(a[pivot, i]))
                {
                    pivot = r;
                }
            }

            // A near-zero best pivot means the system is singular, for example when three of the
            // points are collinear.
            if (Math.Abs(a[pivot, i]) < 1e-12)
            {
                throw new ArgumentException("The corner points are degenerate (collinear).");
            }

            if (pivot != i)
            {
                for (int c = 0; c < 9; c++)
                {
                    (a[i, c], a[pivot, c]) = (a[pivot, c], a[i, c]);
                }
            }

            for (int r = 0; r < 8; r++)
            {
                if (r == i)
                {
                    continue;
                }

                double f = a[r, i] / a[i, i];
                if (f == 0)
                {
                    continue;
                }

                // Columns before i are already zero in row i, so they are skipped.
                for (int c = i; c < 9; c++)
                {
                    a[r, c] -= f * a[i, c];
                }
            }
        }

        var h = new float[8];
        for (int i = 0; i < 8; i++)
        {
            // Rows are never normalised, so each unknown is the right-hand side divided by its
            // diagonal entry.
            h[i] = (float)(a[i, 8] / a[i, i]);
        }

        return new BraretorHomography(h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7]);
    }
}
