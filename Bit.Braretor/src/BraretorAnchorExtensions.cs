using System.Drawing;

namespace Bit.Braretor;

public static class BraretorAnchorExtensions
{
    /// <returns><paramref name="content"/>'s rectangle when it sits in <paramref name="area"/> at <paramref name="anchor"/>.</returns>
    /// <remarks>
    /// When <paramref name="content"/> is not <paramref name="area"/>'s size, it may stick out on one or
    /// more sides.
    /// </remarks>
    public static Rectangle Place(this BraretorAnchor anchor, Size content, Rectangle area)
    {
        // Center, Top and Bottom all center horizontally. The integer division truncates toward
        // zero: a 15-wide content in a 10-wide area gets x -2, so it sticks out 2 left and 3
        // right.
        int x = anchor switch
        {
            BraretorAnchor.Left or BraretorAnchor.TopLeft or BraretorAnchor.BottomLeft => area.X,
            BraretorAnchor.Right or BraretorAnchor.TopRight or BraretorAnchor.BottomRight => area.Right - content.Width,
            _ => area.X + ((area.Width - content.Width) / 2),
        };
        // Center, Left and Right all center vertically, with the same truncation.
        int y = anchor switch
        {
            BraretorAnchor.Top or BraretorAnchor.TopLeft or BraretorAnchor.TopRight => area.Y,
            BraretorAnchor.Bottom or BraretorAnchor.BottomLeft or BraretorAnchor.BottomRight => area.Bottom - content.Height,
            _ => area.Y + ((area.Height - content.Height) / 2),
        };

        return new Rectangle(x, y, content.Width, content.Height);
    }

    /// <inheritdoc cref="Place(BraretorAnchor, Size, Rectangle)"/><param name="area">At the origin.</param>
    public static Rectangle Place(this BraretorAnchor anchor, Size content, Size area) => anchor.Place(content, new Rectangle(Point.Empty, area));
}
