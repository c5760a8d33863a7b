using System.Drawing;
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Vector-tool drag state collected by browser pointer events.
/// </summary>
public sealed class BraretorToolDrag
{
    private bool _altKey;

    /// <summary>
    /// Gets or sets the drag start point in image coordinates.
    /// </summary>
    public required Vector2 Start { get; set; }

    /// <summary>
    /// Gets or sets the current drag point in image coordinates.
    /// </summary>
    public Vector2 Current { get; set; }

    /// <summary>
    /// Gets or sets whether shift (ortho-lock) is held during the drag.
    /// </summary>
    public bool ShiftKey { get; set; }

    /// <summary>
    /// Sets whether alt (center-scaling) is held during the drag.
    /// </summary>
    public bool AltKey
    {
        set => _altKey = value;
    }

    /// <summary>
    /// Gets the normalized drag rectangle.
    /// </summary>
    public RectangleF Rectangle
    {
        get
        {
            // Taking the minimum corner and absolute sizes keeps the width and height non-negative
            // whichever way the drag goes.
            float minX = MathF.Min(Start.X, Current.X), minY = MathF.Min(Start.Y, Current.Y);
            float width = MathF.Abs(Current.X - Start.X), height = MathF.Abs(Current.Y - Start.Y);
            if (ShiftKey)
            {
                // Shift grows the shorter side to match the longer one: a drag of 30 by 10 becomes
                // a 30 by 30 square.
                float side = MathF.Max(width, height);
                // When dragging left or up, the square is anchored at Start and extends back
                // toward the pointer, so Start stays at its corner.
                if (Current.X < Start.X)
                {
                    minX = Start.X - side;
                }

                if (Current.Y < Start.Y)
                {
                    minY = Start.Y - side;
                }

                width = height = side;
            }

            return new RectangleF(minX, minY, width, height);
        }
    }

    /// <summary>
    /// Gets the drag end point, optionally locked to 15° increments when Shift is held.
    /// </summary>
    public Vector2 ConstrainedEnd
    {
        get
        {
            if (!ShiftKey)
            {
                return Current;
            }

            var delta = Current - Start;
            // Below this length the angle of a zero-length delta is meaningless, so the raw point
            // is returned unsnapped.
            if (delta.LengthSquared() < 1e-6f)
            {
                return Current;
            }

            float angle = MathF.Atan2(delta.Y, delta.X);
            // PI/12 is 15 degrees, so there are 24 snap directions around the circle.
            const float quarter = MathF.PI / 12f;
            // Rounds to the nearest step: a 40-degree drag snaps to 45 and a 37-degree drag snaps
            // to 30.
            float snapped = MathF.Round(angle / quarter) * quarter;
            float length = delta.Length();
            // The drag length is kept, so only the direction changes and the end point may move
            // off the pointer.
            return Start + new Vector2(MathF.Cos(snapped), MathF.Sin(snapped)) * length;
        }
    }

    /// <summary>
    /// Gets the accumulated freehand points.
    /// </summary>
    public List<Vector2> Points { get; } = [];

    /// <summary>
    /// Gets the pressure values parallel to <see cref="Points"/> (0 when unavailable).
    /// </summary>
    public List<float> Pressures { get; } = [];
}
