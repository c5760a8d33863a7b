/*
 * Keeps a width-by-height grid of coverage bytes, row by row, in an array rented from an
 * allocator, and gives that array back to the same allocator on Dispose. Masks start empty, from
 * an image's alpha or from luma weighted by alpha, and later operations read or rewrite the values
 * in place. Every value access goes through Data, so any use after Dispose throws
 * ObjectDisposedException.
 */
namespace Bit.Braretor;

/// <summary>An 8-bit coverage map: 0 is outside the mask, 255 fully inside.</summary>
public sealed class BraretorMaskBuffer : IDisposable
{
    /// <summary>
    /// Null after Dispose; only the first Width × Height entries are used, row-major, so row y
    /// starts at y × Width.
    /// </summary>
    private byte[]? _data;
    /// <summary>
    /// Kept so Dispose returns the array where it came from, and so Resize and Clone rent from the
    /// same place by default.
    /// </summary>
    private readonly IBraretorPixelAllocator _allocator;

    private BraretorMaskBuffer(int width, int height, byte[] data, IBraretorPixelAllocator allocator)
    {
        Width = width;
        Height = height;
        _data = data;
        _allocator = allocator;
    }

    /// <summary>
    /// Limits are checked before renting, and the checked product throws OverflowException instead
    /// of renting a wrapped length. The fill runs even for 0, so values never start as whatever the
    /// rented array held.
    /// </summary>
    public static BraretorMaskBuffer Create(int width, int height, byte fill = 0, IBraretorPixelAllocator? allocator = null, BraretorImageLimits? limits = null)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height), "Mask dimensions must be positive.");
        (limits ?? BraretorImageLimits.Unrestricted).Validate(width, height);
        allocator ??= BraretorPooledPixelAllocator.Shared;
        var data = allocator.Rent(checked(width * height));
        var buffer = new BraretorMaskBuffer(width, height, data, allocator);
        buffer.Fill(fill);
        return buffer;
    }

    public int Width { get; }

    public int Height { get; }

    public Size Size => new(Width, Height);

    /// <summary>
    /// The null check here is what makes every value access after Dispose throw.
    /// </summary>
    private byte[] Data => _data ?? throw new ObjectDisposedException(nameof(BraretorMaskBuffer));

    public Span<byte> Values => Data.AsSpan(0, Width * Height);

    /// <summary>
    /// The unsigned cast rejects negative y in the same test as y ≥ Height; x is left to the span's
    /// own bounds check, which the indexer relies on.
    /// </summary>
    public Span<byte> GetRow(int y)
    {
        if ((uint)y >= (uint)Height) throw new ArgumentOutOfRangeException(nameof(y));
        return Data.AsSpan(y * Width, Width);
    }

    public byte this[int x, int y]
    {
        get => GetRow(y)[x];
        set => GetRow(y)[x] = value;
    }

    public void Fill(byte value) => Values.Fill(value);

    public void Clear() => Values.Clear();

    /// <summary>Rec. 709 luma of a pixel, 0..255.</summary>
    public static byte Luma(BraretorRgba32 pixel) => (byte)((pixel.R * 54 + pixel.G * 183 + pixel.B * 19 + 128) >> 8);

    public static BraretorMaskBuffer FromAlpha(BraretorImageBuffer image, IBraretorPixelAllocator? allocator = null)
    {
        var mask = Create(image.Width, image.Height, 0, allocator);
        var values = mask.Values;
        var pixels = image.Pixels;
        for (var i = 0; i < values.Length; i++) values[i] = pixels[i].A;
        return mask;
    }

    /// <summary>Coverage from luma, weighted by alpha so transparent pixels count as uncovered.</summary>
    public static BraretorMaskBuffer FromLuminance(BraretorImageBuffer image, IBraretorPixelAllocator? allocator = null)
    {
        var mask = Create(image.Width, image.Height, 0, allocator);
        var values = mask.Values;
        var pixels = image.Pixels;
        // Luma is scaled by alpha / 255 with rounding: luma 200 at alpha 128 gives (200 × 128 +
        // 127) / 255 = 100.
        for (var i = 0; i < values.Length; i++) values[i] = (byte)((Luma(pixels[i]) * pixels[i].A + 127) / 255);
        return mask;
    }

    /// <summary>Joins another mask of the same size into this one.</summary>
    public void Combine(BraretorMaskBuffer other, BraretorMaskCombineMode mode)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (other.Width != Width || other.Height != Height) throw new ArgumentException("Masks must have the same size.", nameof(other));
        var a = Values;
        var b = other.Values;
        for (var i = 0; i < a.Length; i++)
        {
            // Intersect and Subtract multiply as fractions of 255 with rounding, so 200 and 128
            // intersect to 100 and subtract to (200 × 127 + 127) / 255 = 100. Exclude takes the
            // absolute difference, and any other mode keeps the larger value.
            a[i] = mode switch
            {
                BraretorMaskCombineMode.Intersect => (byte)((a[i] * b[i] + 127) / 255),
                BraretorMaskCombineMode.Subtract => (byte)((a[i] * (255 - b[i]) + 127) / 255),
                BraretorMaskCombineMode.Exclude => (byte)Math.Abs(a[i] - b[i]),
                _ => Math.Max(a[i], b[i]),
            };
        }
    }

    /// <summary>Multiplies the image's alpha by the coverage.</summary>
    public void ApplyToAlpha(BraretorImageBuffer image)
    {
        // Only the sizes are compared, then pixel i is scaled by mask value i: 255 keeps alpha, 0
        // clears it.
        if (image.Width != Width || image.Height != Height) throw new ArgumentException("The image must have the mask's size.", nameof(image));
        var pixels = image.Pixels;
        var values = Values;
        for (var i = 0; i < values.Length; i++)
        {
            var p = pixels[i];
            pixels[i] = p.WithAlpha((byte)((p.A * values[i] + 127) / 255));
        }
    }

    /// <summary>The smallest rectangle holding every covered value, or an empty rectangle.</summary>
    public Rectangle GetBounds()
    {
        // left starts at Width so any covered column lowers it, and top stays -1 until a covered
        // row appears, which is how an empty mask is detected.
        int left = Width, top = -1, right = -1, bottom = -1;
        for (var y = 0; y < Height; y++)
        {
            var row = GetRow(y);
            var first = row.IndexOfAnyExcept((byte)0);
            if (first < 0) continue;
            if (top < 0) top = y;
            bottom = y;
            left = Math.Min(left, first);
            right = Math.Max(right, row.LastIndexOfAnyExcept((byte)0));
        }

        // right and bottom are inclusive, hence + 1; covered values at (1, 1) and (2, 2) give a 2
        // × 2 rectangle from (1, 1).
        return top < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    /// <summary>A bilinear resample to another size.</summary>
    public BraretorMaskBuffer Resize(int width, int height, IBraretorPixelAllocator? allocator = null)
    {
        // Create runs first, so a zero or negative target size throws before the divisions below.
        var result = Create(width, height, 0, allocator ?? _allocator);
        var sx = (float)Width / width;
        var sy = (float)Height / height;
        for (var y = 0; y < height; y++)
        {
            // Output pixel centres map onto source pixel centres, clamped to the grid; shrinking 4
            // wide to 2 gives sx = 2 and fx = 0.5 at x = 0, an even blend of source columns 0 and
            // 1.
            var fy = Math.Clamp((y + 0.5F) * sy - 0.5F, 0, Height - 1);
            var y0 = (int)fy;
            // On the last row or column x1 equals x0, so the edge value is blended with itself.
            var y1 = Math.Min(y0 + 1, Height - 1);
            var ty = fy - y0;
            var row = result.GetRow(y);
            var r0 = GetRow(y0);
            var r1 = GetRow(y1);
            for (var x = 0; x < width; x++)
            {
                var fx = Math.Clamp((x + 0.5F) * sx - 0.5F, 0, Width - 1);
                var x0 = (int)fx;
                var x1 = Math.Min(x0 + 1, Width - 1);
                var tx = fx - x0;
                var top = r0[x0] + (r0[x1] - r0[x0]) * tx;
                var bottom = r1[x0] + (r1[x1] - r1[x0]) * tx;
                row[x] = BraretorRgba32.ClampToByte(top + (bottom - top) * ty);
            }
        }

        return result;
    }

    /// <summary>A Gaussian blur of the coverage (three box passes each way).</summary>
    internal void Blur(float sigma)
    {
        // The negated test also returns for NaN.
        if (!(sigma > 0)) return;
        var radii = BraretorBoxBlur.BoxesForGauss(sigma, 3);
        var line = new float[Math.Max(Width, Height)];
        var output = new float[line.Length];
        // Each radius is a horizontal pass then a vertical pass, with values rounded back to bytes
        // after each.
        foreach (var radius in radii)
        {
            if (radius <= 0) continue;
            for (var y = 0; y < Height; y++)
            {
                var row = GetRow(y);
                for (var x = 0; x < Width; x++) line[x] = row[x];
                BoxLine(line, output, Width, radius);
                for (var x = 0; x < Width; x++) row[x] = BraretorRgba32.ClampToByte(output[x]);
            }

            for (var x = 0; x < Width; x++)
            {
                for (var y = 0; y < Height; y++) line[y] = Data[y * Width + x];
                BoxLine(line, output, Height, radius);
                for (var y = 0; y < Height; y++) Data[y * Width + x] = BraretorRgba32.ClampToByte(output[y]);
            }
        }
    }

    // A running-sum box average; outside the line counts as uncovered.
    private static void BoxLine(float[] input, float[] output, int length, int radius)
    {
        // The sum starts as the window around index 0 and slides by adding the entry entering on
        // the right and dropping the one leaving on the left. It always divides by 2 × radius + 1,
        // even where the window hangs past an end, so edges fade: radius 1 over 255, 255, 255
        // gives 170, 255, 170.
        var scale = 1F / (2 * radius + 1);
        float sum = 0;
        for (var i = 0; i <= Math.Min(radius, length - 1); i++) sum += input[i];
        for (var i = 0; i < length; i++)
        {
            output[i] = sum * scale;
            var add = i + radius + 1;
            var remove = i - radius;
            if (add < length) sum += input[add];
            if (remove >= 0) sum -= input[remove];
        }
    }

    public BraretorMaskBuffer Clone()
    {
        // The copy rents from this mask's allocator, so its own Dispose returns its array there.
        var copy = Create(Width, Height, 0, _allocator);
        Values.CopyTo(copy.Values);
        return copy;
    }

    public void Dispose()
    {
        // The exchange lets only the first Dispose, even across threads, return the array; later
        // calls find null and do nothing.
        var data = Interlocked.Exchange(ref _data, null);
        if (data is not null) _allocator.Return(data);
    }
}
