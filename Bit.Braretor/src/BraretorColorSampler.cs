using System;
using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// Reads a representative colour out of the image at a point — the backing
/// for the colour picker tool. A radius of zero reads the single pixel under
/// the point; a larger radius averages the surrounding square, premultiplied
/// so transparency does not drag the colour darker.
/// </summary>
public static class BraretorColorSampler
{
    public static BraretorRgba32 Sample(BraretorImageBuffer image, Point point, int radius = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentOutOfRangeException.ThrowIfNegative(radius);

        // A point just past an edge still yields that edge's pixel.
        var x = Math.Clamp(point.X, 0, image.Width - 1);
        var y = Math.Clamp(point.Y, 0, image.Height - 1);
        if (radius == 0)
        {
            return image[x, y];
        }

        // Right and bottom are exclusive, so radius 2 spans a 5 by 5 square, and Intersect trims
        // it at the image edges.
        var area = Rectangle.FromLTRB(x - radius, y - radius, x + radius + 1, y + radius + 1);
        area.Intersect(image.Bounds);

        double r = 0, g = 0, b = 0, a = 0;
        for (var row = area.Top; row < area.Bottom; row++)
        {
            var pixels = image.GetRow(row).Slice(area.Left, area.Width);
            foreach (var p in pixels)
            {
                r += p.R * (double)p.A;
                g += p.G * (double)p.A;
                b += p.B * (double)p.A;
                a += p.A;
            }
        }

        // When every sampled pixel is fully transparent there is no colour to weight, and r / a
        // would divide by zero.
        if (a <= 0)
        {
            return BraretorRgba32.Transparent;
        }

        // Colour is weighted by alpha, and alpha is a plain mean over the clipped area. Opaque red
        // beside a clear pixel gives red at alpha 127.5, rounded to 128.
        var count = area.Width * area.Height;
        return new BraretorRgba32(
            (byte)Math.Round(r / a),
            (byte)Math.Round(g / a),
            (byte)Math.Round(b / a),
            (byte)Math.Round(a / count));
    }
}
