namespace Bit.Braretor;

/// <summary>One line of text, shaped and reordered for display.</summary>
/// <param name="Glyphs">The line's glyphs placed at their pen positions, in visual order.</param>
/// <param name="Width">The extent of the line in pixels, excluding the tracking after its last glyph.</param>
/// <param name="Ascent">The largest ascender among the line's fonts, in pixels.</param>
/// <param name="Descent">The largest descender among the line's fonts, as a positive number of pixels.</param>
internal sealed record BraretorShapedLine(
    BraretorPlacedGlyph[] Glyphs,
    float Width,
    float Ascent,
    float Descent);
