using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

/// <summary>
/// Every member here throws NotSupportedException when called, so no property or method yields a
/// value. Callers must not rely on any of them returning.
/// </summary>
public sealed class BraretorFontFile
{
    /// <summary>Design units per em, which scales glyph outlines to pixels.</summary>
    public int UnitsPerEm { [MethodImpl(MethodImplOptions.NoInlining)] get => throw new NotSupportedException("Linked away"); }

    /// <summary>
    /// Both getters throw like the rest, so vertical metrics cannot be read from this type.
    /// </summary>
    public int Ascender { [MethodImpl(MethodImplOptions.NoInlining)] get => throw new NotSupportedException("Linked away"); }
    public int Descender { [MethodImpl(MethodImplOptions.NoInlining)] get => throw new NotSupportedException("Linked away"); }

    public bool HasKerning { [MethodImpl(MethodImplOptions.NoInlining)] get => throw new NotSupportedException("Linked away"); }

    /// <summary>
    /// Glyph lookup, advance, kerning and outline calls all throw before using their arguments.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ushort GetGlyphIndex(int codePoint) => throw new NotSupportedException("Linked away");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasGlyph(int codePoint) => throw new NotSupportedException("Linked away");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAdvanceWidth(ushort glyphIndex) => throw new NotSupportedException("Linked away");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetKerning(ushort left, ushort right) => throw new NotSupportedException("Linked away");

    internal BraretorOpenTypeLayout Layout { [MethodImpl(MethodImplOptions.NoInlining)] get => throw new NotSupportedException("Linked away"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BraretorGlyphOutline GetGlyphOutline(ushort glyphIndex) => throw new NotSupportedException("Linked away");
}
