namespace Bit.Braretor;

using System.Numerics;

/// <summary>
/// Adjusts Hue, Saturation and Lightness independently within overlapping hue bands, with smooth (piecewise-cosine) blending between bands so no hue region gets a hard boundary.
/// </summary>
public sealed class BraretorHslAdjustment : BraretorPointOperation
{
    /// <summary>
    /// Band centres are in sextant units, with hue running 0–6. Band b spans Centres[b] to
    /// Centres[b+1]. The final 6 closes band 7 back at red.
    /// </summary>
    private static readonly float[] Centres = [0, .5f, 1, 2, 3, 4, 4.5f, 5, 6];
    /// <summary>
    /// Maps hue*2 (half-sextants 0–11) to a band. For example, hue 1.3 gives 2, which is band 2.
    /// </summary>
    private static readonly int[] BandOfHalfSextant = [0, 1, 2, 2, 3, 3, 4, 4, 5, 6, 7, 7];

    private readonly BraretorHslShift[] _shifts;

    public BraretorHslAdjustment() => _shifts = new BraretorHslShift[8];

    public BraretorHslAdjustment(IEnumerable<KeyValuePair<BraretorHueBand, BraretorHslShift>> shifts) : this()
    {
        ArgumentNullException.ThrowIfNull(shifts);
        // A band listed twice keeps the last shift given. Every shift is clamped on the way in.
        foreach (var (band, shift) in shifts) _shifts[Index(band)] = shift.Clamped();
    }

    private BraretorHslAdjustment(BraretorHslShift[] shifts) => _shifts = shifts;

    public BraretorHslShift this[BraretorHueBand band] => _shifts[Index(band)];
    public IEnumerable<KeyValuePair<BraretorHueBand, BraretorHslShift>> Shifts
    {
        get
        {
            for (var i = 0; i < 8; i++)
                if (!_shifts[i].IsZero) yield return new((BraretorHueBand)i, _shifts[i]);
        }
    }

    public BraretorHslAdjustment With(BraretorHueBand band, BraretorHslShift shift)
    {
        // Works on a clone so this instance stays unchanged.
        var copy = (BraretorHslShift[])_shifts.Clone();
        copy[Index(band)] = shift.Clamped();
        return new(copy);
    }

    public override string Name => "HSL";
    public override bool IsIdentity => _shifts.All(s => s.IsZero);

    private static int Index(BraretorHueBand band)
        => (int)band is >= 0 and < 8 ? (int)band : throw new ArgumentOutOfRangeException(nameof(band));

    public override void ProcessRow(Span<Vector4> pixels)
    {
        // Extended tables so the next band is readable without a wrap check.
        Span<float> hues = stackalloc float[9];
        Span<float> saturations = stackalloc float[9];
        Span<float> lightness = stackalloc float[9];
        Span<bool> touched = stackalloc bool[8];
        // Entry 8 repeats band 0, so band 7 can blend toward red.
        for (var i = 0; i <= 8; i++)
        {
            var shift = _shifts[i % 8];
            // Degrees become sextants, so the ±60° limit is at most one sextant.
            hues[i] = shift.Hue / 60f;
            saturations[i] = shift.Saturation;
            lightness[i] = shift.Lightness;
        }
        // A band's pixels blend toward the next band. The band therefore needs work when either
        // its own shift or the next band's shift is non-zero.
        for (var band = 0; band < 8; band++) touched[band] = !_shifts[band].IsZero || !_shifts[(band + 1) % 8].IsZero;

        for (var i = 0; i < pixels.Length; i++)
        {
            // Alpha is also clamped, and that clamped value is what gets written back for changed
            // pixels.
            var rgb = Vector4.Clamp(pixels[i], Vector4.Zero, Vector4.One);
            var max = MathF.Max(rgb.X, MathF.Max(rgb.Y, rgb.Z));
            var min = MathF.Min(rgb.X, MathF.Min(rgb.Y, rgb.Z));
            var chroma = max - min;
            if (chroma < 0.0001f) continue;   // greys carry no hue

            float hue;
            // Adding 6 keeps red-sector hues with blue above green positive.
            if (max == rgb.X) hue = (rgb.Y - rgb.Z) / chroma + (rgb.Y < rgb.Z ? 6 : 0);
            else if (max == rgb.Y) hue = (rgb.Z - rgb.X) / chroma + 2;
            else hue = (rgb.X - rgb.Y) / chroma + 4;
            if (hue >= 6) hue -= 6;

            // Min keeps the table index within 0–11.
            var band = BandOfHalfSextant[Math.Min(11, (int)(hue * 2))];
            if (!touched[band]) continue;

            // A hue belongs to the two bands whose centres bracket it, so the shift eases out across a whole band and never needs a transition band of its own.
            var lightnessValue = (max + min) / 2;
            var saturationValue = lightnessValue > 0.5f ? chroma / (2 - max - min) : chroma / (max + min);
            // Worked example: hue 0.25 in band 0 (0 to 0.5) gives 0.5 before smoothing.
            var mix = BraretorColorMath.SmoothStep(0, 1, (hue - Centres[band]) / (Centres[band + 1] - Centres[band]));

            // Greys must stay greys: a saturation or lightness shift fades out as the pixel approaches neutral.
            var neutral = MathF.Min(1, chroma * 5);
            var hueShift = (hues[band] + (hues[band + 1] - hues[band]) * mix) * neutral;
            var saturationShift = (saturations[band] + (saturations[band + 1] - saturations[band]) * mix) * neutral;
            var lightnessShift = (lightness[band] + (lightness[band + 1] - lightness[band]) * mix) * neutral;
            if (hueShift == 0 && saturationShift == 0 && lightnessShift == 0) continue;

            hue = (hue + hueShift) % 6; if (hue < 0) hue += 6;
            saturationValue = Math.Clamp(saturationValue * (1 + saturationShift), 0, 1);
            // Lightness moves toward 1 or 0 by at most half the remaining distance. For example,
            // 0.6 with a shift of 1 becomes 0.8.
            lightnessValue += lightnessShift * (lightnessShift > 0 ? 1 - lightnessValue : lightnessValue) * .5f;
            pixels[i] = new(BraretorColorMath.HslToRgb(hue, saturationValue, lightnessValue), rgb.W);
        }
    }
}

public record struct BraretorHslShift(float Hue = 0, float Saturation = 0, float Lightness = 0)
{
    /// <summary>The hue offset in degrees, limited to ±60 so a slider cannot wrap one band into another.</summary>
    public float Hue { get; set; } = Hue;
    /// <summary>Relative saturation, limited to ±1 (i.e. desaturate fully to twice saturated).</summary>
    public float Saturation { get; set; } = Saturation;
    /// <summary>Relative lightness, limited to ±1.</summary>
    public float Lightness { get; set; } = Lightness;

    public bool IsZero => Hue == 0 && Saturation == 0 && Lightness == 0;

    /// <summary>
    /// Each NaN component becomes 0 before clamping.
    /// </summary>
    internal BraretorHslShift Clamped() => new(Math.Clamp(float.IsNaN(Hue) ? 0 : Hue, -60, 60),
        Math.Clamp(float.IsNaN(Saturation) ? 0 : Saturation, -1, 1),
        Math.Clamp(float.IsNaN(Lightness) ? 0 : Lightness, -1, 1));
}
