/*
 * Pushes each pixel's non-maximum channels away from the maximum channel, or toward it for
 * negative amounts, scaled more strongly for pixels close to grey.
 */
namespace Bit.Braretor;

using System.Numerics;

/// <summary>Saturates muted colours more than already-saturated ones. <c>0</c> is neutral.</summary>
public sealed class BraretorVibranceAdjustment : BraretorPointOperation
{
    public BraretorVibranceAdjustment(float amount) => Amount = Math.Clamp(amount, -1f, 1f);

    public float Amount { get; }
    public override string Name => "Vibrance";
    public override bool IsIdentity => Amount == 0;

    public override void ProcessRow(Span<Vector4> pixels)
    {
        var amount = Amount;
        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            var max = MathF.Max(pixel.X, MathF.Max(pixel.Y, pixel.Z));
            var mean = (pixel.X + pixel.Y + pixel.Z) / 3;
            var saturation = Math.Clamp((max - mean) * 1.5f, 0f, 1f);
            var boost = (1 - saturation) * amount * .6f;
            // With amount 1 and pixel (0.6, 0.5, 0.5), saturation is 0.1 and boost is 0.54, so
            // green and blue fall to 0.446 while red, the maximum, and alpha stay put.
            pixel.X += (pixel.X - max) * boost;
            pixel.Y += (pixel.Y - max) * boost;
            pixel.Z += (pixel.Z - max) * boost;
            pixels[i] = pixel;
        }
    }
}
