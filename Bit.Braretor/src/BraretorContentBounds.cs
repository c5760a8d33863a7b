using System;
using System.Buffers;
using System.Drawing;
using System.Runtime.Intrinsics;
using System.Threading;

namespace Bit.Braretor;

/// <summary>
/// Finds the smallest rectangle enclosing the content of an image —
/// the shared measurement underneath trimming, selection from opaque
/// regions, and shrink-to-content.
/// </summary>
public static class BraretorContentBounds
{
    /// <summary>
    /// Returns the content rectangle, or <c>null</c> when every pixel is
    /// background. Background rows are first trimmed from the top and the
    /// bottom; each remaining row is then searched only outside the left and
    /// right edges found so far.
    /// </summary>
    public static Rectangle? Find(
        BraretorImageBuffer image,
        BraretorTrimOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        options ??= BraretorTrimOptions.Default;

        // Tolerance is a 0..1 fraction scaled to byte steps, so 0.1 becomes 26.
        var tolerance = (int)MathF.Round(options.Tolerance * 255f);
        var transparent = options.Mode switch
        {
            BraretorTrimMode.Transparent => true,
            BraretorTrimMode.Color => false,
            _ => HasTransparentCorner(image, tolerance),
        };

        // Transparency has no colour to match, and every corner might be
        // transparent, so averaging them would invent a background colour that
        // belongs to none of them.
        var color = transparent ? default : options.Color ?? image.GetRow(0)[0];
        // In transparent mode the colour is all zero and R, G, B get tolerance 255, so only alpha
        // decides: a pixel is background when its alpha is at or below the tolerance. Colour mode
        // applies one tolerance to all four channels.
        var background = new Background(
            color,
            transparent ? new BraretorRgba32(255, 255, 255, (byte)tolerance) : new BraretorRgba32((byte)tolerance, (byte)tolerance, (byte)tolerance, (byte)tolerance));

        var width = image.Width;
        var height = image.Height;

        // Skip background rows from the top down to the first row with content.
        var top = 0;
        for (; top < height; top++)
        {
            if (background.FirstContent(image.GetRow(top)) >= 0)
            {
                break;
            }

            if ((top & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        if (top == height)
        {
            return null;
        }

        var bottom = height - 1;
        // The scan stops at top, which is known to hold content, so bottom never drops below top.
        for (; bottom > top; bottom--)
        {
            if (background.FirstContent(image.GetRow(bottom)) >= 0)
            {
                break;
            }

            if ((bottom & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        // Only the parts of each row outside the current left/right edges are
        // inspected. Content between them cannot move the outer rectangle.
        var left = width;
        var right = -1;
        for (var y = top; y <= bottom; y++)
        {
            if ((y - top & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var pixels = image.GetRow(y);
            // The slice starts at column 0, so a hit is already an absolute column and always lies
            // left of the old edge.
            var found = background.FirstContent(pixels[..left]);
            if (found >= 0)
            {
                left = found;
            }

            // The slice starts after right, so its index is shifted back. With right at 9, a hit
            // at 3 means column 13.
            found = background.LastContent(pixels[(right + 1)..]);
            if (found >= 0)
            {
                right += 1 + found;
            }
        }

        // FromLTRB takes exclusive right and bottom edges, hence the + 1.
        var content = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        // Padding may push past the image, and Intersect clips it back.
        content.Inflate(options.Padding, options.Padding);
        content.Intersect(image.Bounds);
        return content;
    }

    /// <summary>
    /// One corner at or below the alpha tolerance is enough to choose transparent trimming.
    /// </summary>
    private static bool HasTransparentCorner(BraretorImageBuffer image, int tolerance)
    {
        var top = image.GetRow(0);
        var bottom = image.GetRow(image.Height - 1);
        return top[0].A <= tolerance ||
            top[^1].A <= tolerance ||
            bottom[0].A <= tolerance ||
            bottom[^1].A <= tolerance;
    }

    /// <summary>
    /// One background colour plus per-channel tolerances. A pixel is content
    /// when any channel differs by more than its tolerance.
    /// </summary>
    private readonly struct Background
    {
        // A pixel vector is [R G B A][R G B A][R G B A][R G B A]; the colour
        // and the tolerance are repeated per pixel, which pairs each channel
        // with its own tolerance.
        private readonly BraretorRgba32 _colorValue;
        private readonly BraretorRgba32 _toleranceValue;
        private readonly Vector128<byte> _color;
        private readonly Vector128<byte> _tolerance;

        public Background(BraretorRgba32 color, BraretorRgba32 tolerance)
        {
            _colorValue = color;
            _toleranceValue = tolerance;
            _color = Vector128.Create(
                color.R, color.G, color.B, color.A, color.R, color.G, color.B, color.A,
                color.R, color.G, color.B, color.A, color.R, color.G, color.B, color.A);
            _tolerance = Vector128.Create(
                tolerance.R, tolerance.G, tolerance.B, tolerance.A, tolerance.R, tolerance.G, tolerance.B, tolerance.A,
                tolerance.R, tolerance.G, tolerance.B, tolerance.A, tolerance.R, tolerance.G, tolerance.B, tolerance.A);
        }

        public bool Matches(BraretorRgba32 pixel)
        {
            return Math.Abs(pixel.R - _colorValue.R) <= _toleranceValue.R &&
                Math.Abs(pixel.G - _colorValue.G) <= _toleranceValue.G &&
                Math.Abs(pixel.B - _colorValue.B) <= _toleranceValue.B &&
                Math.Abs(pixel.A - _colorValue.A) <= _toleranceValue.A;
        }

        /// <summary>Index of the first stray pixel, or -1.</summary>
        public int FirstContent(ReadOnlySpan<BraretorRgba32> row)
        {
            var i = 0;
            if (Vector128.IsHardwareAccelerated)
            {
                var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(row);
                // This checks four pixels (16 bytes) per step. On a stray group it breaks with i
                // at the group start, and the scalar loop below finds the exact pixel and also
                // covers the leftover tail.
                for (; i + 4 <= row.Length; i += 4)
                {
                    if (Strays(Vector128.Create(bytes.Slice(i * 4, 16))))
                    {
                        break;
                    }
                }
            }

            for (; i < row.Length; i++)
            {
                if (!Matches(row[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Index of the last stray pixel, or -1.</summary>
        public int LastContent(ReadOnlySpan<BraretorRgba32> row)
        {
            var i = row.Length;
            if (Vector128.IsHardwareAccelerated)
            {
                var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(row);
                // This mirrors the forward scan. A break leaves i just past the stray group, so
                // the scalar loop starts inside it at i - 1.
                for (; i >= 4; i -= 4)
                {
                    if (Strays(Vector128.Create(bytes.Slice((i - 4) * 4, 16))))
                    {
                        break;
                    }
                }
            }

            for (i--; i >= 0; i--)
            {
                if (!Matches(row[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        private bool Strays(Vector128<byte> pixels)
        {
            // Difference between two unsigned bytes taken both ways, done in
            // unsigned lanes: max(p, c) - min(p, c).
            var difference = Vector128.Max(pixels, _color) - Vector128.Min(pixels, _color);
            // Per byte lane this is the same test as Matches: content when any channel differs by
            // more than its own tolerance.
            return Vector128.GreaterThanAny(difference, _tolerance);
        }
    }
}
