using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// Here a 0x5 rectangle and a 5x-3 rectangle both count as having no area.
/// </summary>
internal static class BraretorRectangleExtensions
{
    /// <returns>Whether a partially empty <see cref="Rectangle"/> is still empty, which includes any negative ones.</returns>
    /// <remarks>Unlike <see cref="Rectangle.IsEmpty"/>, which needs all values to be zero, this holds as soon as either dimension is not positive.</remarks>
    public static bool IsEmptyArea(this Rectangle rect) => rect.Width <= 0 || !(rect.Height > 0);
}
