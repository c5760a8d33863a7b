using System.Runtime.InteropServices;

namespace Bit.Braretor;

/// <summary>The glyphs of one run being shaped, in logical order.</summary>
internal sealed class BraretorGlyphBuffer
{
    private readonly List<BraretorShapingGlyph> _glyphs = [];

    public int Count => _glyphs.Count;

    public void Add(BraretorShapingGlyph glyph) => _glyphs.Add(glyph);

    public void Insert(int index, BraretorShapingGlyph glyph) => _glyphs.Insert(index, glyph);

    public void RemoveAt(int index) => _glyphs.RemoveAt(index);

    /// <summary>The glyphs in place; valid until the buffer's length changes.</summary>
    public Span<BraretorShapingGlyph> AsSpan() => CollectionsMarshal.AsSpan(_glyphs);
}
