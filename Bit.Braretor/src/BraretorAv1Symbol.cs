namespace Bit.Braretor;

/// <summary>The symbolic constants of the AV1 frame header syntax (AV1 specification, section 3 and 6.8).</summary>
internal static class BraretorAv1Symbol
{
    public const int FrameTypeKey = 0, FrameTypeInter = 1, FrameTypeIntraOnly = 2, FrameTypeSwitch = 3;
    public const int TxModeOnly4x4 = 0, TxModeLargest = 1, TxModeSelect = 2;
    public const int RefFrames = 8;
    public const int MaxSegments = 8;
    public const int SegLvlAltQ = 0, SegLvlRefFrame = 5, SegLvlSkip = 6, SegLvlGlobalMv = 7, SegLvlMax = 8;
    public const int SuperresNum = 8, SuperresDenomMin = 9, SuperresDenomBits = 3;

    public static readonly int[] SegmentationFeatureBits = [8, 6, 6, 6, 6, 3, 0, 0];
    public static readonly int[] SegmentationFeatureSigned = [1, 1, 1, 1, 1, 0, 0, 0];
    public static readonly int[] SegmentationFeatureMax = [255, 63, 63, 63, 63, 7, 0, 0];

    /// <summary>lr_type as coded, mapped to FrameRestorationType: NONE, SWITCHABLE, WIENER, SGRPROJ.</summary>
    public static readonly int[] RemapLrType = [0, 3, 1, 2];
}
