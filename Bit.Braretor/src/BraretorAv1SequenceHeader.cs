namespace Bit.Braretor;

/// <summary>The AV1 sequence header OBU (AV1 specification, section 5.5).</summary>
internal sealed class BraretorAv1SequenceHeader
{
    public int SeqProfile;
    public bool StillPicture, ReducedStillPictureHeader;
    public bool DecoderModelInfoPresent, EqualPictureInterval;
    public int BufferDelayLength, BufferRemovalTimeLength, FramePresentationTimeLength;
    public int OperatingPointsCount;
    public readonly int[] OperatingPointIdcs = new int[32];
    public readonly bool[] DecoderModelPresentForOp = new bool[32];
    /// <summary>The idc of operating point 0, the one this decoder selects.</summary>
    public int OperatingPointIdc;
    public int FrameWidthBits, FrameHeightBits, MaxFrameWidth, MaxFrameHeight;
    public bool FrameIdNumbersPresent;
    public int DeltaFrameIdLength, AdditionalFrameIdLength;
    public bool Use128x128Superblock, EnableFilterIntra, EnableIntraEdgeFilter;
    public bool EnableOrderHint;
    public int OrderHintBits;
    public int ForceScreenContentTools, ForceIntegerMv;
    public bool EnableSuperres, EnableCdef, EnableRestoration;
    public int BitDepth = 8;
    public bool MonoChrome;
    public int NumPlanes = 3;
    public int ColorPrimaries = 2, TransferCharacteristics = 2, MatrixCoefficients = 2;
    public bool FullRange;
    public int SubsamplingX = 1, SubsamplingY = 1;
    public bool SeparateUvDeltaQ;
    public bool FilmGrainParamsPresent;

    /// <summary>
    /// Fields are read strictly in bitstream order, so moving or dropping any read shifts every
    /// field after it. Reduced still-picture headers skip timing, operating points, frame ids and
    /// the inter tool flags, and keep their defaults.
    /// </summary>
    public static BraretorAv1SequenceHeader Parse(ReadOnlySpan<byte> payload)
    {
        var r = new BraretorAv1BitReader(payload);
        var s = new BraretorAv1SequenceHeader();
        s.SeqProfile = r.Read(3);
        // Only profiles 0 to 2 are defined. Values 3 to 7 stop parsing here.
        if (s.SeqProfile > 2)
            throw new BraretorImageDecodeException("Unsupported AV1 profile.");
        s.StillPicture = r.ReadFlag();
        s.ReducedStillPictureHeader = r.ReadFlag();
        if (s.ReducedStillPictureHeader)
        {
            // A reduced header has exactly one operating point. Its idc stays 0, the array's
            // initial value.
            s.OperatingPointsCount = 1;
            r.Read(5); // seq_level_idx[0]
        }
        else
        {
            bool timingInfoPresent = r.ReadFlag();
            if (timingInfoPresent)
            {
                r.ReadBits(32); // num_units_in_display_tick
                r.ReadBits(32); // time_scale
                s.EqualPictureInterval = r.ReadFlag();
                if (s.EqualPictureInterval)
                    r.ReadUvlc();
                s.DecoderModelInfoPresent = r.ReadFlag();
                if (s.DecoderModelInfoPresent)
                {
                    // The lengths are coded minus one, so each ranges from 1 to 32 bits.
                    s.BufferDelayLength = r.Read(5) + 1;
                    r.ReadBits(32); // num_units_in_decoding_tick
                    s.BufferRemovalTimeLength = r.Read(5) + 1;
                    s.FramePresentationTimeLength = r.Read(5) + 1;
                }
            }

            bool initialDisplayDelayPresent = r.ReadFlag();
            // The count is coded minus one, giving 1 to 32, which always fits the 32-entry
            // operating point arrays.
            s.OperatingPointsCount = r.Read(5) + 1;
            for (int i = 0; i < s.OperatingPointsCount; i++)
            {
                s.OperatingPointIdcs[i] = r.Read(12);
                int seqLevelIdx = r.Read(5);
                // The tier bit is present only for levels above 7.
                if (seqLevelIdx > 7)
                    r.Read(1); // seq_tier
                if (s.DecoderModelInfoPresent)
                {
                    s.DecoderModelPresentForOp[i] = r.ReadFlag();
                    if (s.DecoderModelPresentForOp[i])
                    {
                        r.ReadBits(s.BufferDelayLength); // decoder_buffer_delay
                        r.ReadBits(s.BufferDelayLength); // encoder_buffer_delay
                        r.Read(1); // low_delay_mode_flag
                    }
                }
                // The per-point presence bit exists only when the sequence-wide flag is set. The
                // 4-bit delay is read and discarded.
                if (initialDisplayDelayPresent && r.ReadFlag())
                    r.Read(4); // initial_display_delay_minus_1
            }
        }
        // Operating point 0 is the one used, whatever the count.
        s.OperatingPointIdc = s.OperatingPointIdcs[0];

        s.FrameWidthBits = r.Read(4) + 1;
        s.FrameHeightBits = r.Read(4) + 1;
        // Both the bit count and the value are coded minus one. Example: FrameWidthBits 11 and a
        // coded 1919 give MaxFrameWidth 1920.
        s.MaxFrameWidth = (int)r.ReadBits(s.FrameWidthBits) + 1;
        s.MaxFrameHeight = (int)r.ReadBits(s.FrameHeightBits) + 1;
        // Because of the short-circuit, reduced headers read no bit here and frame ids stay off.
        s.FrameIdNumbersPresent = !s.ReducedStillPictureHeader && r.ReadFlag();
        if (s.FrameIdNumbersPresent)
        {
            // The lengths are coded minus 2 and minus 1, giving 2 to 17 and 1 to 8.
            s.DeltaFrameIdLength = r.Read(4) + 2;
            s.AdditionalFrameIdLength = r.Read(3) + 1;
        }
        s.Use128x128Superblock = r.ReadFlag();
        s.EnableFilterIntra = r.ReadFlag();
        s.EnableIntraEdgeFilter = r.ReadFlag();
        // 2 means "select per frame". Reduced headers keep it because they code neither field.
        s.ForceScreenContentTools = 2;
        s.ForceIntegerMv = 2;
        if (!s.ReducedStillPictureHeader)
        {
            r.ReadFlag(); // enable_interintra_compound
            r.ReadFlag(); // enable_masked_compound
            r.ReadFlag(); // enable_warped_motion
            r.ReadFlag(); // enable_dual_filter
            s.EnableOrderHint = r.ReadFlag();
            if (s.EnableOrderHint)
            {
                r.ReadFlag(); // enable_jnt_comp
                r.ReadFlag(); // enable_ref_frame_mvs
            }
            // A set choose flag gives 2. Otherwise one more bit gives a fixed 0 or 1.
            s.ForceScreenContentTools = r.ReadFlag() ? 2 : r.Read(1); // seq_choose_screen_content_tools
            // When screen content tools are forced off, the integer-MV choice is not coded and
            // stays 2.
            if (s.ForceScreenContentTools > 0)
                s.ForceIntegerMv = r.ReadFlag() ? 2 : r.Read(1); // seq_choose_integer_mv
            // OrderHintBits is 1 to 8, and stays 0 when order hints are disabled.
            if (s.EnableOrderHint)
                s.OrderHintBits = r.Read(3) + 1;
        }
        s.EnableSuperres = r.ReadFlag();
        s.EnableCdef = r.ReadFlag();
        s.EnableRestoration = r.ReadFlag();
        ParseColorConfig(ref r, s);
        s.FilmGrainParamsPresent = r.ReadFlag();
        return s;
    }

    /// <summary>Section 5.5.2 color_config.</summary>
    private static void ParseColorConfig(ref BraretorAv1BitReader r, BraretorAv1SequenceHeader s)
    {
        bool highBitdepth = r.ReadFlag();
        // Only profile 2 can signal 12-bit, through a second flag. Other profiles reach at most 10
        // bits.
        if (s.SeqProfile == 2 && highBitdepth)
            s.BitDepth = r.ReadFlag() ? 12 : 10;
        else
            s.BitDepth = highBitdepth ? 10 : 8;
        // Profile 1 cannot be monochrome, so no bit is read for it.
        s.MonoChrome = s.SeqProfile != 1 && r.ReadFlag();
        s.NumPlanes = s.MonoChrome ? 1 : 3;
        // Without a description, the defaults of 2 stay in place.
        if (r.ReadFlag()) // color_description_present_flag
        {
            s.ColorPrimaries = r.Read(8);
            s.TransferCharacteristics = r.Read(8);
            s.MatrixCoefficients = r.Read(8);
        }
        // Monochrome reads only the range flag. separate_uv_delta_q is not read because there is
        // no chroma.
        if (s.MonoChrome)
        {
            s.FullRange = r.ReadFlag();
            s.SubsamplingX = 1;
            s.SubsamplingY = 1;
            s.SeparateUvDeltaQ = false;
            return;
        }
        // sRGB primaries with sRGB transfer and identity matrix: 4:4:4 full range, no bit read.
        if (s.ColorPrimaries == 1 && s.TransferCharacteristics == 13 && s.MatrixCoefficients == 0)
        {
            s.FullRange = true;
            s.SubsamplingX = 0;
            s.SubsamplingY = 0;
        }
        else
        {
            s.FullRange = r.ReadFlag();
            // The profile fixes the subsampling: profile 0 is 4:2:0 and profile 1 is 4:4:4.
            // Profile 2 is 4:2:2 unless it is 12-bit, where the bits are coded.
            if (s.SeqProfile == 0)
            {
                s.SubsamplingX = 1;
                s.SubsamplingY = 1;
            }
            else if (s.SeqProfile == 1)
            {
                s.SubsamplingX = 0;
                s.SubsamplingY = 0;
            }
            else if (s.BitDepth == 12)
            {
                s.SubsamplingX = r.Read(1);
                // The vertical bit is coded only when horizontal subsampling is on. Otherwise the
                // result is 4:4:4.
                s.SubsamplingY = s.SubsamplingX != 0 ? r.Read(1) : 0;
            }
            else
            {
                s.SubsamplingX = 1;
                s.SubsamplingY = 0;
            }
            // The sample position is coded only for 4:2:0.
            if (s.SubsamplingX != 0 && s.SubsamplingY != 0)
                r.Read(2); // chroma_sample_position
        }
        // This flag is read on both the identity-matrix path and the coded path.
        s.SeparateUvDeltaQ = r.ReadFlag();
    }
}
