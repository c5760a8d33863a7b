namespace Bit.Braretor;

/// <summary>What annotations draw with: the text rasterizer and the scale of the render.</summary>
public sealed class BraretorAnnotationRenderContext
{
    public BraretorAnnotationRenderContext(IBraretorTextRasterizer? textRasterizer = null, double scale = 1d)
    {
        TextRasterizer = textRasterizer;
        Scale = scale;
    }

    public IBraretorTextRasterizer? TextRasterizer { get; }

    /// <summary>Document coordinates times this give pixels of the target.</summary>
    public double Scale { get; }

    public BraretorOperationContext Operation { get; init; } = BraretorOperationContext.Default;
}
