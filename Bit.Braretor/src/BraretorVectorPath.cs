/*
 * Holds polyline contours with open/closed flags, reports their combined axis-aligned bounds and
 * produces transformed copies; Transform builds fresh arrays, so a copy shares no point or flag
 * storage with its source.
 */
using System.Drawing;
using System.Numerics;
namespace Bit.Braretor;

// =========================================================
//  BraretorVectorPath — structure vectorielle neutre
//
//  Une suite de contours de polyligne, chacun marqué ouvert
//  ou fermé.
// =========================================================
public sealed class BraretorVectorPath
{
    private readonly List<Vector2[]> _contours;
    /// <summary>
    /// Both collections are stored without copying, so later changes by the caller show through
    /// Contours and Closed.
    /// </summary>
    internal BraretorVectorPath(List<Vector2[]> contours, bool[] closed)
    {
        _contours = contours;
        Closed = closed;
    }
    public IReadOnlyList<Vector2[]> Contours => _contours;
    public IReadOnlyList<bool> Closed { get; }
    public bool IsEmpty => _contours.Count == 0;

    /// <summary>Axis-aligned bounds of all contour points.</summary>
    public RectangleF Bounds
    {
        get
        {
            // No contours means no point to measure, so the empty rectangle replaces the unset
            // min/max values.
            if (_contours.Count == 0) return RectangleF.Empty;
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            foreach (Vector2[] contour in _contours)
            foreach (Vector2 point in contour)
            {
                if (point.X < left) left = point.X;
                if (point.Y < top) top = point.Y;
                if (point.X > right) right = point.X;
                if (point.Y > bottom) bottom = point.Y;
            }
            // For points (2,5) and (-1,3): left -1, top 3, right 2, bottom 5, giving a 3 by 2
            // rectangle.
            return RectangleF.FromLTRB(left, top, right, bottom);
        }
    }

    /// <summary>
    /// Returns a copy of the path with every point transformed by
    /// <paramref name="matrix"/>.
    /// </summary>
    public BraretorVectorPath Transform(Matrix3x2 matrix)
    {
        List<Vector2[]> contours = new(_contours.Count);
        foreach (Vector2[] contour in _contours)
        {
            Vector2[] translated = new Vector2[contour.Length];
            for (int i = 0; i < contour.Length; i++) translated[i] = Vector2.Transform(contour[i], matrix);
            contours.Add(translated);
        }
        // The cast holds because the constructor takes a bool[].
        return new BraretorVectorPath(contours, (bool[])((bool[])Closed).Clone());
    }
}
