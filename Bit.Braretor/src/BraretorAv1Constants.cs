namespace Bit.Braretor;

/// <summary>OBU types and reference counts of the AV1 bitstream (AV1 specification, section 6.2.2).</summary>
internal static class BraretorAv1Constants
{
    public const int ObuSequenceHeader = 1;
    public const int ObuTemporalDelimiter = 2;
    public const int ObuFrameHeader = 3;
    public const int ObuTileGroup = 4;
    public const int ObuMetadata = 5;
    public const int ObuFrame = 6;
    public const int ObuRedundantFrameHeader = 7;
    public const int ObuTileList = 8;
    public const int ObuPadding = 15;

    public const int NumRefFrames = 8;
}
