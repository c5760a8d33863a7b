namespace Bit.Braretor;

/// <summary>
/// Immutable style: scaling and edits go through with-expressions, so one instance can be shared by
/// many annotations.
/// </summary>
public sealed record BraretorTextStyle
{
    public string FontFamily { get; init; } = "sans-serif";
    public float FontSize { get; init; } = 16f;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public BraretorRgba32? FillColor { get; init; } = BraretorRgba32.Black;
    public BraretorRgba32? StrokeColor { get; init; }
    public BraretorStrokeStyle Stroke { get; init; } = BraretorStrokeStyle.Default;
    public BraretorTextAlignment Alignment { get; init; }
    public BraretorTextBaseline Baseline { get; init; }
    public float LineHeight { get; init; } = 1.2f;
    public float LetterSpacing { get; init; }
    public float? MaxWidth { get; init; }

    /// <summary>
    /// Scale the absolute lengths (font size, letter spacing, max width
    /// and stroke weight) by the given factor.
    /// </summary>
    public BraretorTextStyle ForScale(double scale)
    {
        // Returning the same instance at scale 1 avoids an allocation on the common unscaled
        // render path.
        if (scale == 1d) return this;

        // The stroke weight is an absolute length like the font size:
        // scaled with the same factor so stroked text stays
        // proportionate to the rendered glyphs.
        BraretorTextStyle scaled = this with
        {
            FontSize = (float)(FontSize * scale),
            LetterSpacing = (float)(LetterSpacing * scale),
            MaxWidth = MaxWidth is { } maxWidth ? (float)(maxWidth * scale) : null,
            Stroke = Stroke.ForScale(scale),
        };
        // LineHeight is not scaled: it is a multiplier of FontSize, so it follows the new size on
        // its own.
        return scaled;
    }
}
