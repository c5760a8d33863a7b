namespace Bit.Braretor;

/// <summary>
/// Multiplies an image's alpha by a rendered mask: where the mask is zero the image is fully transparent.
/// </summary>
public sealed class BraretorAlphaMaskOperation : BraretorImageOperation
{
    /// <summary>
    /// Creates the operation.
    /// </summary>
    public BraretorAlphaMaskOperation(BraretorMask mask)
    {
        // Rejects null here so that Apply and ForScale can rely on Mask being set.
        Mask = mask ?? throw new ArgumentNullException(nameof(mask));
    }

    /// <summary>
    /// The mask, in the coordinates of the image the operation is applied to.
    /// </summary>
    public BraretorMask Mask { get; }

    /// <inheritdoc />
    public override string Name => "Mask";

    /// <inheritdoc />
    public override BraretorImageBuffer Apply(BraretorImageBuffer source, BraretorOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The copy may be the source buffer itself, which is why the failure path below checks for
        // that before disposing.
        var result = GetMutableCopy(source, context);

        try
        {
            // Progress is reported here once, at the end, not from inside the mask render.
            using var mask = Mask.Render(source.Size, source, context.WithProgress(null));

            mask.ApplyToAlpha(result);
            context.ReportProgress(1d);

            return result;
        }
        catch
        {
            // Only a new copy is disposed; the caller still owns the source buffer.
            if (result != source)
            {
                result.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// At another scale, uses the mask scaled by the same factor.
    /// </summary>
    public override IBraretorImageOperation ForScale(double scale) =>
        scale == 1 ? this : new BraretorAlphaMaskOperation(Mask.ForScale(scale));

    /// <inheritdoc />
    public override string ToString() => $"Mask({Mask.Kind})";
}
