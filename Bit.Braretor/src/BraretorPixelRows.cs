/*
 * Converts pixel rows between 8-bit RGBA and Vector4 values in 0..1, with a straight and a
 * premultiplied form in each direction, so a premultiplied load pairs with an unpremultiplied
 * store. Each method walks the source span, so the destination must be at least as long.
 */
using System.Numerics;

namespace Bit.Braretor;

/// <summary>Converts rows between RGBA8 and floating-point RGBA in 0..1.</summary>
public static class BraretorPixelRows
{
    private const float ToUnit = 1F / 255F;

    public static void Load(ReadOnlySpan<BraretorRgba32> source, Span<Vector4> destination)
    {
        for (var i = 0; i < source.Length; i++)
        {
            var p = source[i];
            destination[i] = new Vector4(p.R, p.G, p.B, p.A) * ToUnit;
        }
    }

    /// <summary>Loads with the colour multiplied by alpha.</summary>
    public static void LoadPremultiplied(ReadOnlySpan<BraretorRgba32> source, Span<Vector4> destination)
    {
        for (var i = 0; i < source.Length; i++)
        {
            var p = source[i];
            var a = p.A * ToUnit;
            // Example: (255, 0, 0, 128) loads as about (0.502, 0, 0, 0.502).
            destination[i] = new Vector4(p.R * ToUnit * a, p.G * ToUnit * a, p.B * ToUnit * a, a);
        }
    }

    /// <summary>Stores with rounding and clamping to 0..255.</summary>
    public static void Store(ReadOnlySpan<Vector4> source, Span<BraretorRgba32> destination)
    {
        for (var i = 0; i < source.Length; i++)
        {
            var v = source[i] * 255F;
            destination[i] = new BraretorRgba32(
                BraretorRgba32.ClampToByte(v.X), BraretorRgba32.ClampToByte(v.Y), BraretorRgba32.ClampToByte(v.Z), BraretorRgba32.ClampToByte(v.W));
        }
    }

    /// <summary>Stores premultiplied values, dividing the colour by alpha.</summary>
    public static void StoreUnpremultiplied(ReadOnlySpan<Vector4> source, Span<BraretorRgba32> destination)
    {
        for (var i = 0; i < source.Length; i++)
        {
            var v = source[i];
            // Zero or negative alpha leaves no colour to recover, so the pixel becomes all-zero.
            if (v.W <= 0F)
            {
                destination[i] = default;
                continue;
            }

            // Alpha above 1 is treated as 1 in the divisor: (0.25, 0, 0, 0.5) gives a scale of 510
            // and a red of 127.5 before ClampToByte.
            var scale = 255F / MathF.Min(v.W, 1F);
            destination[i] = new BraretorRgba32(
                BraretorRgba32.ClampToByte(v.X * scale), BraretorRgba32.ClampToByte(v.Y * scale),
                BraretorRgba32.ClampToByte(v.Z * scale), BraretorRgba32.ClampToByte(v.W * 255F));
        }
    }
}
