/*
 * Recolours pixels by brightness through a precomputed gradient. The constructor validates and
 * sorts the stops, then BuildTable bakes them once into 256 evenly spaced colours, so ProcessRow
 * does no stop searching. Per pixel, the Rec.709 dot product picks a fractional table position,
 * the two neighbouring entries are interpolated, and the mapped colour is blended into the source
 * RGB by Amount.
 */
namespace Bit.Braretor;

using System.Numerics;

/// <summary>
/// Maps each pixel's Rec.709 luminance through a multi-stop gradient, then blends the mapped colour back at <paramref name="amount"/>. Useful for duotone, false colour and triple-tone looks.
/// </summary>
public sealed class BraretorGradientMapOperation : BraretorPointOperation
{
    private readonly (float Offset, BraretorRgba32 Colour)[] _stops;
    private readonly Vector4[] _colors;

    public BraretorGradientMapOperation(IReadOnlyList<(float Offset, BraretorRgba32 Colour)> stops, float amount = 1)
    {
        ArgumentNullException.ThrowIfNull(stops);
        if (stops.Count < 2) throw new ArgumentException("A gradient map needs at least two stops.", nameof(stops));
        if (stops.Any(s => !float.IsFinite(s.Offset))) throw new ArgumentException("Stop offsets must be finite numbers.", nameof(stops));
        // Out-of-range offsets are clamped, not rejected; the stable sort keeps duplicate offsets
        // in input order, which gives a hard colour step at that offset.
        _stops = stops.Select(s => (Math.Clamp(s.Offset, 0f, 1f), s.Colour)).OrderBy(s => s.Item1).ToArray();
        // NaN becomes 0, which makes IsIdentity true.
        Amount = Math.Clamp(float.IsNaN(amount) ? 0f : amount, 0f, 1f);

        // Precompute the 256-entry gradient table.
        _colors = BuildTable(_stops).Select(c => new Vector4(c, 0)).ToArray();
    }

    /// <summary>A two-colour duotone: luminance 0 maps to <paramref name="shadows"/>, luminance 1 to <paramref name="highlights"/>.</summary>
    public static BraretorGradientMapOperation Duotone(BraretorRgba32 shadows, BraretorRgba32 highlights, float amount = 1)
        => new([(0, shadows), (1, highlights)], amount);

    public IReadOnlyList<(float Offset, BraretorRgba32 Colour)> Stops => _stops;
    public float Amount { get; }
    public override string Name => "Gradient map";
    public override bool IsIdentity => Amount <= 0;

    private static Vector3[] BuildTable((float Offset, BraretorRgba32 Colour)[] stops)
    {
        static Vector3 ToVector(BraretorRgba32 n) => new Vector3(n.R, n.G, n.B) / 255f;
        var table = new Vector3[256];
        for (var i = 0; i < 256; i++)
        {
            var t = i / 255f;
            // Find the bracketing stops (stops are sorted). Outside the range, clamp.
            var high = 0;
            while (high < stops.Length && stops[high].Offset < t) high++;
            Vector3 colour;
            if (high == 0) colour = ToVector(stops[0].Colour);
            else if (high == stops.Length) colour = ToVector(stops[^1].Colour);
            else
            {
                var (lo, loColour) = stops[high - 1];
                var (hi, hiColour) = stops[high];
                var span = hi - lo;
                // With stops 0.2 red and 0.8 blue, t=0.5 stops the loop at high=1, so
                // k=(0.5-0.2)/0.6=0.5, halfway between; t below 0.2 takes red and t above 0.8
                // takes blue.
                var k = span > 0 ? (t - lo) / span : 1f;
                colour = Vector3.Lerp(ToVector(loColour), ToVector(hiColour), k);
            }
            table[i] = colour;
        }
        return table;
    }

    public override void ProcessRow(Span<Vector4> pixels)
    {
        var lut = _colors;
        // W is 0, so the blend leaves alpha unchanged.
        var amount = new Vector4(Amount, Amount, Amount, 0);
        var luma = new Vector4(BraretorColorMath.Rec709, 0);
        for (var i = 0; i < pixels.Length; i++)
        {
            var source = pixels[i];
            // Clamping sends over- and under-range luminance to the end colours.
            var index = Math.Clamp(Vector4.Dot(source, luma), 0f, 1f) * 255f;
            // Luminance 1 gives index 255, so low=254 with fraction 1 and the result is exactly
            // lut[255].
            var low = Math.Min(254, (int)index);              // keep low+1 in range
            var equal = lut[low] + (lut[low + 1] - lut[low]) * new Vector4(index - low);
            pixels[i] = source + (equal - source) * amount;
        }
    }
}
