namespace Bit.Braretor;

/// <summary>The Bidi_Class values of UAX #9; the numeric order is the one BraretorUnicodeTables stores.</summary>
internal enum BraretorBidiClass
{
    L,
    R,
    AL,
    EN,
    ES,
    ET,
    AN,
    CS,
    NSM,
    BN,
    B,
    S,
    WS,
    ON,
    LRE,
    LRO,
    RLE,
    RLO,
    PDF,
    LRI,
    RLI,
    FSI,
    PDI,
}

/// <summary>The Joining_Type values of ArabicShaping.txt; U (non-joining) is the default.</summary>
internal enum BraretorJoiningType
{
    U,
    C,
    D,
    L,
    R,
    T,
}

/// <summary>The scripts the shaper tells apart; every other script reads as <see cref="Other"/>.</summary>
internal enum BraretorUnicodeScript
{
    Common,
    Inherited,
    Latin,
    Greek,
    Cyrillic,
    Hebrew,
    Arabic,
    Other,
}
