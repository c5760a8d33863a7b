namespace Bit.Braretor;

using System.Numerics;

/// <summary>
/// Lifts or crushes the shadows and the highlights largely independently. Each end is weighted by how dark or light the pixel is, using Rec.709 luminance.
/// </summary>
public sealed class BraretorShadowsHighlightsAdjustment : BraretorPointOperation
{
    public BraretorShadowsHighlightsAdjustment(float shadows, float highlights)
    {
        Shadows = Math.Clamp(shadows, -1, 1);
        Highlights = Math.Clamp(highlights, -1, 1);
    }

    public float Shadows { get; }
    public float Highlights { get; }
    public override string Name => "Shadows/Highlights";
    public override bool IsIdentity => Shadows == 0 && Highlights == 0;

    public override void ProcessRow(Span<Vector4> pixels)
    {
        var luma = new Vector4(0.2126f, 0.7152f, 0.0722f, 0);
        // Halving limits the full slider to a shift of 0.5 at pure black or white.
        var shadows = Shadows * .5f;
        var highlights = Highlights * .5f;
        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            var luminance = Math.Clamp(Vector4.Dot(pixel, luma), 0f, 1f);
            // At mid-grey both weights are 0.25, so shadows set to 1 adds 0.125 there.
            var shadowWeight = (1 - luminance) * (1 - luminance);   // most weight at black
            var highlightWeight = luminance * luminance;            // most weight at white
            var delta = shadows * shadowWeight + highlights * highlightWeight;
            // The same delta goes to every channel, so channel differences are kept. Alpha passes
            // through.
            pixels[i] = new(pixel.X + delta, pixel.Y + delta, pixel.Z + delta, pixel.W);
        }
    }
}
