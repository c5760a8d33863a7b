/*
 * Maps each channel of float RGBA pixels through an optional 256-entry table, interpolating
 * between entries. The constructor checks table lengths, IsIdentity compares each table with the
 * straight line within half a code, and ProcessRow applies Map to X, Y, Z and W as red, green,
 * blue and alpha. BuildTable samples a function at the 256 codes to make such a table.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>
/// Per-channel tone curves: 256-entry tables giving the output (0..1) for each input code. A
/// missing table leaves its channel unchanged.
/// </summary>
public class BraretorCurveOperation : BraretorPointOperation
{
    private readonly string _name;

    public BraretorCurveOperation(float[]? red, float[]? green, float[]? blue, float[]? alpha = null, string? name = null)
    {
        // Check accepts null or exactly 256 entries, and stores the caller's array itself rather
        // than a copy.
        Red = Check(red, nameof(red));
        Green = Check(green, nameof(green));
        Blue = Check(blue, nameof(blue));
        Alpha = Check(alpha, nameof(alpha));
        _name = name ?? "Curve";
    }

    public float[]? Red { get; }

    public float[]? Green { get; }

    public float[]? Blue { get; }

    public float[]? Alpha { get; }

    public override string Name => _name;

    public override bool IsIdentity => IsIdentityTable(Red) && IsIdentityTable(Green) && IsIdentityTable(Blue) && IsIdentityTable(Alpha);

    internal override bool IsChannelSeparable => true;

    /// <summary>Tabulates a function of 0..1 at the 256 codes.</summary>
    public static float[] BuildTable(Func<float, float> curve)
    {
        ArgumentNullException.ThrowIfNull(curve);
        var table = new float[256];
        // Entry i is sampled at i / 255, so the first entry is the curve at 0 and the last is the
        // curve at 1.
        for (var i = 0; i < 256; i++) table[i] = curve(i / 255F);
        return table;
    }

    private static float[]? Check(float[]? table, string name) =>
        table is null or { Length: 256 } ? table : throw new ArgumentException("A curve table holds 256 values.", name);

    private static bool IsIdentityTable(float[]? table)
    {
        if (table is null) return true;
        for (var i = 0; i < 256; i++)
        {
            // An entry counts as unchanged when it lies within half a code of i / 255.
            if (MathF.Abs(table[i] - i / 255F) > 0.5F / 255F) return false;
        }

        return true;
    }

    // Values between codes are interpolated linearly, so float input from an earlier stage keeps its precision.
    private static float Map(float[]? table, float value)
    {
        if (table is null) return value;
        // Inputs outside 0..1 are clamped before they are converted to code units.
        var position = Math.Clamp(value, 0F, 1F) * 255F;
        var index = (int)position;
        // Only an input of 1 reaches index 255, and returning here avoids reading entry 256. For
        // example, 0.5 gives position 127.5, which averages entries 127 and 128.
        if (index >= 255) return table[255];
        var fraction = position - index;
        return table[index] + (table[index + 1] - table[index]) * fraction;
    }

    public override void ProcessRow(Span<Vector4> pixels)
    {
        for (var i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            pixels[i] = new Vector4(Map(Red, p.X), Map(Green, p.Y), Map(Blue, p.Z), Map(Alpha, p.W));
        }
    }
}
