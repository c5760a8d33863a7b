using System;
using System.Linq;

using static Bit.Braretor.BraretorAv1Symbol;
using static Bit.Braretor.BraretorAv1Tables;

namespace Bit.Braretor;

#if BRARETOR_AV1_FILMGRAIN_SECOND_COPY // second copy: the fuller BraretorAv1FilmGrain is in BraretorAv1FilmGrainSynthesis.cs
/// <summary>Film grain parameters (Section 5.9.30) — carried through the parser; the grain
/// pattern synthesis itself is not part of this type.</summary>
internal sealed class BraretorAv1FilmGrain
{
    public bool ApplyGrain;
    public int GrainSeed;
    public int NumYPoints, NumCbPoints, NumCrPoints;
    public readonly int[] PointYValue = new int[14], PointYScaling = new int[14];
    public readonly int[] PointCbValue = new int[10], PointCbScaling = new int[10];
    public readonly int[] PointCrValue = new int[10], PointCrScaling = new int[10];
    public int GrainScalingMinus8, ArCoeffLag, ArCoeffShiftMinus6, GrainScaleShift;
    public readonly int[] ArCoeffsYPlus128 = new int[24], ArCoeffsCbPlus128 = new int[25], ArCoeffsCrPlus128 = new int[25];
    public int CbMult, CbLumaMult, CbOffset, CrMult, CrLumaMult, CrOffset;
    public bool ChromaScalingFromLuma, OverlapFlag, ClipToRestrictedRange;
}
#endif

internal sealed class BraretorAv1FrameHeader
{
    // Frame header OBU - Section 5.9.2.
    public bool ShowExistingFrame;
    public int FrameToShowMapIdx, DisplayFrameId, CurrentFrameId;
    public int FrameType; // AV1 FrameType numbering: 0 = KEY_FRAME, 1 = INTER_FRAME, 2 = INTRA_ONLY_FRAME, 3 = S_FRAME
    public bool ShowFrame, ShowableFrame, ErrorResilientMode;
    public bool DisableCdfUpdate, AllowScreenContentTools, ForceIntegerMv, IsMotionModeSwitchable;
    public int RefreshFrameFlags;
    public int FrameWidth, FrameHeight;
    public int UpscaledWidth;
    public int SuperresDenom = 8;
    public int RenderWidth, RenderHeight;
    public bool UseSuperres;
    public int MiCols, MiRows;
    public bool AllowIntrabc, DisableFrameEndUpdateCdf;
    public int TileCols, TileRows, TileColsLog2, TileRowsLog2;
    public int ContextUpdateTileId;
    public int TileSizeBytes = 4; // Section 5.9.15: tile_size_bytes_minus_1 + 1
    public int[] MiColStarts = new int[65];
    public int[] MiRowStarts = new int[65];
    public int BaseQIdx, DeltaQYDc, DeltaQUDc, DeltaQUAc, DeltaQVDc, DeltaQVAc;
    public bool UsingQmatrix;
    public int QmY, QmU, QmV;
    public bool SegmentationEnabled, SegmentationUpdateMap;
    public readonly bool[,] FeatureEnabled = new bool[8, 8];
    public readonly int[,] FeatureData = new int[8, 8];
    public bool SegIdPreSkip;
    public int LastActiveSegId;
    public bool DeltaQPresent;
    public int DeltaQRes;
    public bool DeltaLfPresent;
    public int DeltaLfRes;
    public bool DeltaLfMulti;
    public bool CodedLossless, AllLossless;
    public readonly bool[] LosslessArray = new bool[8];
    public readonly int[,] SegQMLevel = new int[3, 8];
    public readonly int[] LoopFilterLevel = new int[4];
    public int LoopFilterSharpness;
    public bool LoopFilterDeltaEnabled;
    public readonly int[] LoopFilterRefDeltas = { 1, 0, 0, 0, -1, 0, -1, -1 };
    public readonly int[] LoopFilterModeDeltas = new int[2];
    public int CdefDamping = 3, CdefBits;
    public readonly int[] CdefYPriStrength = new int[8], CdefYSecStrength = new int[8];
    public readonly int[] CdefUvPriStrength = new int[8], CdefUvSecStrength = new int[8];
    public readonly int[] FrameRestorationType = new int[3];
    public readonly int[] LoopRestorationSize = new int[3];
    public bool UsesLr;
    public int TxMode;
    public bool ReducedTxSet;
    public readonly BraretorAv1FilmGrain FilmGrain = new();

    public bool FrameIsIntra => FrameType is FrameTypeKey or FrameTypeIntraOnly;

    public static BraretorAv1FrameHeader Parse(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, int temporalId, int spatialId)
    {
        BraretorAv1FrameHeader h = new();
        // Frame ids are AdditionalFrameIdLength + DeltaFrameIdLength bits wide, and 0 bits when
        // frame ids are absent.
        int idLen = seq.FrameIdNumbersPresent ? seq.AdditionalFrameIdLength + seq.DeltaFrameIdLength : 0;

        if(seq.ReducedStillPictureHeader)
        {
            h.FrameType = FrameTypeKey;
            h.ShowFrame = true;
        }
        else
        {
            h.ShowExistingFrame = r.ReadFlag();
            if(h.ShowExistingFrame)
            {
                h.FrameToShowMapIdx = r.Read(3);
                // The presentation time is read only so the bits are consumed, and the value is
                // discarded.
                if(seq.DecoderModelInfoPresent && !seq.EqualPictureInterval)
                {
                    r.ReadBits(seq.FramePresentationTimeLength);
                }

                if(seq.FrameIdNumbersPresent)
                {
                    h.DisplayFrameId = (int)r.ReadBits(idLen);
                }
                return h;
            }

            h.FrameType = r.Read(2);
            h.ShowFrame = r.ReadFlag();
            if(h.ShowFrame && seq.DecoderModelInfoPresent && !seq.EqualPictureInterval)
            {
                r.ReadBits(seq.FramePresentationTimeLength);
            }

            // A shown key frame is never showable again. A hidden frame reads the flag from the
            // stream.
            h.ShowableFrame = h.ShowFrame ? h.FrameType != FrameTypeKey : r.ReadFlag();
            // The ReadFlag is evaluated only when neither implied case holds, so the read happens
            // only when the syntax carries it.
            h.ErrorResilientMode = h.FrameType == FrameTypeSwitch
                || (h.FrameType == FrameTypeKey && h.ShowFrame)
                || r.ReadFlag();
        }

        // Only intra frames are parsed past this point.
        if(!h.FrameIsIntra)
        {
            return h;
        }

        h.DisableCdfUpdate = r.ReadFlag();
        h.AllowScreenContentTools = seq.ForceScreenContentTools == 2 ? r.ReadFlag() : seq.ForceScreenContentTools == 1;
        if(h.AllowScreenContentTools && seq.ForceIntegerMv == 2)
        {
            // header-syntax parity only — ForceIntegerMv stays true for intra frames.
            r.ReadBit();
        }
        h.ForceIntegerMv = true;

        if(seq.FrameIdNumbersPresent)
        {
            h.CurrentFrameId = (int)r.ReadBits(idLen);
        }

        // With the reduced still-picture header this flag is absent and taken as false, so the
        // frame size comes from the sequence maximum.
        bool frameSizeOverrideFlag = !seq.ReducedStillPictureHeader && r.ReadFlag();
        r.ReadBits(seq.OrderHintBits); // OrderHint
                                       // primary_ref_frame = PRIMARY_REF_NONE (7) for key/intra frames.

        if(seq.DecoderModelInfoPresent && r.ReadFlag())
        {
            for(int op = 0; op < seq.OperatingPointsCount; op++)
            {
                if(seq.DecoderModelPresentForOp[op])
                {
                    int opPtIdc = seq.OperatingPointIdcs[op];
                    int inTemporalLayer = (opPtIdc >> temporalId) & 1;
                    int inSpatialLayer = (opPtIdc >> (spatialId + 8)) & 1;
                    if(opPtIdc == 0 || (inTemporalLayer == 1 && inSpatialLayer == 1))
                    {
                        r.ReadBits(seq.BufferRemovalTimeLength);
                    }
                }
            }
        }

        // A shown key frame refreshes all 8 slots (0xFF) without reading bits.
        h.RefreshFrameFlags = h.FrameType == FrameTypeKey && h.ShowFrame ? 0xFF : r.Read(8);

        // ref_order_hint[] is present when not all frames are refreshed in error resilient mode.
        if(h.RefreshFrameFlags != 0xFF && h.ErrorResilientMode && seq.EnableOrderHint)
        {
            for(int i = 0; i < RefFrames; i++)
            {
                r.ReadBits(seq.OrderHintBits); // ref_order_hint[i]
            }
        }

        if(frameSizeOverrideFlag)
        {
            h.FrameWidth = (int)r.ReadBits(seq.FrameWidthBits) + 1;
            h.FrameHeight = (int)r.ReadBits(seq.FrameHeightBits) + 1;
        }
        else
        {
            h.FrameWidth = seq.MaxFrameWidth;
            h.FrameHeight = seq.MaxFrameHeight;
        }

        // frame_size_with_refs is INTER/SWITCH-only — always false for our key/intra frames.

        h.UseSuperres = seq.EnableSuperres && r.ReadFlag();
        // Without superres the denominator equals SuperresNum, so FrameWidth below stays equal to
        // UpscaledWidth.
        h.SuperresDenom = h.UseSuperres ? r.Read(SuperresDenomBits) + SuperresDenomMin : SuperresNum;
        h.UpscaledWidth = h.FrameWidth;
        // FrameWidth becomes the downscaled coded width, rounded to nearest. For example,
        // UpscaledWidth 1000 with numerator 8 and denominator 16 gives (8000+8)/16 = 500.
        h.FrameWidth = (h.UpscaledWidth * SuperresNum + (h.SuperresDenom / 2)) / h.SuperresDenom;

        // MI counts are rounded up to an even number of 4x4 units, which means 8-pixel alignment.
        // For example, a width of 17 gives 2*3 = 6.
        h.MiCols = 2 * ((h.FrameWidth + 7) >> 3);
        h.MiRows = 2 * ((h.FrameHeight + 7) >> 3);

        if(r.ReadFlag()) // render_and_frame_size_different
        {
            h.RenderWidth = r.Read(16) + 1;
            h.RenderHeight = r.Read(16) + 1;
        }
        else
        {
            h.RenderWidth = h.UpscaledWidth;
            h.RenderHeight = h.FrameHeight;
        }

        // Intrabc can be signalled only when screen content tools are on and superres is not
        // scaling the frame.
        if(h.AllowScreenContentTools && h.UpscaledWidth == h.FrameWidth)
        {
            h.AllowIntrabc = r.ReadFlag();
        }

        h.DisableFrameEndUpdateCdf = seq.ReducedStillPictureHeader || h.DisableCdfUpdate || r.ReadFlag();

        ParseTileInfo(ref r, seq, h);
        ParseQuantization(ref r, seq, h);
        ParseSegmentation(ref r, h);

        // delta_q_params / delta_lf_params
        if(h.BaseQIdx > 0)
        {
            h.DeltaQPresent = r.ReadFlag();
        }
        if(h.DeltaQPresent)
        {
            h.DeltaQRes = r.Read(2);
        }

        if(h.DeltaQPresent)
        {
            if(!h.AllowIntrabc)
            {
                h.DeltaLfPresent = r.ReadFlag();
            }

            if(h.DeltaLfPresent)
            {
                h.DeltaLfRes = r.Read(2);
                h.DeltaLfMulti = r.ReadFlag();
            }
        }

        // CodedLossless derivation.
        h.CodedLossless = true;
        for(int segId = 0; segId < MaxSegments; segId++)
        {
            // The lossless check uses the segment's own qindex with delta q ignored, so each of
            // the 8 segments is classified independently.
            int qindex = h.GetQIndex(true, segId, 0);
            h.LosslessArray[segId] = qindex == 0 && h.DeltaQYDc == 0 && h.DeltaQUAc == 0 && h.DeltaQUDc == 0 && h.DeltaQVAc == 0 && h.DeltaQVDc == 0;
            if(!h.LosslessArray[segId])
            {
                h.CodedLossless = false;
            }
            if(h.UsingQmatrix)
            {
                bool l = h.LosslessArray[segId]; // local guard to shorten call-site expression
                // Lossless segments use level 0xF in every plane, and other segments use the
                // signalled qm levels.
                h.SegQMLevel[0, segId] = l ? 0xF : h.QmY;
                h.SegQMLevel[1, segId] = l ? 0xF : h.QmU;
                h.SegQMLevel[2, segId] = l ? 0xF : h.QmV;
            }
        }
        // AllLossless additionally requires no superres, and it gates whether loop restoration is
        // parsed.
        h.AllLossless = h.CodedLossless && h.FrameWidth == h.UpscaledWidth;

        ParseLoopFilter(ref r, seq, h);
        ParseCdef(ref r, seq, h);
        ParseLoopRestoration(ref r, seq, h);

        // Coded-lossless frames are forced to 4x4 transforms with no bit read, otherwise one flag
        // chooses between select and largest.
        h.TxMode = h.CodedLossless ? TxModeOnly4x4 : r.ReadFlag() ? TxModeSelect : TxModeLargest;
        h.ReducedTxSet = r.ReadFlag();

        // global_motion_params is unused by intra frames; film grain is parsed if present.
        ParseFilmGrain(ref r, seq, h);

        return h;
    }

    /// <summary>Section 5.9.29 get_qindex — base_q_idx plus the segment's alt-q delta, or the
    /// current q index when delta q applies.</summary>
    public int GetQIndex(bool ignoreDeltaQ, int segmentId, int currentQIndex)
    {
        if(SegmentationEnabled && FeatureEnabled[segmentId, SegLvlAltQ])
        {
            int data = FeatureData[segmentId, SegLvlAltQ];
            int q = BaseQIdx + data;
            if(!ignoreDeltaQ && DeltaQPresent)
            {
                q = currentQIndex + data;
            }
            return Math.Clamp(q, 0, 255);
        }
        if(!ignoreDeltaQ && DeltaQPresent)
        {
            return currentQIndex;
        }
        return BaseQIdx;
    }

    /// <summary>Section 5.10.3 TileLog2.</summary>
    private static int TileLog2(int blkSize, int target)
    {
        int k = 0;
        for(; (blkSize << k) < target; k++)
        {
            // empty body - spec's inline find-first loop
        }
        return k;
    }

    /// <summary>Section 5.9.15 tile_info: tile geometry.</summary>
    private static void ParseTileInfo(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader h)
    {
        int sbCols = seq.Use128x128Superblock ? (h.MiCols + 31) >> 5 : (h.MiCols + 15) >> 4;
        int sbRows = seq.Use128x128Superblock ? (h.MiRows + 31) >> 5 : (h.MiRows + 15) >> 4;
        int sbShift = seq.Use128x128Superblock ? 5 : 4;
        int sbSize = sbShift + 2;

        const int MaxTileWidth = 4096, MaxTileArea = 4096 * 2304, MaxTileColumns = 64, MaxTileRows = 64;
        int maxTileWidthSb = MaxTileWidth >> sbSize;
        // The tile area limit is converted to superblocks by shifting twice the log2 of the
        // superblock size.
        int maxTileAreaSb = MaxTileArea >> (2 * sbSize);

        int minLog2TileCols = TileLog2(maxTileWidthSb, sbCols);
        int maxLog2TileCols = TileLog2(1, Math.Min(sbCols, MaxTileColumns));
        int maxLog2TileRows = TileLog2(1, Math.Min(sbRows, MaxTileRows));
        // The minimum tile count comes from both the width limit and the area limit, whichever
        // needs more tiles.
        int minLog2Tiles = Math.Max(minLog2TileCols, TileLog2(maxTileAreaSb, sbRows * sbCols));

        if(r.ReadFlag())
        {
            h.TileColsLog2 = minLog2TileCols;
            while(h.TileColsLog2 < maxLog2TileCols && r.ReadFlag())
            {
                h.TileColsLog2++;
            }

            // The tile width is a ceiling division by a power of two. For example, sbCols = 10
            // with log2 = 2 gives (10+3)>>2 = 3, giving starts at 0, 3, 6 and 9 and TileCols = 4.
            int tileWidthSb = (sbCols + (1 << h.TileColsLog2) - 1) >> h.TileColsLog2;
            int i = 0;
            for(int startSb = 0; startSb < sbCols; startSb += tileWidthSb)
            {
                h.MiColStarts[i++] = startSb << sbShift;
            }
            // A sentinel end entry is stored one past the last tile, so the starts arrays need
            // MaxTileColumns + 1 = 65 slots.
            h.MiColStarts[i] = h.MiCols;
            h.TileCols = i;

            int minLog2TileRows = Math.Max(minLog2Tiles - h.TileColsLog2, 0);
            h.TileRowsLog2 = minLog2TileRows;
            while(h.TileRowsLog2 < maxLog2TileRows && r.ReadFlag())
            {
                h.TileRowsLog2++;
            }

            int tileHeightSb = (sbRows + (1 << h.TileRowsLog2) - 1) >> h.TileRowsLog2;
            i = 0;
            for(int startSb = 0; startSb < sbRows; startSb += tileHeightSb)
            {
                h.MiRowStarts[i++] = startSb << sbShift;
            }
            h.MiRowStarts[i] = h.MiRows;
            h.TileRows = i;
        }
        else
        {
            // uniform_tile_spacing_flag == 0
            int widestTileSb = 0;
            int startSb = 0;
            int i = 0;
            while(startSb < sbCols)
            {
                // The i check stops a writer from exceeding 64 tiles and overrunning the 65-entry
                // starts array.
                if(i >= MaxTileColumns)
                {
                    throw new BraretorImageDecodeException("Too many AV1 tile columns.");
                }
                h.MiColStarts[i] = startSb << sbShift;
                int maxWidth = Math.Min(sbCols - startSb, maxTileWidthSb);
                int widthInSb = r.ReadNs(maxWidth) + 1;
                widestTileSb = Math.Max(widthInSb, widestTileSb);
                startSb += widthInSb;
                i++;
            }
            h.MiColStarts[i] = h.MiCols;
            h.TileCols = i;
            h.TileColsLog2 = TileLog2(1, h.TileCols);

            // In non-uniform mode the area limit is recomputed from minLog2Tiles, and the row
            // height limit follows from the widest column.
            maxTileAreaSb = minLog2Tiles > 0 ? (sbRows * sbCols) >> (minLog2Tiles + 1) : sbRows * sbCols;
            int maxTileHeightSb2 = Math.Max(maxTileAreaSb / Math.Max(widestTileSb, 1), 1);

            startSb = 0;
            i = 0;
            while(startSb < sbRows)
            {
                if(i >= MaxTileRows)
                {
                    throw new BraretorImageDecodeException("Too many AV1 tile rows.");
                }
                h.MiRowStarts[i] = startSb << sbShift;
                int maxHeight = Math.Min(sbRows - startSb, maxTileHeightSb2);
                int heightInSb = r.ReadNs(maxHeight) + 1;
                startSb += heightInSb;
                i++;
            }
            h.MiRowStarts[i] = h.MiRows;
            h.TileRows = i;
            h.TileRowsLog2 = TileLog2(1, h.TileRows);
        }

        if(h.TileColsLog2 > 0 || h.TileRowsLog2 > 0)
        {
            // The id is read only when there is more than one tile, with width TileRowsLog2 +
            // TileColsLog2 bits.
            h.ContextUpdateTileId = r.Read(h.TileRowsLog2 + h.TileColsLog2);
            h.TileSizeBytes = r.Read(2) + 1;
        }
    }

    private static int ReadDeltaQ(ref BraretorAv1BitReader r)
    {
        return r.ReadFlag() ? r.ReadSigned(7) : 0;
    }

    /// <summary>Section 5.9.10 quantization_params.</summary>
    private static void ParseQuantization(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader h)
    {
        h.BaseQIdx = r.Read(8);
        h.DeltaQYDc = ReadDeltaQ(ref r);

        if(seq.NumPlanes > 1)
        {
            bool diffUvDelta = seq.SeparateUvDeltaQ && r.ReadFlag();
            h.DeltaQUDc = ReadDeltaQ(ref r);
            h.DeltaQUAc = ReadDeltaQ(ref r);
            if(diffUvDelta)
            {
                h.DeltaQVDc = ReadDeltaQ(ref r);
                h.DeltaQVAc = ReadDeltaQ(ref r);
            }
            else
            {
                h.DeltaQVDc = h.DeltaQUDc;
                h.DeltaQVAc = h.DeltaQUAc;
            }
        }

        h.UsingQmatrix = r.ReadFlag();
        if(h.UsingQmatrix)
        {
            h.QmY = r.Read(4);
            h.QmU = r.Read(4);
            h.QmV = seq.SeparateUvDeltaQ ? r.Read(4) : h.QmU;
        }
    }

    /// <summary>Section 5.9.14 segmentation_params for intra frames — SegmentationUpdateMap is
    /// always true, so no map-update / temporal-update flags are read.</summary>
    private static void ParseSegmentation(ref BraretorAv1BitReader r, BraretorAv1FrameHeader h)
    {
        h.SegmentationEnabled = r.ReadFlag();
        if(h.SegmentationEnabled)
        {
            // The update-map flag is not read on intra frames and is always on.
            h.SegmentationUpdateMap = true;
            for(int i = 0; i < MaxSegments; i++)
            {
                for(int j = 0; j < SegLvlMax; j++)
                {
                    bool featureEnabled = r.ReadFlag();
                    h.FeatureEnabled[i, j] = featureEnabled;
                    int featureValue = 0;
                    if(featureEnabled)
                    {
                        int bitsToRead = SegmentationFeatureBits[j];
                        int limit = SegmentationFeatureMax[j];
                        // Signed features read a sign bit plus magnitude, and every value is
                        // clamped to the feature's limit.
                        featureValue = SegmentationFeatureSigned[j] == 1
                            ? Math.Clamp(r.ReadSigned(1 + bitsToRead), -limit, limit)
                            : Math.Clamp(r.Read(bitsToRead), 0, limit);
                    }
                    h.FeatureData[i, j] = featureValue;
                }
            }
        }
        for(int segmentId = 0; segmentId < MaxSegments; segmentId++)
        {
            for(int j = 0; j < SegLvlMax; j++)
            {
                if(h.FeatureEnabled[segmentId, j])
                {
                    h.LastActiveSegId = segmentId;
                    // A feature at SegLvlRefFrame or above sets SegIdPreSkip, so the segment id is
                    // read before the skip flag.
                    if(j >= SegLvlRefFrame)
                    {
                        h.SegIdPreSkip = true;
                    }
                }
            }
        }
    }

    /// <summary>Section 5.9.11 loop_filter_params.</summary>
    private static void ParseLoopFilter(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader h)
    {
        // Loop filter syntax is absent for lossless or intrabc frames, and the levels stay 0.
        if(h.CodedLossless || h.AllowIntrabc)
        {
            return;
        }
        h.LoopFilterLevel[0] = r.Read(6);
        h.LoopFilterLevel[1] = r.Read(6);
        // Chroma levels are read only if some luma level is nonzero, otherwise they stay 0.
        if(seq.NumPlanes > 1 && (h.LoopFilterLevel[0] != 0 || h.LoopFilterLevel[1] != 0))
        {
            h.LoopFilterLevel[2] = r.Read(6);
            h.LoopFilterLevel[3] = r.Read(6);
        }
        h.LoopFilterSharpness = r.Read(3);
        h.LoopFilterDeltaEnabled = r.ReadFlag();
        if(h.LoopFilterDeltaEnabled && r.ReadFlag())
        {
            for(int i = 0; i < RefFrames; i++)
            {
                if(r.ReadFlag())
                {
                    h.LoopFilterRefDeltas[i] = r.ReadSigned(1 + 6);
                }
            }
            for(int i = 0; i < 2; i++)
            {
                if(r.ReadFlag())
                {
                    h.LoopFilterModeDeltas[i] = r.ReadSigned(1 + 6);
                }
            }
        }
    }

    /// <summary>Section 5.9.19 cdef_params.</summary>
    private static void ParseCdef(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader h)
    {
        if(h.CodedLossless || h.AllowIntrabc || !seq.EnableCdef)
        {
            return;
        }
        h.CdefDamping = r.Read(2) + 3;
        h.CdefBits = r.Read(2);
        for(int i = 0; i < (1 << h.CdefBits); i++)
        {
            h.CdefYPriStrength[i] = r.Read(4);
            h.CdefYSecStrength[i] = r.Read(2);
            // A coded secondary strength of 3 means 4, so the stored values are 0, 1, 2 or 4.
            if(h.CdefYSecStrength[i] == 3)
            {
                h.CdefYSecStrength[i]++;
            }
            if(seq.NumPlanes > 1)
            {
                h.CdefUvPriStrength[i] = r.Read(4);
                h.CdefUvSecStrength[i] = r.Read(2);
                if(h.CdefUvSecStrength[i] == 3)
                {
                    h.CdefUvSecStrength[i]++;
                }
            }
        }
    }

    /// <summary>Section 5.9.20 lr_params.</summary>
    private static void ParseLoopRestoration(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader h)
    {
        if(h.AllLossless || h.AllowIntrabc || !seq.EnableRestoration)
        {
            return;
        }

        bool usesChromaLr = false;
        for(int pl = 0; pl < seq.NumPlanes; pl++)
        {
            h.FrameRestorationType[pl] = RemapLrType[r.Read(2)];
            if(h.FrameRestorationType[pl] != RestoreNone)
            {
                h.UsesLr = true;
                if(pl > 0)
                {
                    usesChromaLr = true;
                }
            }
        }
        if(!h.UsesLr)
        {
            return;
        }

        int unitShift;
        if(seq.Use128x128Superblock)
        {
            unitShift = r.Read(1) + 1;
        }
        else
        {
            unitShift = r.Read(1);
            if(unitShift != 0)
            {
                unitShift += r.Read(1);
            }
        }
        // For example, unitShift 0, 1 and 2 give sizes of 64, 128 and 256. With 128x128
        // superblocks the size is never below 128.
        h.LoopRestorationSize[0] = 256 >> (2 - unitShift);

        // The chroma shift is read only for 4:2:0 with chroma LR enabled, and it halves the chroma
        // unit size.
        int uvShift = seq.SubsamplingX == 1 && seq.SubsamplingY == 1 && usesChromaLr ? r.Read(1) : 0;
        h.LoopRestorationSize[1] = h.LoopRestorationSize[0] >> uvShift;
        h.LoopRestorationSize[2] = h.LoopRestorationSize[0] >> uvShift;
    }

    /// <summary>Section 5.9.30 film_grain_params — parsed so the remaining header bits are
    /// consumed; grain synthesis is not done here.</summary>
    private static void ParseFilmGrain(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader seq, BraretorAv1FrameHeader h)
    {
        BraretorAv1FilmGrain fg = h.FilmGrain;
        // Grain syntax is present only for frames that are shown or showable.
        if(!seq.FilmGrainParamsPresent || (!h.ShowFrame && !h.ShowableFrame))
        {
            return;
        }

        fg.ApplyGrain = r.ReadFlag();
        if(!fg.ApplyGrain)
        {
            return;
        }

        fg.GrainSeed = r.Read(16);

        fg.NumYPoints = r.Read(4);
        // A 4-bit count can reach 15, which would overflow the 14-entry point arrays. Chroma
        // counts are limited to 10 for the same reason.
        if(fg.NumYPoints > 14)
        {
            throw new BraretorImageDecodeException("Invalid AV1 film grain parameters.");
        }

        for(int i = 0; i < fg.NumYPoints; i++)
        {
            fg.PointYValue[i] = r.Read(8);
            fg.PointYScaling[i] = r.Read(8);
        }

        fg.ChromaScalingFromLuma = !seq.MonoChrome && r.ReadFlag();
        if(seq.MonoChrome || fg.ChromaScalingFromLuma || (seq.SubsamplingX == 1 && seq.SubsamplingY == 1 && fg.NumYPoints == 0))
        {
            fg.NumCbPoints = 0;
            fg.NumCrPoints = 0;
        }
        else
        {
            fg.NumCbPoints = r.Read(4);
            if(fg.NumCbPoints > 10)
            {
                throw new BraretorImageDecodeException("Invalid AV1 film grain parameters.");
            }

            for(int i = 0; i < fg.NumCbPoints; i++)
            {
                fg.PointCbValue[i] = r.Read(8);
                fg.PointCbScaling[i] = r.Read(8);
            }

            fg.NumCrPoints = r.Read(4);
            if(fg.NumCrPoints > 10)
            {
                throw new BraretorImageDecodeException("Invalid AV1 film grain parameters.");
            }

            for(int i = 0; i < fg.NumCrPoints; i++)
            {
                fg.PointCrValue[i] = r.Read(8);
                fg.PointCrScaling[i] = r.Read(8);
            }
        }

        fg.GrainScalingMinus8 = r.Read(2);
        fg.ArCoeffLag = r.Read(2);

        // The AR coefficient count is 2*lag*(lag+1). For example, lag 3 gives 24, and chroma adds
        // one luma term, giving 25.
        int lumaCoeffCount = 2 * fg.ArCoeffLag * (fg.ArCoeffLag + 1);
        int chromaCoeffCount;
        if(fg.NumYPoints > 0)
        {
            chromaCoeffCount = lumaCoeffCount + 1;
            for(int i = 0; i < lumaCoeffCount; i++)
            {
                fg.ArCoeffsYPlus128[i] = r.Read(8);
            }
        }
        else
        {
            chromaCoeffCount = lumaCoeffCount;
        }

        if(fg.ChromaScalingFromLuma || fg.NumCbPoints > 0)
        {
            for(int i = 0; i < chromaCoeffCount; i++)
            {
                fg.ArCoeffsCbPlus128[i] = r.Read(8);
            }
        }
        if(fg.ChromaScalingFromLuma || fg.NumCrPoints > 0)
        {
            for(int i = 0; i < chromaCoeffCount; i++)
            {
                fg.ArCoeffsCrPlus128[i] = r.Read(8);
            }
        }

        fg.ArCoeffShiftMinus6 = r.Read(2);
        fg.GrainScaleShift = r.Read(2);
        if(fg.NumCbPoints > 0)
        {
            fg.CbMult = r.Read(8);
            fg.CbLumaMult = r.Read(8);
            fg.CbOffset = r.Read(9);
        }
        if(fg.NumCrPoints > 0)
        {
            fg.CrMult = r.Read(8);
            fg.CrLumaMult = r.Read(8);
            fg.CrOffset = r.Read(9);
        }

        fg.OverlapFlag = r.ReadFlag();
        fg.ClipToRestrictedRange = r.ReadFlag();
    }
}
