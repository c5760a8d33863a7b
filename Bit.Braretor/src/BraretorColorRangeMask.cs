namespace Bit.Braretor;

/// <summary>
/// A selection of every pixel close in colour to one you pick: the image the
/// selection is made from is the image the mask is applied to, so this is the
/// colour picker's sibling.
/// </summary>
/// <remarks>
/// <para>
/// Distance is measured in sRGB, the same space the document throughout
/// <c>BraretorImageBuffer</c> is in; a distance in that space is what an eye
/// reads as "this much colour away".
/// </para>
/// </remarks>
public sealed record BraretorColorRangeMask : BraretorMask
{
    /// <summary>
    /// Select everything close to <paramref name="Color"/> in the enclosing
    /// document. The tolerance reaches a little past the exact colour by
    /// default (see <see cref="Tolerance"/>).
    /// </summary>
    public BraretorColorRangeMask(BraretorRgba32 Color)
    {
        this.Color = Color;
        // Defaults: pixels within 0.15 are fully selected and coverage fades to zero at 0.25.
        Tolerance = 0.15f;
        Softness = 0.1f;
    }

    /// <summary>The chosen colour, in sRGB at the enclosing document's own bit depth.</summary>
    public BraretorRgba32 Color { get; }

    /// <summary>
    /// How far from <see cref="Color"/>, in the 0–1 range
    /// <see cref="Distance"/> returns, a pixel still counts as
    /// fully selected. Beyond <c>Tolerance + Softness</c> it counts as not
    /// selected at all.
    /// </summary>
    public float Tolerance { get => field; init => field = float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f); }

    /// <summary>
    /// How far past <see cref="Tolerance"/> the selection still fades out
    /// over, instead of flipping on at a single colour-distance. Zero selects
    /// exactly the close pixels and nothing else.
    /// </summary>
    public float Softness { get => field; init => field = float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f); }

    /// <inheritdoc/>
    public override string Kind => "Colour range";

    private protected override bool DrawsWindows => true;

    protected internal override void RenderCoverage(BraretorMaskBuffer target, BraretorMaskRenderContext context)
    {
        var source = context.RequireSource("colour range");

        var color = Color;
        var tolerance = Tolerance;
        var softness = Softness;
        var window = context.Window;
        // The window.Width × 2 figure is passed as the per-row work estimate used to split rows
        // across threads.
        BraretorParallelRows.For(context.Operation,
            window.Top,
            window.Bottom,
            window.Width * 2L,
            (first, last, operation) =>
            {
                for (var y = first; y < last; y++)
                {
                    // Cancellation is checked every 64 rows in each chunk to keep the check off
                    // the hot loop.
                    if (((y - first) & 63) == 0)
                    {
                        operation.ThrowIfCancellationRequested();
                    }
                    var sourceRow = source.GetRow(y).Slice(window.Left, window.Width);
                    // Source rows use canvas coordinates while target rows are offset by
                    // window.Top.
                    var row = target.GetRow(y - window.Top);
                    for (var x = 0; x < row.Length; x++)
                    {
                        var distance = Distance(sourceRow[x], color);
                        ref var cell = ref row[x];
                        // With zero softness the test is a hard threshold; otherwise coverage
                        // falls linearly, e.g. tolerance 0.15, softness 0.1, distance 0.2 gives 1
                        // − 0.05/0.1 = 0.5, about 128.
                        cell = distance <= tolerance
                            ? (byte)255
                            : softness <= 0f
                                ? (byte)0
                                : BraretorRgba32.ClampToByte(Math.Max(0f, 1f - (distance - tolerance) / softness) * 255f);
                    }
                }
            });
    }

    /// <summary>
    /// Perceptual colour distance, 0 for identical and 1 for the farthest
    /// apart two sRGB colours can be.
    /// </summary>
    /// <remarks>
    /// The squared channel differences are weighted by the mean red level
    /// of the two colours.
    /// </remarks>
    internal static float Distance(BraretorRgba32 a, BraretorRgba32 b)
    {
        var redMean = (a.R + b.R) * 0.5f * (1f / 255f);
        var deltaRed = (a.R - b.R) * (1f / 255f);
        var deltaGreen = (a.G - b.G) * (1f / 255f);
        var deltaBlue = (a.B - b.B) * (1f / 255f);
        // Dividing by 3 scales the result to at most 1: black to white gives sqrt(2.5 + 4 + 2.5) =
        // 3.
        return MathF.Sqrt((2f + redMean) * deltaRed * deltaRed + 4f * deltaGreen * deltaGreen + (3f - redMean) * deltaBlue * deltaBlue) / 3f;
    }
}
