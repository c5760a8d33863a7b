/*
 * Holds a quantized image's palette and index bytes. TranslucentCount counts leading palette
 * entries with alpha below 255 and stops at the first opaque one.
 */
namespace Bit.Braretor;

public sealed record BraretorQuantizedImage(BraretorRgba32[] Palette, byte[] Indices, bool IsExact)
{
    public int TranslucentCount
    {
        get
        {
            var index = 0;
            while (index < Palette.Length && Palette[index].A < 255)
                index++;
            return index;
        }
    }
}
