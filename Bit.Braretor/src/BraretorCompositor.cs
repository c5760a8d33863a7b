/*
 * Composites 32-bit RGBA pixels: one pixel at a time by blend mode, a whole row with optional
 * per-pixel coverage, or a solid colour through cached lookup tables. Blend sends SourceOver, Copy
 * and Erase to their own paths. Other modes get a blended colour from BlendColor, which is
 * weighted by backdrop alpha and then composited over the destination. BlendRow checks lengths,
 * clamps opacity and folds coverage into the alpha it passes to Blend. SolidFill builds its
 * per-channel tables from SourceOver on first use over an opaque destination and returns them to
 * the shared ArrayPool on Dispose.
 */
using System.Numerics;

namespace Bit.Braretor;

public static class BraretorCompositor
{
    public static BraretorRgba32 Blend(
        BraretorRgba32 destination,
        BraretorRgba32 source,
        BraretorBlendMode mode,
        float alpha = 1f)
    {
        switch (mode)
        {
            case BraretorBlendMode.SourceOver:
                return SourceOver(destination, source, alpha);
            // Full-alpha Copy returns the source as is. A partial alpha becomes a 0..255 weight,
            // so alpha 0.5 gives round(127.5) = 128.
            case BraretorBlendMode.Copy when alpha >= 1f:
                return source;
            case BraretorBlendMode.Copy:
                return BraretorMaskedOperation.Mix(
                    destination,
                    source,
                    (int)MathF.Round(Math.Clamp(alpha, 0f, 1f) * 255f));
            case BraretorBlendMode.Erase:
                // The alpha is not clamped here because Erase clamps it. A source with A 255 and
                // alpha 0.5 halves the destination alpha.
                return Erase(destination, source.A / 255f * alpha);
        }

        var sourceAlpha = source.A / 255f * Math.Clamp(alpha, 0f, 1f);

        if (sourceAlpha <= 0f)
            return destination;

        var destinationAlpha = destination.A / 255f;
        var sourceColor = new Vector3(source.R, source.G, source.B) * (1f / 255f);
        var backdropColor = new Vector3(destination.R, destination.G, destination.B) * (1f / 255f);

        // Over a transparent backdrop the source colour is used unchanged. Otherwise the clamped
        // blend result is weighted by backdrop alpha, so with backdrop alpha 0.5 it lands halfway
        // between the source colour and the blend result.
        var mixed = destinationAlpha <= 0f
            ? sourceColor
            : Vector3.Lerp(
                sourceColor,
                Vector3.Clamp(BlendColor(backdropColor, sourceColor, mode), Vector3.Zero, Vector3.One),
                destinationAlpha);

        // outAlpha is at least sourceAlpha, which is positive past the early return, so the scale
        // by 255/outAlpha never divides by zero.
        var outAlpha = sourceAlpha + destinationAlpha * (1f - sourceAlpha);
        var result = (mixed * sourceAlpha + backdropColor * (destinationAlpha * (1f - sourceAlpha))) * (255f / outAlpha);

        return new BraretorRgba32(
            BraretorRgba32.ClampToByte(result.X),
            BraretorRgba32.ClampToByte(result.Y),
            BraretorRgba32.ClampToByte(result.Z),
            BraretorRgba32.ClampToByte(outAlpha * 255f));
    }

    public static void BlendRow(
        ReadOnlySpan<BraretorRgba32> source,
        Span<BraretorRgba32> destination,
        BraretorBlendMode mode,
        float opacity = 1f,
        ReadOnlySpan<byte> coverage = default)
    {
        if (destination.Length < source.Length)
            throw new ArgumentException("The destination row is shorter than the source row.", nameof(destination));

        // An empty coverage span means full coverage for every pixel.
        if (!coverage.IsEmpty && coverage.Length < source.Length)
            throw new ArgumentException("The coverage row is shorter than the source row.", nameof(coverage));

        opacity = Math.Clamp(opacity, 0f, 1f);

        // Zero opacity leaves the destination untouched, even for Copy.
        if (opacity <= 0f)
            return;

        if (coverage.IsEmpty)
        {
            if (mode == BraretorBlendMode.Copy && opacity >= 1f)
            {
                // Only the first source.Length destination pixels are written; any longer tail is
                // left alone.
                source.CopyTo(destination);
                return;
            }

            for (var index = 0; index < source.Length; index++)
            {
                var sample = source[index];

                // A fully transparent sample would return the destination unchanged in every mode
                // except Copy. Copy must still run because it can clear the destination.
                if (sample.A == 0 && mode != BraretorBlendMode.Copy)
                    continue;

                destination[index] = Blend(destination[index], sample, mode, opacity);
            }

            return;
        }

        for (var index = 0; index < source.Length; index++)
        {
            var amount = coverage[index];

            if (amount == 0)
                continue;

            var sample = source[index];

            if (sample.A == 0 && mode != BraretorBlendMode.Copy)
                continue;

            // Coverage scales opacity, so opacity 1 with coverage 128 gives about 0.502.
            destination[index] = Blend(
                destination[index],
                sample,
                mode,
                amount == 255 ? opacity : opacity * amount / 255f);
        }
    }

    /// <summary>
    /// Channels are in 0..1, with cb as the backdrop and cs as the source. Overlay is HardLight
    /// with the arguments swapped, and any mode not listed returns the source colour.
    /// </summary>
    internal static Vector3 BlendColor(Vector3 cb, Vector3 cs, BraretorBlendMode mode) => mode switch
    {
        BraretorBlendMode.Multiply => cb * cs,
        BraretorBlendMode.Screen => cb + cs - cb * cs,
        BraretorBlendMode.Overlay => new Vector3(
            HardLight(cs.X, cb.X),
            HardLight(cs.Y, cb.Y),
            HardLight(cs.Z, cb.Z)),
        BraretorBlendMode.Darken => Vector3.Min(cb, cs),
        BraretorBlendMode.Lighten => Vector3.Max(cb, cs),
        BraretorBlendMode.ColorDodge => new Vector3(
            ColorDodge(cb.X, cs.X),
            ColorDodge(cb.Y, cs.Y),
            ColorDodge(cb.Z, cs.Z)),
        BraretorBlendMode.ColorBurn => new Vector3(
            ColorBurn(cb.X, cs.X),
            ColorBurn(cb.Y, cs.Y),
            ColorBurn(cb.Z, cs.Z)),
        BraretorBlendMode.HardLight => new Vector3(
            HardLight(cb.X, cs.X),
            HardLight(cb.Y, cs.Y),
            HardLight(cb.Z, cs.Z)),
        BraretorBlendMode.SoftLight => new Vector3(
            SoftLight(cb.X, cs.X),
            SoftLight(cb.Y, cs.Y),
            SoftLight(cb.Z, cs.Z)),
        BraretorBlendMode.Difference => Vector3.Abs(cb - cs),
        BraretorBlendMode.Exclusion => cb + cs - 2 * cb * cs,
        BraretorBlendMode.Hue => SetLum(SetSat(cs, Sat(cb)), Lum(cb)),
        BraretorBlendMode.Saturation => SetLum(SetSat(cb, Sat(cs)), Lum(cb)),
        BraretorBlendMode.Color => SetLum(cs, Lum(cb)),
        BraretorBlendMode.Luminosity => SetLum(cb, Lum(cs)),
        BraretorBlendMode.Add => Vector3.Min(cb + cs, Vector3.One),
        _ => cs
    };

    /// <summary>
    /// Example: cb 0.5 with cs 0.75 takes the screen branch, Screen(0.5, 0.5) = 0.75.
    /// </summary>
    private static float HardLight(float cb, float cs) =>
        cs <= 0.5f ? cb * 2 * cs : Screen(cb, 2 * cs - 1);

    private static float Screen(float cb, float cs) => cb + cs - cb * cs;

    /// <summary>
    /// A black backdrop stays 0 and a white source gives 1. Otherwise the result is cb/(1-cs)
    /// capped at 1, so cb 0.25 with cs 0.5 gives 0.5.
    /// </summary>
    private static float ColorDodge(float cb, float cs) =>
        cb <= 0f ? 0f : cs >= 1f ? 1f : MathF.Min(1f, cb / (1f - cs));

    /// <summary>
    /// Mirror of ColorDodge. cb 0.75 with cs 0.5 gives 1 - min(1, 0.25/0.5) = 0.5.
    /// </summary>
    private static float ColorBurn(float cb, float cs) =>
        cb >= 1f ? 1f : cs <= 0f ? 0f : 1f - MathF.Min(1f, (1f - cb) / cs);

    private static float SoftLight(float cb, float cs)
    {
        if (cs <= 0.5f)
            return cb - (1 - 2 * cs) * cb * (1 - cb);

        // Above mid-grey the backdrop moves toward degree: a cubic for dark backdrops, the square
        // root otherwise. cb 0.25 with cs 1 gives degree 0.5 and a result of 0.5.
        float degree = cb <= 0.25f
            ? ((16 * cb - 12) * cb + 4) * cb
            : MathF.Sqrt(cb);

        return cb + (2 * cs - 1) * (degree - cb);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float Lum(Vector3 c) => 0.3f * c.X + 0.59f * c.Y + 0.11f * c.Z;

    /// <summary>
    /// Pulls out-of-range channels back toward the luminance value, scaling about it so luminance
    /// is kept. The 0.000001 margin avoids dividing by a near-zero spread.
    /// </summary>
    private static Vector3 ClipColor(Vector3 c)
    {
        var luminance = Lum(c);
        var minimum = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        var maximum = MathF.Max(c.X, MathF.Max(c.Y, c.Z));

        if (minimum < 0f && luminance - minimum > 0.000001f)
            c = new Vector3(luminance) + (c - new Vector3(luminance)) * (luminance / (luminance - minimum));

        if (maximum > 1f && maximum - luminance > 0.000001f)
            c = new Vector3(luminance) + (c - new Vector3(luminance)) * ((1f - luminance) / (maximum - luminance));

        return c;
    }

    /// <summary>
    /// Shifts every channel by the same amount to hit luminance l, then clips any channel that left
    /// 0..1.
    /// </summary>
    private static Vector3 SetLum(Vector3 c, float l) => ClipColor(c + new Vector3(l - Lum(c)));

    private static float Sat(Vector3 c) => MathF.Max(c.X, MathF.Max(c.Y, c.Z)) -
                                           MathF.Min(c.X, MathF.Min(c.Y, c.Z));

    private static Vector3 SetSat(Vector3 c, float s)
    {
        var hi = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        var lo = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        var range = hi - lo;

        // Rescales the channel spread to s with the lowest channel at 0. For example, (0.2, 0.4,
        // 0.6) with s 0.2 becomes (0, 0.1, 0.2). A grey input becomes black, and SetLum then
        // restores the luminance.
        return range <= 0.000001f ? Vector3.Zero : (c - new Vector3(lo)) * (s / range);
    }

    /// <summary>
    /// Non-premultiplied over, computed in 0..255 channel units. Red at A 128 with alpha 1 over
    /// opaque black gives source alpha about 0.502, out alpha 1 and R about 128.
    /// </summary>
    public static BraretorRgba32 SourceOver(BraretorRgba32 destination, BraretorRgba32 source, float alpha)
    {
        var sourceAlpha = source.A / 255f * Math.Clamp(alpha, 0f, 1f);
        if (sourceAlpha <= 0f)
            return destination;

        var destinationAlpha = destination.A / 255f;
        var outAlpha = sourceAlpha + destinationAlpha * (1f - sourceAlpha);

        if (outAlpha <= 0f)
            return BraretorRgba32.Transparent;

        var inverse = 1f / outAlpha;

        return new BraretorRgba32(
            BraretorRgba32.ClampToByte((source.R * sourceAlpha + destination.R * destinationAlpha * (1f - sourceAlpha)) * inverse),
            BraretorRgba32.ClampToByte((source.G * sourceAlpha + destination.G * destinationAlpha * (1f - sourceAlpha)) * inverse),
            BraretorRgba32.ClampToByte((source.B * sourceAlpha + destination.B * destinationAlpha * (1f - sourceAlpha)) * inverse),
            BraretorRgba32.ClampToByte(outAlpha * 255f));
    }

    public static BraretorRgba32 Erase(BraretorRgba32 destination, float alpha)
    {
        var value = Math.Clamp(alpha, 0f, 1f);

        if (value <= 0f)
            return destination;

        // Only alpha shrinks and the colour is kept, so A 200 erased at 0.25 becomes 150.
        return destination.WithAlpha(BraretorRgba32.ClampToByte(destination.A * (1f - value)));
    }

    /// <summary>
    /// Must be disposed to give its rented table back to the pool. Apply may be called any number
    /// of times before that.
    /// </summary>
    internal sealed class SolidFill : IDisposable
    {
        private readonly BraretorRgba32 _color;
        private readonly float _alpha;
        private readonly bool _replaces;
        /// <summary>
        /// Three 256-entry blocks for R, G and B, rented lazily. ArrayPool may hand back a longer
        /// array, and only the first 768 bytes are used.
        /// </summary>
        private byte[]? _tables;
        private byte _opaqueAlpha;

        private SolidFill(BraretorRgba32 color, float alpha)
        {
            _color = color;
            _alpha = alpha;
            // An opaque colour at full alpha replaces every destination outright.
            _replaces = color.A == 255 && Math.Clamp(alpha, 0f, 1f) == 1f;
        }

        public static SolidFill Create(BraretorRgba32 color, float alpha) => new(color, alpha);

        public BraretorRgba32 Apply(BraretorRgba32 destination)
        {
            if (_replaces)
                return _color;

            // The tables assume an opaque destination, so partly transparent pixels fall back to a
            // direct SourceOver.
            if (destination.A != 255)
                return SourceOver(destination, _color, _alpha);

            var tables = _tables ?? BuildOpaqueTables();
            return new BraretorRgba32(tables[destination.R], tables[256 + destination.G],
                tables[512 + destination.B], _opaqueAlpha);
        }

        public void Dispose()
        {
            if (_tables is not null)
                System.Buffers.ArrayPool<byte>.Shared.Return(_tables);

            // Clearing the field makes a later Apply rent and rebuild the tables rather than reuse
            // a returned array.
            _tables = null;
        }

        private byte[] BuildOpaqueTables()
        {
            var tables = System.Buffers.ArrayPool<byte>.Shared.Rent(768);

            // Over an opaque destination each output channel depends only on that same input
            // channel, so compositing over greys fills all three tables. The output alpha is
            // identical for every entry and is kept in _opaqueAlpha.
            for (var channel = 0; channel < 256; channel++)
            {
                var result = SourceOver(
                    new BraretorRgba32((byte)channel, (byte)channel, (byte)channel, 255), _color, _alpha);
                tables[channel] = result.R;
                tables[256 + channel] = result.G;
                tables[512 + channel] = result.B;
                _opaqueAlpha = result.A;
            }

            return _tables = tables;
        }
    }
}
