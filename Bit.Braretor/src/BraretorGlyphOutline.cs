using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// A glyph's outline in design units, y pointing up, as the glyf table stores it: closed contours of
/// on-curve points and quadratic off-curve control points.
/// </summary>
public sealed class BraretorGlyphOutline
{
    public static BraretorGlyphOutline Empty { get; } = new([], [], []);

    internal BraretorGlyphOutline(Vector2[] points, bool[] onCurve, int[] contourEnds)
    {
        Points = points;
        OnCurve = onCurve;
        ContourEnds = contourEnds;
    }

    public IReadOnlyList<Vector2> Points { get; }

    public IReadOnlyList<bool> OnCurve { get; }

    /// <summary>The index of each contour's last point.</summary>
    public IReadOnlyList<int> ContourEnds { get; }

    public bool IsEmpty => ContourEnds.Count == 0;

    /// <summary>Adds the contours to <paramref name="builder"/>, each point mapped through <paramref name="transform"/>.</summary>
    public void AddTo(BraretorPathBuilder builder, Matrix3x2 transform)
    {
        var start = 0;
        foreach (var end in ContourEnds)
        {
            var count = end - start + 1;
            if (count >= 2)
            {
                Vector2 At(int i) => Vector2.Transform(Points[start + (i % count)], transform);
                bool On(int i) => OnCurve[start + (i % count)];

                // Start on an on-curve point; a contour of only control points starts midway between two.
                var first = 0;
                while (first < count && !On(first)) first++;
                var begin = first < count ? At(first) : (At(0) + At(1)) / 2;
                if (first == count) first = 0;
                builder.MoveTo(begin);
                Vector2? control = null;
                for (var k = 1; k <= count; k++)
                {
                    var point = At(first + k);
                    if (On(first + k))
                    {
                        if (control is { } c) builder.QuadraticTo(c, point);
                        else builder.LineTo(point);
                        control = null;
                    }
                    else
                    {
                        // Two control points in a row imply an on-curve point halfway between them.
                        if (control is { } c) builder.QuadraticTo(c, (c + point) / 2);
                        control = point;
                    }
                }

                if (control is { } last) builder.QuadraticTo(last, begin);
                builder.Close();
            }

            start = end + 1;
        }
    }
}
