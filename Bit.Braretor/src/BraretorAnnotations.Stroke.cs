namespace Bit.Braretor;

/// <summary>The outline used by the shape annotations (<see cref="BraretorPolygonAnnotation"/>, rectangles, and so on).</summary>
public sealed record BraretorShapeStyle
{
    /// <remarks>
    /// <see langword="null"/> means the outline is not drawn at all: the shape is a fill-only form, and
    /// <see cref="BraretorPolygonAnnotation.Closed"/> decides whether it is filled.
    /// </remarks>
    public System.Nullable<BraretorRgba32> StrokeColor
    {
        get;
        init
        {
            field = value;
        }
    } = new BraretorRgba32(230, 40, 40, 255);


    /// <remarks><see langword="null"/> means the shape is outline-only and the interior shows through wherever the
    /// surrounding layers allow.</remarks>
    public System.Nullable<BraretorRgba32> FillColor
    {
        // With no initializer this is null, so shapes have no fill unless one is set.
        get;
        init
        {
            field = value;
        }
    }


    /// <remarks>Defaults to a plain 3 px outline.</remarks>
    public BraretorStrokeStyle Stroke
    {
        get;
        init
        {
            field = value;
        }
    } = new()
    {
        Width = 3f,
    };


    /// <summary>The shared default: a red, 3 px outline with no fill.</summary>
    public static BraretorShapeStyle Default { get; } = new();


    /// <summary>This style with <see cref="Stroke"/> magnified as if the annotation it belongs to had been enlarged
    /// by <paramref name="scale"/>.</summary>
    /// <remarks>Colours carry no size and pass through unchanged.</remarks>
    public BraretorShapeStyle ForScale(double scale)
    {
        if (scale == 1d)
        {
            return this;
        }
        // The colours are copied unchanged; only the stroke is rescaled.
        return this with
        {
            Stroke = Stroke.ForScale(scale),
        };
    }
}
