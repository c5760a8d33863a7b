namespace Bit.Braretor;

/// <summary>
/// Per-drag styling captured from the editor's UI when a vector tool begins.
/// </summary>
public sealed record BraretorEditorToolSettings
{
    /// <summary>
    /// Gets or sets the stroke color (primary color for drawing tools).
    /// </summary>
    public BraretorRgba32 StrokeColor { get; init; } = new(230, 40, 40, 255);

    /// <summary>
    /// Gets or sets the fill color for shape tools.
    /// </summary>
    public BraretorRgba32 FillColor { get; init; } = new(230, 40, 40, 60);

    /// <summary>
    /// Gets or sets whether shape tools fill their shape.
    /// </summary>
    public bool Filled { get; init; }

    /// <summary>
    /// Gets or sets the stroke width in image pixels.
    /// </summary>
    public float StrokeWidth { get; init; } = 4;

    /// <summary>
    /// Gets or sets whether the stroke uses a dash pattern.
    /// </summary>
    public bool Dashed { get; init; }

    /// <summary>
    /// Gets or sets the annotation opacity (0–1).
    /// </summary>
    public float Opacity { get; init; } = 1;

    /// <summary>
    /// Gets or sets the text font size in image pixels.
    /// </summary>
    public float FontSize { get; init; } = 24;

    /// <summary>
    /// Gets the font family for text.
    /// </summary>
    public string FontFamily { get; } = "system-ui, sans-serif";

    /// <summary>
    /// Gets whether text uses bold weight.
    /// </summary>
    public bool Bold { get; }

    /// <summary>
    /// Gets or sets the redaction mode.
    /// </summary>
    public BraretorRedactionMode RedactionMode { get; init; }

    /// <summary>
    /// Gets the redaction strength (pixelation cell size).
    /// </summary>
    public float RedactionStrength { get; } = 14;

    /// <summary>
    /// Gets the highlighter color (typically semi-transparent).
    /// </summary>
    public BraretorRgba32 HighlightColor { get; } = new(255, 235, 59, 110);

    /// <summary>
    /// Gets or sets the brush diameter in image pixels for the brush tool family.
    /// </summary>
    public float BrushSize { get; init; } = 24;

    /// <summary>
    /// Gets or sets the brush hardness (0 = fully soft, 1 = fully hard).
    /// </summary>
    public float BrushHardness { get; init; } = 0.8f;

    /// <summary>
    /// Gets or sets the eraser tool's color-distance tolerance (0–1).
    /// </summary>
    public float Tolerance { get; init; } = 0.12f;

    /// <summary>
    /// Converts the current settings into shape-style parameters.
    /// </summary>
    /// <returns>The shape style.</returns>
    public BraretorShapeStyle ToShapeStyle() => new()
    {
        StrokeColor = StrokeColor,
        FillColor = Filled ? FillColor : null,
        Stroke = new BraretorStrokeStyle
        {
            Width = StrokeWidth,
            Cap = BraretorLineCap.Round,
            Join = BraretorLineJoin.Round,
            DashPattern = Dashed ? [StrokeWidth * 3, StrokeWidth * 2] : null
        }
    };

    /// <summary>
    /// Converts the current settings into text-style parameters.
    /// </summary>
    /// <returns>The text style.</returns>
    public BraretorTextStyle ToTextStyle() => new()
    {
        FontFamily = FontFamily,
        FontSize = FontSize,
        Bold = Bold,
        FillColor = StrokeColor
    };
}
