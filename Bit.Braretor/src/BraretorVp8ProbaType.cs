namespace Bit.Braretor;

/// <summary>The four block types of the VP8 token probabilities (RFC 6386 13.3).</summary>
internal enum BraretorVp8ProbaType
{
    /// <summary>Luma blocks of a 16x16 macroblock, whose DC is carried by the Y2 block.</summary>
    Y1With2 = 0,
    /// <summary>The Y2 block of the luma DC coefficients.</summary>
    Y2 = 1,
    Chroma = 2,
    /// <summary>Luma blocks of a 4x4 macroblock, with their own DC.</summary>
    Y1With0 = 3,
}
