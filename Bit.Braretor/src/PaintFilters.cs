using System.Drawing;

namespace Bit.Braretor;

/// <summary>
/// Shared base for the filters that can be confined to an optional region
/// of the image.
/// </summary>
public abstract class BraretorRegionOperation : BraretorImageOperation
{
    protected BraretorRegionOperation(Rectangle? region)
    {
        Region = region;
    }

    /// <summary>The pixel region the filter is confined to, or nothing for the whole image.</summary>
    public Rectangle? Region { get; }

    /// <summary>The region clipped to the image; the whole image when there is no region.</summary>
    protected Rectangle GetRegion(Size input)
    {
        var full = new Rectangle(Point.Empty, input);
        if (Region is not { } region)
            return full;
        // Rectangle.Intersect leaves an empty rectangle when the region lies wholly outside the
        // image, so callers must test for an empty area before working.
        region.Intersect(full);
        return region;
    }

    /// <summary>
    /// Scales a region the same way an image is scaled: corner to corner,
    /// so that regions described in full-resolution coordinates line up at
    /// every scale.
    /// </summary>
    protected static Rectangle? ScaleRegion(Rectangle? region, double scale)
    {
        if (region is not { } r || scale == 1)
            return region;
        // Both edges are rounded and the size is taken from their difference, so neighbouring
        // regions that share an edge still share it after scaling. A region of width 1 at X 4,
        // scaled by 0.25, rounds both edges to 1 and is widened to one pixel.
        var left = (int)Math.Round(r.X * scale);
        var top = (int)Math.Round(r.Y * scale);
        return new Rectangle(
            left,
            top,
            Math.Max(1, (int)Math.Round(r.Right * scale) - left),
            Math.Max(1, (int)Math.Round(r.Bottom * scale) - top));
    }
}

/// <summary>
/// Makes the edges of a picture approach a colour, darker than its middle
/// by default, the way an old lens or a darkroom print does.
/// </summary>
public sealed class BraretorVignetteFilter : BraretorImageOperation
{
    public BraretorVignetteFilter(
        float amount = 0.5f,
        float radius = 0.75f,
        float softness = 0.5f,
        BraretorRgba32? color = null)
    {
        Amount = Math.Clamp(amount, 0, 1);
        Radius = Math.Clamp(radius, 0.05f, 2);
        Softness = Math.Clamp(softness, 0.01f, 1);
        Color = color ?? BraretorRgba32.Black;
    }

    /// <summary>How strongly the edges approach the colour, between 0 and 1.</summary>
    public float Amount { get; }

    /// <summary>How far out, as a fraction of the half-diagonal, the effect reaches full strength.</summary>
    public float Radius { get; }

    /// <summary>How gradual the transition is, as a fraction of the radius.</summary>
    public float Softness { get; }

    /// <summary>The colour approached at the edge — black by default.</summary>
    public BraretorRgba32 Color { get; }

    public override string Name => "Vignette";

    public override bool IsIdentity => Amount == 0;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var target = GetMutableCopy(source, context);
        if (IsIdentity)
            return target;

        var width = target.Width;
        var height = target.Height;
        var cx = width / 2f;
        var cy = height / 2f;

        // Distance to the corner keeps the effect round regardless of the
        // shape of the picture.
        var maxDistance = MathF.Sqrt((cx * cx) + (cy * cy));
        // Pixels nearer the centre than start are untouched, and pixels beyond end get the full
        // amount. For 800×600, maxDistance is 500, so the defaults give start 187.5 and end 375.
        var start = Radius * (1 - Softness) * maxDistance;
        var end = Radius * maxDistance;
        // The floor on the gap keeps the inverse finite when start and end nearly meet.
        var invRange = 1f / MathF.Max(0.001f, end - start);
        var cr = Color.R;
        var cg = Color.G;
        var cb = Color.B;
        var amount = Amount;

        BraretorParallelRows.For(context, 0, height, width, (first, last, band) =>
        {
            for (var y = first; y < last; y++)
            {
                // Cancellation is checked once every 32 rows of a band.
                if (((y - first) & 31) == 0)
                    band.ThrowIfCancellationRequested();
                var row = target.GetRow(y);
                // The half-pixel offset measures from the pixel's centre, so the effect is
                // symmetric on both sides.
                var dy = y + 0.5f - cy;
                for (var x = 0; x < width; x++)
                {
                    var dx = x + 0.5f - cx;
                    var t = Math.Clamp((MathF.Sqrt((dx * dx) + (dy * dy)) - start) * invRange, 0, 1);
                    // A smoothstep keeps the transition from showing as a ring.
                    t = t * t * (3 - (2 * t)) * amount;
                    // Pixels inside start are skipped, so they stay byte-for-byte unchanged.
                    if (t <= 0)
                        continue;

                    var p = row[x];
                    // t lies in [0, 1], so each channel stays between the pixel and the colour and
                    // the byte cast cannot overflow; alpha is kept.
                    row[x] = new BraretorRgba32(
                        (byte)(p.R + ((cr - p.R) * t)),
                        (byte)(p.G + ((cg - p.G) * t)),
                        (byte)(p.B + ((cb - p.B) * t)),
                        p.A);
                }
            }
        });
        return target;
    }
}

/// <summary>
/// Adds random speckle to the colour of each pixel, within an optional
/// region. The same seed always gives the same speckle.
/// </summary>
public sealed class BraretorNoiseFilter : BraretorRegionOperation
{
    public BraretorNoiseFilter(float amount, bool monochrome = false, int seed = 0, Rectangle? region = null) : base(region)
    {
        Amount = Math.Clamp(amount, 0, 1);
        Monochrome = monochrome;
        Seed = seed;
    }

    /// <summary>Maximum change per channel, as a fraction of 255.</summary>
    public float Amount { get; }

    /// <summary>Whether every channel of a pixel moves together.</summary>
    public bool Monochrome { get; }

    /// <summary>The random sequence; the same seed gives the same speckle.</summary>
    public int Seed { get; }

    public override string Name => "Noise";

    public override bool IsIdentity => Amount == 0;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var target = GetMutableCopy(source, context);
        var region = GetRegion(source.Size);
        if (region.IsEmptyArea() || IsIdentity)
            return target;

        // An amount of 0.1 gives a range of 25, so offsets run from -25 to 25. An amount below
        // 1/255 gives a range of 0: the filter runs but changes nothing.
        var range = (int)(Amount * 255);
        // A seed of zero would lock the generator at zero forever.
        var state = Seed == 0 ? 0x9E3779B9u : unchecked((uint)Seed);

        // The rows run in sequence because one generator state is shared. Each pixel's offset
        // depends on how many region pixels come before it in row order, so a different region
        // gives different speckle.
        for (var y = region.Top; y < region.Bottom; y++)
        {
            if ((y & 31) == 0)
                context.ThrowIfCancellationRequested();
            var row = target.GetRow(y).Slice(region.Left, region.Width);
            for (var x = 0; x < row.Length; x++)
            {
                var pixel = row[x];
                int dr, dg, db;
                // Monochrome draws one value per pixel instead of three, so the same seed gives a
                // different pattern in each mode.
                if (Monochrome)
                {
                    var shared = Next(ref state, range);
                    dr = dg = db = shared;
                }
                else
                {
                    dr = Next(ref state, range);
                    dg = Next(ref state, range);
                    db = Next(ref state, range);
                }
                row[x] = new BraretorRgba32(
                    BraretorRgba32.ClampToByte(pixel.R + dr),
                    BraretorRgba32.ClampToByte(pixel.G + dg),
                    BraretorRgba32.ClampToByte(pixel.B + db),
                    pixel.A);
            }
        }
        return target;
    }

    /// <summary>Advances a xorshift generator and returns an offset between
    /// <c>-range</c> and <c>range</c>.</summary>
    private static int Next(ref uint state, int range)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        // The state advances even for a zero range, so the sequence stays tied to the pixel count.
        if (range == 0)
            return 0;
        // A range of 25 gives 51 possible values, 0 to 50, which are shifted to -25 to 25.
        var u = state % (uint)((range * 2) + 1);
        return (int)u - range;
    }

    public override IBraretorImageOperation ForScale(double scale)
        => scale == 1 ? this : new BraretorNoiseFilter(Amount, Monochrome, Seed, ScaleRegion(Region, scale));
}

/// <summary>
/// Replaces each block of a picture with the average of its pixels — the
/// look of a coarse mosaic or of privacy blocking.
/// </summary>
public sealed class BraretorPixelateFilter : BraretorRegionOperation
{
    public BraretorPixelateFilter(int blockSize, Rectangle? region = null) : base(region)
    {
        if (blockSize < 1)
            throw new ArgumentOutOfRangeException(nameof(blockSize));
        BlockSize = blockSize;
    }

    /// <summary>The side of each block, in pixels.</summary>
    public int BlockSize { get; }

    public override string Name => "Pixelate";

    public override bool IsIdentity => BlockSize == 1;

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        var target = GetMutableCopy(source, context);
        var region = GetRegion(source.Size);
        if (region.IsEmptyArea() || IsIdentity)
            return target;

        var size = BlockSize;
        // Blocks are anchored at the region's top-left corner, and the last row and column of
        // blocks are clipped. A region 10 wide with a block size of 4 gives blocks of 4, 4 and 2.
        for (var by = region.Top; by < region.Bottom; by += size)
        {
            context.ThrowIfCancellationRequested();
            var blockHeight = Math.Min(size, region.Bottom - by);

            for (var bx = region.Left; bx < region.Right; bx += size)
            {
                var blockWidth = Math.Min(size, region.Right - bx);

                // The colour average is weighted by opacity, so a transparent
                // pixel does not drag the colour towards its own.
                long r = 0, g = 0, b = 0, a = 0;
                for (var y = 0; y < blockHeight; y++)
                {
                    var row = target.GetRow(by + y);
                    var span = row.Slice(bx, blockWidth);
                    foreach (var p in span)
                    {
                        // Each product is at most 65025; the sums are long so large blocks cannot
                        // overflow them.
                        r += p.R * p.A;
                        g += p.G * p.A;
                        b += p.B * p.A;
                        a += p.A;
                    }
                }

                var count = blockWidth * blockHeight;
                // A block that is entirely transparent stays transparent, which avoids dividing by
                // zero. The colour is r/a, which is at most 255. The alpha is averaged over every
                // pixel, transparent ones included.
                var average = a == 0
                    ? BraretorRgba32.Transparent
                    : new BraretorRgba32(
                        (byte)(r / a),
                        (byte)(g / a),
                        (byte)(b / a),
                        (byte)(a / count));

                for (var y = 0; y < blockHeight; y++)
                {
                    var row = target.GetRow(by + y);
                    row.Slice(bx, blockWidth).Fill(average);
                }
            }
        }
        return target;
    }

    public override IBraretorImageOperation ForScale(double scale)
        => scale == 1 ? this : new BraretorPixelateFilter(Math.Max(1, (int)Math.Round(BlockSize * scale)), ScaleRegion(Region, scale));
}
