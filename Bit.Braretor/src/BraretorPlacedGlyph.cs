namespace Bit.Braretor;

/// <summary>A glyph of a shaped line at its pen position in pixels, relative to the line's baseline origin (y down).</summary>
internal readonly record struct BraretorPlacedGlyph(BraretorFontFile Font, ushort Glyph, float X, float Y);
