using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bit.Braretor;

/// <summary>A straight (not premultiplied) 8-bit RGBA pixel, laid out R, G, B, A in memory.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct BraretorRgba32(byte R, byte G, byte B, byte A = 255)
{
    public static BraretorRgba32 Transparent => default;

    public static BraretorRgba32 Black => new(0, 0, 0, 255);

    public static BraretorRgba32 White => new(255, 255, 255, 255);

    /// <summary>The pixel packed as 0xAABBGGRR, the little-endian reading of its four bytes.</summary>
    public uint PackedValue => (uint)(R | (G << 8) | (B << 16) | (A << 24));

    public static BraretorRgba32 FromPacked(uint value) =>
        new((byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24));

    public BraretorRgba32 WithAlpha(byte alpha) => new(R, G, B, alpha);

    /// <summary>Rounds and clamps a 0..255 value to a byte; NaN gives 0.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ClampToByte(float value) =>
        value >= 255F ? (byte)255 : value > 0F ? (byte)(value + 0.5F) : (byte)0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ClampToByte(double value) => ClampToByte((float)value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ClampToByte(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>Formats as #rrggbb, or #rrggbbaa when not opaque or when <paramref name="includeAlpha"/> is set.</summary>
    public string ToHex(bool includeAlpha = false) =>
        A == 255 && !includeAlpha ? $"#{R:x2}{G:x2}{B:x2}" : $"#{R:x2}{G:x2}{B:x2}{A:x2}";

    /// <summary>Parses #RGB, #RGBA, #RRGGBB or #RRGGBBAA (the # is optional).</summary>
    public static bool TryParseHex(string? text, out BraretorRgba32 color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var span = text.AsSpan().Trim();
        if (span.StartsWith("#"))
        {
            span = span[1..];
        }

        if (!uint.TryParse(span, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
        {
            return false;
        }

        switch (span.Length)
        {
            case 3:
                color = new((byte)(((v >> 8) & 0xF) * 17), (byte)(((v >> 4) & 0xF) * 17), (byte)((v & 0xF) * 17));
                return true;
            case 4:
                color = new((byte)(((v >> 12) & 0xF) * 17), (byte)(((v >> 8) & 0xF) * 17), (byte)(((v >> 4) & 0xF) * 17), (byte)((v & 0xF) * 17));
                return true;
            case 6:
                color = new((byte)(v >> 16), (byte)(v >> 8), (byte)v);
                return true;
            case 8:
                color = new((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
                return true;
            default:
                return false;
        }
    }

    public override string ToString() => ToHex();
}
