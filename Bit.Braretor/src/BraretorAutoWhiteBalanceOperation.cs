/*
 * Defines color adjustments that work in two ways. Some build a color matrix or curve tables once
 * in the constructor and hand them to a base class. Others are point operations that rewrite each
 * row of Vector4 pixels in ProcessRow. Auto white balance first scans the image for an average
 * near-neutral color, then hands that color and its strength to BraretorWhiteBalanceAdjustment.
 * The 3D lookup table stores a flat array of RGB triples and interpolates between them. Colorize
 * uses BraretorColorMath.HslToRgb to fill a lightness table once, up front.
 */
namespace Bit.Braretor;

using System.Numerics;

/// <summary>An automatic neutral-light white balance that measures an image, then applies a bounded adjustment.</summary>
public sealed class BraretorAutoWhiteBalanceOperation : BraretorImageOperation
{
    public BraretorAutoWhiteBalanceOperation(float strength = 0.8f)
    {
        // NaN becomes zero, which makes the operation an identity, and any other value is clamped
        // to the range 0 to 1.
        Strength = Math.Clamp(float.IsNaN(strength) ? 0f : strength, 0f, 1f);
    }

    public float Strength { get; }

    public override string Name => "Auto white balance";

    public override bool IsIdentity => Strength <= 0f;

    public BraretorWhiteBalanceAdjustment? Measure(BraretorImageBuffer image, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        double red = 0;
        double green = 0;
        double blue = 0;
        long weight = 0;
        for (int y = 0; y < image.Height; y++)
        {
            // Cancellation is checked only on rows 0, 64, 128 and so on, which keeps the check
            // cheap on large images.
            if ((y & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var row = image.GetRow(y);
            for (int x = 0; x < row.Length; x++)
            {
                BraretorRgba32 pixel = row[x];
                // Pixels with alpha below 128 count as mostly transparent and are left out of the
                // average.
                if (pixel.A < 128)
                {
                    continue;
                }

                int maximum = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B));
                int minimum = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B));
                // A pixel counts only if its brightest channel is between 16 and 249 and its
                // channels differ by at most 160. This leaves out near-black pixels, clipped
                // highlights and strong colors. For example, (200,180,150) counts, (255,240,230)
                // does not, and (200,20,20) has a spread of 180, so it does not count either.
                if (maximum < 250 && maximum >= 16 && maximum - minimum <= 160)
                {
                    red += pixel.R;
                    green += pixel.G;
                    blue += pixel.B;
                    weight++;
                }
            }
        }

        // Null means no pixel qualified. Every qualifying channel is at most 249, so each rounded
        // average fits in a byte.
        return weight == 0
            ? null
            : BraretorWhiteBalanceAdjustment.FromNeutral(new BraretorRgba32(
                (byte)Math.Round(red / weight),
                (byte)Math.Round(green / weight),
                (byte)Math.Round(blue / weight),
                255), Strength);
    }

    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        BraretorWhiteBalanceAdjustment? adjustment =
            IsIdentity ? null : Measure(source, context.CancellationToken);
        // When there is nothing to apply, the result is the source itself if the context allows
        // mutation, and otherwise a clone.
        return adjustment is null
            ? (context.CanMutateSource ? source : source.Clone(context.Allocator))
            : adjustment.Apply(source, context);
    }
}

/// <summary>A brightness adjustment that offsets each color channel.</summary>
public sealed class BraretorBrightnessAdjustment : BraretorColorMatrixOperation
{
    public BraretorBrightnessAdjustment(float amount)
        : base(BraretorColorMatrix.Translate(amount, amount, amount, 0f), "Brightness")
    {
        Amount = amount;
    }

    public float Amount { get; }
}

/// <summary>A 3x3 RGB mixer plus per-channel constants.</summary>
public sealed class BraretorChannelMixerAdjustment : BraretorColorMatrixOperation
{
    public BraretorChannelMixerAdjustment(Vector3 red, Vector3 green, Vector3 blue, Vector3 constant = default)
        : base(Build(red, green, blue, constant), "Channel mixer")
    {
        Red = red;
        Green = green;
        Blue = blue;
        Constant = constant;
    }

    /// <summary>
    /// Every output channel gets the same weights. The default weights add up to 1.0, so a pure
    /// white input stays at full value.
    /// </summary>
    public static BraretorChannelMixerAdjustment Monochrome(float red = 0.3f, float green = 0.59f, float blue = 0.11f,
        float constant = 0f)
    {
        var mix = new Vector3(red, green, blue);
        return new BraretorChannelMixerAdjustment(mix, mix, mix, new Vector3(constant));
    }

    public Vector3 Red { get; }

    public Vector3 Green { get; }

    public Vector3 Blue { get; }

    public Vector3 Constant { get; }

    /// <summary>
    /// The vectors and constants are compared exactly as floats, so weights that are nearly equal
    /// do not count as monochrome.
    /// </summary>
    public bool IsMonochrome => Red == Green && Green == Blue && Constant.X == Constant.Y && Constant.Y == Constant.Z;

    private static BraretorColorMatrix Build(Vector3 red, Vector3 green, Vector3 blue, Vector3 constant)
    {
        // All four vectors are checked before the matrix is built, so a NaN or an infinity
        // anywhere makes the constructor throw.
        Span<Vector3> values = [red, green, blue, constant];
        foreach (Vector3 value in values)
        {
            if (!float.IsFinite(value.X) || !float.IsFinite(value.Y) || !float.IsFinite(value.Z))
            {
                throw new ArgumentOutOfRangeException(nameof(red), "Channel mixer weights must be finite numbers.");
            }
        }

        // Each mixer vector gets a zero fourth component, UnitW passes alpha through as the fourth
        // vector, and the constants form the fifth vector.
        return new BraretorColorMatrix(new Vector4(red, 0f), new Vector4(green, 0f), new Vector4(blue, 0f),
            Vector4.UnitW, new Vector4(constant, 0f));
    }
}

/// <summary>Colorizes by mapping HSL lightness to a color of the chosen hue and saturation.</summary>
public sealed class BraretorColorizeAdjustment : BraretorPointOperation
{
    private readonly Vector4[] _table;

    public BraretorColorizeAdjustment(float hue, float saturation = 0.25f, float lightness = 0f, float amount = 1f)
    {
        if (!float.IsFinite(hue))
        {
            throw new ArgumentOutOfRangeException(nameof(hue), "The hue must be a finite number of degrees.");
        }

        // Wraps any finite hue into the range 0 to 360. For example, -30 becomes 330 and 720
        // becomes 0.
        Hue = ((hue % 360f) + 360f) % 360f;
        Saturation = Math.Clamp(float.IsNaN(saturation) ? 0f : saturation, 0f, 1f);
        Lightness = Math.Clamp(float.IsNaN(lightness) ? 0f : lightness, -1f, 1f);
        Amount = Math.Clamp(float.IsNaN(amount) ? 0f : amount, 0f, 1f);
        // The table has 1025 entries covering lightness 0 to 1 in steps of 1/1024, so ProcessRow
        // can always read entry index+1.
        _table = new Vector4[1025];
        float h = Hue / 60f;
        for (int i = 0; i <= 1024; i++)
        {
            float normalLightness = i / 1024f;
            // A positive Lightness moves l toward 1 and a negative one moves it toward 0. With
            // Lightness 0.5 and a lightness of 0.4, l is 0.4 + 0.5·0.6 = 0.7. With Lightness -0.5,
            // l is 0.4 − 0.5·0.4 = 0.2.
            float l = normalLightness + Lightness * (Lightness > 0f ? 1f - normalLightness : normalLightness);
            _table[i] = new Vector4(BraretorColorMath.HslToRgb(h, Saturation, l), 0f);
        }
    }

    public float Hue { get; }

    public float Saturation { get; }

    public float Lightness { get; }

    public float Amount { get; }

    public override string Name => "Colorize";

    public override bool IsIdentity => Amount <= 0f;

    public override void ProcessRow(Span<Vector4> pixels)
    {
        Vector4[] table = _table;
        Vector4 amount = new(Amount, Amount, Amount, 0f);
        for (int i = 0; i < pixels.Length; i++)
        {
            // All four components are clamped, alpha included. That clamped alpha is what the
            // pixel keeps.
            Vector4 original = Vector4.Clamp(pixels[i], Vector4.Zero, Vector4.One);
            // HSL lightness, (max+min)/2, scaled to a table position. For (0.8, 0.4, 0.2) this
            // gives 0.5·1024 = 512.
            float position = ((MathF.Max(original.X, MathF.Max(original.Y, original.Z))
                + MathF.Min(original.X, MathF.Min(original.Y, original.Z))) / 2f) * 1024f;
            // Capping the index at 1023 keeps index+1 inside the table. At a position of 1024, the
            // fraction becomes 1 and the result lands exactly on entry 1024.
            int index = Math.Min(1023, (int)position);
            Vector4 start = table[index];
            Vector4 target = start + (table[index + 1] - start) * new Vector4(position - index);
            // The amount vector has a zero in W, so the blend never changes alpha.
            pixels[i] = original + (target - original) * amount;
        }
    }
}

/// <summary>A d x d x d RGB lookup table with tetrahedral interpolation.</summary>
public sealed class BraretorColorLookupTable
{
    /// <summary>
    /// Triples of RGB floats, with red varying fastest, then green, then blue.
    /// </summary>
    private readonly float[] _values;

    private BraretorColorLookupTable(int size, float[] values, string? title)
    {
        Size = size;
        _values = values;
        Title = title;
    }

    public int Size { get; }

    public string? Title { get; }

    public ReadOnlySpan<float> Values => _values;

    public static BraretorColorLookupTable FromValues(int size, ReadOnlySpan<float> values, string? title = null)
    {
        CheckSize(size);
        if (values.Length != size * size * size * 3)
        {
            throw new ArgumentException(
                $"A table of size {size} needs {size * size * size * 3} values, not {values.Length}.",
                nameof(values));
        }

        // The values are copied, so later changes to the caller's span cannot change the table.
        var copy = values.ToArray();
        foreach (float value in copy)
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentException("Every value must be a finite number.", nameof(values));
            }
        }

        return new BraretorColorLookupTable(size, copy, title);
    }

    /// <summary>Maps a color through the table with tetrahedral interpolation.</summary>
    public Vector3 Lookup(Vector3 color)
    {
        int last = Size - 1;
        // Scales the clamped color to grid coordinates. For size 17, a red of 1.0 lands at 16.
        var position = Vector3.Clamp(color, Vector3.Zero, Vector3.One) * last;
        // The cell index is capped at last−1 so the neighbor at +1 stays inside the grid. In the
        // size-17 example, red becomes cell 15 with a fraction of 1.0.
        int red = Math.Min((int)position.X, last - 1);
        int green = Math.Min((int)position.Y, last - 1);
        int blue = Math.Min((int)position.Z, last - 1);
        float r = position.X - red;
        float g = position.Y - green;
        float b = position.Z - blue;
        const int stride = 3;
        int gStride = stride * Size;
        int bStride = stride * Size * Size;
        // Offset in the flat array of the cell's 000 corner. The offsets stride, gStride and
        // bStride step one grid unit along red, green and blue.
        int i = red * stride + green * gStride + blue * bStride;
        Vector3 At(int index) => new(_values[index], _values[index + 1], _values[index + 2]);
        var v000 = At(i);
        var v111 = At(i + stride + gStride + bStride);
        // The order of the fractional parts picks one of six tetrahedra. The path always runs from
        // 000 to 111 through two edge corners. For r=0.6, g=0.3, b=0.1, the path is
        // 000→100→110→111.
        if (r >= g)
        {
            if (g >= b)
            {
                return v000 + r * (At(i + stride) - v000) + g * (At(i + stride + gStride) - At(i + stride))
                    + b * (v111 - At(i + stride + gStride));
            }
            if (r >= b)
            {
                return v000 + r * (At(i + stride) - v000) + b * (At(i + stride + bStride) - At(i + stride))
                    + g * (v111 - At(i + stride + bStride));
            }
            // Here b > r ≥ g, so the path is 000→001→101→111.
            return v000 + b * (At(i + bStride) - v000) + r * (At(i + stride + bStride) - At(i + bStride))
                + g * (v111 - At(i + stride + bStride));
        }

        if (b >= g)
        {
            // Here b ≥ g > r, so the path is 000→001→011→111.
            return v000 + b * (At(i + bStride) - v000) + g * (At(i + gStride + bStride) - At(i + bStride))
                + r * (v111 - At(i + gStride + bStride));
        }
        if (b >= r)
        {
            // Here g > b ≥ r, so the path is 000→010→011→111.
            return v000 + g * (At(i + gStride) - v000) + b * (At(i + gStride + bStride) - At(i + gStride))
                + r * (v111 - At(i + gStride + bStride));
        }
        // Here g > r > b, so the path is 000→010→110→111.
        return v000 + g * (At(i + gStride) - v000) + r * (At(i + stride + gStride) - At(i + gStride))
            + b * (v111 - At(i + stride + gStride));
    }

    private static void CheckSize(int size)
    {
        if (size is < 2 or > 65)
        {
            throw new ArgumentOutOfRangeException(nameof(size), size,
                "The size must be between 2 and 65.");
        }
    }
}

/// <summary>Applies a 3D RGB lookup table with a strength between zero and one.</summary>
public sealed class BraretorColorLutAdjustment : BraretorPointOperation
{
    public BraretorColorLutAdjustment(BraretorColorLookupTable table, float strength = 1f)
    {
        Table = table ?? throw new ArgumentNullException(nameof(table));
        if (!float.IsFinite(strength))
        {
            throw new ArgumentOutOfRangeException(nameof(strength), "The strength must be a finite number.");
        }

        // A negative strength clamps to zero, which makes IsIdentity true.
        Strength = Math.Clamp(strength, 0f, 1f);
    }

    public BraretorColorLookupTable Table { get; }

    public float Strength { get; }

    public override string Name => string.IsNullOrEmpty(Table.Title) ? "LUT" : "LUT: " + Table.Title;

    public override bool IsIdentity => Strength == 0f;

    public override void ProcessRow(Span<Vector4> pixels)
    {
        BraretorColorLookupTable lut = Table;
        float strength = Strength;
        for (int i = 0; i < pixels.Length; i++)
        {
            Vector4 original = pixels[i];
            var startColor = new Vector3(original.X, original.Y, original.Z);
            Vector3 mapped = lut.Lookup(startColor);
            // Lookup clamps its input, so at full strength the output ignores channels outside 0
            // to 1. Lerp is skipped at full strength.
            var result = strength >= 1f ? mapped : Vector3.Lerp(startColor, mapped, strength);
            // Alpha is carried over unchanged from the input.
            pixels[i] = new Vector4(result, original.W);
        }
    }
}

internal static class BraretorColorMath
{
    /// <summary>
    /// The luma weights from ITU-R BT.709.
    /// </summary>
    public static readonly Vector3 Rec709 = new(0.2126f, 0.7152f, 0.0722f);

    public static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        // The Hermite curve 3t² − 2t³, which rises smoothly from 0 at edge0 to 1 at edge1.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// h is measured in 60° sextants from 0 to 6, so the ±2 offsets below equal ±120° for the red
    /// and blue channels.
    /// </summary>
    public static Vector3 HslToRgb(float h, float s, float l)
    {
        static float Channel(float p, float q, float t)
        {
            // A single wrap brings t back into the range 0 to 6, which is enough for the offsets
            // of ±2 used here.
            if (t < 0f)
            {
                t += 6f;
            }
            if (t >= 6f)
            {
                t -= 6f;
            }
            if (t < 1f)
            {
                return p + (q - p) * t;
            }
            if (t < 3f)
            {
                return q;
            }
            if (t < 4f)
            {
                return p + (q - p) * (4f - t);
            }
            return p;
        }

        l = Math.Clamp(l, 0f, 1f);
        if (s <= 0f)
        {
            return new Vector3(l);
        }
        // Example with h=0, s=1, l=0.5: q=1 and p=0. Red is read at t=2, which gives q=1. Green is
        // read at t=0, which gives 0. Blue is read at t=−2, which wraps to 4 and gives p=0. The
        // result is pure red.
        float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
        float p = 2f * l - q;
        return new Vector3(Channel(p, q, h + 2f), Channel(p, q, h), Channel(p, q, h - 2f));
    }
}

/// <summary>Scales color values around middle gray.</summary>
public sealed class BraretorContrastAdjustment : BraretorColorMatrixOperation
{
    public BraretorContrastAdjustment(float amount)
        : base(BraretorColorMatrix.Contrast(1f + Math.Max(-1f, amount)), "Contrast")
    {
        Amount = amount;
    }

    public float Amount { get; }
}
