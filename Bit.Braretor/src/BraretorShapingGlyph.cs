namespace Bit.Braretor;

/// <summary>A glyph in the shaping buffer: its id, source scalar, feature mask and positioning in design units.</summary>
internal struct BraretorShapingGlyph
{
    public ushort Glyph;

    /// <summary>The logical index of the scalar the glyph came from (the first one, for a ligature).</summary>
    public int Cluster;

    /// <summary>The feature bits that apply to the glyph; a feature runs where its mask shares a bit.</summary>
    public uint Mask;

    /// <summary>A default-ignorable scalar: kept for its cluster but neither drawn nor advancing.</summary>
    public bool Hidden;

    /// <summary>The GDEF glyph class: 1 base, 2 ligature, 3 mark, 4 component, 0 unclassified.</summary>
    public int GlyphClass;

    /// <summary>The GDEF mark attachment class.</summary>
    public int MarkClass;

    /// <summary>The number of components of a ligature formed by substitution.</summary>
    public int Components;

    public int XAdvance;
    public int XOffset;
    public int YOffset;

    /// <summary>The buffer index of the glyph a mark is attached to, or -1.</summary>
    public int AttachTo;

    /// <summary>The mark's offset from the origin of the glyph it is attached to.</summary>
    public int AttachDx;
    public int AttachDy;
}
