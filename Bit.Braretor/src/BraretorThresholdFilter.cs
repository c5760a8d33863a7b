namespace Bit.Braretor;

using System.Numerics;

/// <summary>Reduces the image to pure black and white: a pixel becomes white when its luminance reaches <paramref name="level"/>, otherwise black.</summary>
public sealed class BraretorThresholdFilter : BraretorPointOperation
{
    /// <summary>
    /// Levels outside 0–1 are clamped.
    /// </summary>
    public BraretorThresholdFilter(float level = .5f) => Level = Math.Clamp(level, 0f, 1f);

    public float Level { get; }
    public override string Name => "Threshold";

    public override void ProcessRow(Span<Vector4> pixels)
    {
        var luma = new Vector4(0.2126f, 0.7152f, 0.0722f, 0);
        var level = Level;
        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            // The comparison is >=, so luminance exactly at the level turns white, and level 0
            // whitens every pixel with non-negative luminance. Luminance is not clamped here.
            // Alpha is kept.
            var value = Vector4.Dot(pixel, luma) >= level ? 1f : 0f;
            pixels[i] = new(value, value, value, pixel.W);
        }
    }
}
