/*
 * Decodes one VP8 intra key frame into a BraretorVp8Frame of Y, U and V planes. Decode checks the
 * 10-byte frame header, then ParseHeader reads the first partition's frame-wide settings
 * (segmentation, loop filter, token partitions, quantizers, coefficient probabilities).
 * DecodeMacroblocks then runs, and LoopFilter filters the whole frame last. The per-macroblock
 * arrays are the state shared between those last two steps: LoopFilter reads the segment,
 * prediction kind and coefficient presence of each macroblock. Because filtering waits until every
 * macroblock is done, LoadEdges reads neighbour samples that have not yet been filtered.
 */
namespace Bit.Braretor;

/// <summary>
/// Minimal lossy VP8 (RFC 6386) decoder for a single intra key frame. Block prediction is done
/// by <see cref="BraretorVp8Predict"/>, the loop filter by <see cref="BraretorVp8Filter"/>.
/// </summary>
internal sealed partial class BraretorVp8Decoder
{
    /// <summary>
    /// The output frame. Reconstruct writes each macroblock into it and LoadEdges reads neighbours
    /// back from it, so macroblocks must be reconstructed in raster order.
    /// </summary>
    private readonly BraretorVp8Frame _frame;
    private readonly int _mbWidth;
    private readonly int _mbHeight;
    private readonly CancellationToken _ct;

    // 9.3 Segment-based adjustments. The defaults mean no segmentation.
    private bool _segmentationEnabled;
    /// <summary>
    /// Set only when the header carries a segment map. It decides whether the three segment tree
    /// probabilities are read.
    /// </summary>
    private bool _updateMap;
    private bool _absoluteDelta;
    /// <summary>
    /// Per-segment quantizer values, each from a flag and a 7-bit signed read. When _absoluteDelta
    /// is set they replace the base index; otherwise they are added to it.
    /// </summary>
    private readonly int[] _segmentQuant = new int[4];
    /// <summary>
    /// Per-segment loop-filter values (6-bit signed), absolute or relative under the same flag as
    /// _segmentQuant.
    /// </summary>
    private readonly int[] _segmentFilter = new int[4];
    /// <summary>
    /// Probabilities of the segment-id tree. A probability not sent in the header stays 255.
    /// </summary>
    private readonly byte[] _segmentProbas = [255, 255, 255];

    // 9.4 / 15: loopfilter header.
    private bool _simpleFilter;
    /// <summary>
    /// Header filter level, 0-63 from a 6-bit read. Zero turns the whole loop filter off.
    /// </summary>
    private int _filterLevel;
    /// <summary>
    /// Sharpness 0-7 from a 3-bit read. LoopFilter uses it to lower the interior limit.
    /// </summary>
    private int _sharpness;
    private bool _useLfDelta;
    /// <summary>
    /// Only index 0 is read by FilterLevel, since every macroblock of a key frame is intra. Deltas
    /// that are not updated keep their previous value, which starts at zero.
    /// </summary>
    private readonly int[] _refLfDelta = new int[4];
    private readonly int[] _modeLfDelta = new int[4];

    // 9.11 Coefficient probabilities: start at the defaults, then per-keyframe updates.
    private readonly byte[] _probas = [.. BraretorVp8Tables.DefaultCoeffProbas];
    /// <summary>
    /// When false, _skipProba is never read from the header.
    /// </summary>
    private bool _useSkipProba;
    private int _skipProba;

    /// <summary>
    /// One dequantizer set per segment, indexed by segment id. Without segmentation all four are
    /// built from the same base index.
    /// </summary>
    private readonly Quant[] _quant = new Quant[4];

    // Per-macroblock state used by the loop filter, raster order.
    private readonly byte[] _mbSegment;
    /// <summary>
    /// True for macroblocks predicted as sixteen 4x4 subblocks. Together with _mbHasCoeffs it
    /// decides whether LoopFilter touches the inner subblock edges, and it adds the mode delta in
    /// FilterLevel.
    /// </summary>
    private readonly bool[] _mbIs4x4;
    private readonly bool[] _mbHasCoeffs;

    /// <summary>The tree of the ten 4x4 intra prediction modes.</summary>
    private static ReadOnlySpan<sbyte> BModeTree => [0, 2, -1, 4, -2, 6, 8, 12, -3, 10, -5, -6, -4, 14, -7, 16, -8, -9];

    /// <summary>
    /// Sizes the three per-macroblock arrays to the frame's macroblock count, one entry per
    /// macroblock in raster order.
    /// </summary>
    private BraretorVp8Decoder(int width, int height, CancellationToken ct)
    {
        _frame = new BraretorVp8Frame(width, height);
        _mbWidth = _frame.MbWidth;
        _mbHeight = _frame.MbHeight;
        _ct = ct;
        var mbCount = _mbWidth * _mbHeight;
        _mbSegment = new byte[mbCount];
        _mbIs4x4 = new bool[mbCount];
        _mbHasCoeffs = new bool[mbCount];
    }

    /// <summary>Visible dimensions, or null if the data is not a VP8 key frame with a valid start code.</summary>
    public static (int Width, int Height)? ReadHeader(ReadOnlySpan<byte> data)
    {
        // Ten bytes hold the 3-byte frame tag, the 3-byte start code and the two 16-bit dimension
        // fields.
        if (data.Length < 10)
        {
            return null;
        }

        // The frame tag is a 24-bit little-endian value.
        var frameTag = (uint)data[0] | (uint)data[1] << 8 | (uint)data[2] << 16;

        // Bit 0 is the frame type; a key frame has it cleared.
        if ((frameTag & 1) != 0)
        {
            // not a key frame
            return null;
        }

        // Only a key frame carries this start code and the dimensions after it.
        if (data[3] != 0x9d || data[4] != 0x01 || data[5] != 0x2a)
        {
            return null;
        }

        // The top two bits of each 16-bit field are masked off, leaving 14 bits. For example,
        // bytes 0x90 0xC1 give 0xC190 & 0x3fff = 0x190 = 400.
        var w = ((data[6] | (data[7] << 8)) & 0x3fff);
        var h = ((data[8] | (data[9] << 8)) & 0x3fff);

        // A zero dimension cannot form a macroblock grid, so it is rejected like a bad start code.
        if (w <= 0 || h <= 0)
        {
            return null;
        }

        return (w, h);
    }

    /// <summary>
    /// Reads the magnitude of a token already known to be above one, using the branch probabilities
    /// at p+3 to p+10 of the current context. The short branches give 2, 3-4, 5-6 (extra bit at
    /// probability 159) or 7-10 (two extra bits). The long branch picks one of four categories,
    /// reads that category table's bits most significant first and adds a base of 3 + (8 &lt;&lt;
    /// cat): 11, 19, 35 or 67.
    /// </summary>
    private static int GetLargeValue(BraretorVp8BoolDecoder br, byte[] probas, int p)
    {
        if (!br.GetBit(probas[p + 3]))
        {
            return br.GetBit(probas[p + 4]) ? 3 + (br.GetBit(probas[p + 5]) ? 1 : 0) : 2;
        }

        if (!br.GetBit(probas[p + 6]))
        {
            return !br.GetBit(probas[p + 7])
                ? 5 + (br.GetBit(159) ? 1 : 0)
                : 7 + (br.GetBit(165) ? 2 : 0) + (br.GetBit(145) ? 1 : 0);
        }

        var bit1 = br.GetBit(probas[p + 8]) ? 1 : 0;
        var bit0 = br.GetBit(probas[p + 9 + bit1]) ? 1 : 0;
        var cat = 2 * bit1 + bit0;
        ReadOnlySpan<byte> tab = cat switch
        {
            0 => BraretorVp8Tables.Cat3,
            1 => BraretorVp8Tables.Cat4,
            2 => BraretorVp8Tables.Cat5,
            _ => BraretorVp8Tables.Cat6,
        };

        var value = 0;
        foreach (var prob in tab)
        {
            // Doubles the value and appends the new bit, so the first table entry gives the most
            // significant bit.
            value += value + (br.GetBit(prob) ? 1 : 0);
        }

        return value + 3 + (8 << cat);
    }

    /// <summary>
    /// Call order matters: the header must be parsed before the macroblocks because it sets the
    /// quantizers and probabilities, and the loop filter must run after every macroblock has been
    /// reconstructed.
    /// </summary>
    public static BraretorVp8Frame Decode(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        ReadOnlySpan<byte> span = payload.Span;

        // ReadHeader already guarantees at least 10 bytes, a key frame and the start code, so the
        // span indexing below cannot go out of range.
        if (ReadHeader(span) is not (var width, var height))
        {
            throw new BraretorImageDecodeException("Invalid WebP lossy header: not a VP8 key frame.");
        }

        // 9.1 Uncompressed data chunk
        var frameTag = span[0] | (span[1] << 8) | (span[2] << 16);
        // Example: tag bytes 0x50 0x2A 0x01 form 0x012A50. This gives version 0, bit 4 set, and a
        // first-partition length of 0x012A50 >> 5 = 2386 bytes.
        var version = (frameTag >> 1) & 7;
        var keyFrame = (frameTag >> 4) & 1;
        var firstPartitionLength = frameTag >> 5;

        // The version selects the reconstruction filters (0, 1, 2, 3); anything above 3 is undefined.
        if (version > 3)
        {
            throw new BraretorImageDecodeException($"Unsupported VP8 version {version}.");
        }

        // A frame with bit 4 clear is rejected as not displayable.
        if (keyFrame == 0)
        {
            throw new BraretorImageDecodeException("Invalid WebP lossy data: the frame is not displayable.");
        }

        // The first partition starts right after the 10 header bytes and must fit inside the
        // payload.
        if (firstPartitionLength > span.Length - 10)
        {
            throw new BraretorImageDecodeException("Truncated WebP lossy data.");
        }

        var decoder = new BraretorVp8Decoder(width, height, ct);
        // This bool decoder covers only the first partition. The header and, after it, the
        // per-macroblock modes are read through it.
        var br = new BraretorVp8BoolDecoder(payload.Slice(10, firstPartitionLength));
        // The bytes after the first partition hold the partition size table followed by the token
        // partitions.
        var partitions = decoder.ParseHeader(br, payload[(10 + firstPartitionLength)..]);
        decoder.DecodeMacroblocks(br, partitions);
        decoder.LoopFilter();
        return decoder._frame;
    }

    /// <summary>Parses §9.1-9.10: builds the loop-filter state, the partition readers, the
    /// quantizer matrices, and the coefficient probabilities.</summary>
    private BraretorVp8BoolDecoder[] ParseHeader(BraretorVp8BoolDecoder br, ReadOnlyMemory<byte> rest)
    {
        // Color space and clamping type are not used, but they must be consumed so that the later
        // fields are read from the right bit position.
        _ = br.ReadLiteral(1); // color_space
        _ = br.ReadLiteral(1); // clamping_type

        // 9.2-9.10: segmentation, loopfilter, partitions and quantizer.
        _segmentationEnabled = br.ReadFlag();
        // When segmentation is off, the segment arrays keep their defaults: zero adjustments and
        // probabilities of 255.
        if (_segmentationEnabled)
        {
            _updateMap = br.ReadFlag();
            // Each segment value has its own presence flag; a value not sent is set to 0 rather
            // than kept.
            if (br.ReadFlag()) // update_segment_feature_data
            {
                _absoluteDelta = br.ReadFlag();
                for (var s = 0; s < 4; s++)
                {
                    _segmentQuant[s] = br.ReadFlag() ? br.ReadSigned(7) : 0;
                }

                for (var s = 0; s < 4; s++)
                {
                    _segmentFilter[s] = br.ReadFlag() ? br.ReadSigned(6) : 0;
                }
            }

            if (_updateMap)
            {
                for (var i = 0; i < 3; i++)
                {
                    _segmentProbas[i] = br.ReadFlag() ? (byte)br.ReadLiteral(8) : (byte)255;
                }
            }
        }

        _simpleFilter = br.ReadFlag();
        _filterLevel = br.ReadLiteral(6);
        _sharpness = br.ReadLiteral(3);

        _useLfDelta = br.ReadFlag();
        // The update flag is read only when deltas are enabled, because of the short-circuit.
        if (_useLfDelta && br.ReadFlag()) // mode_ref_lf_delta_update
        {
            for (var i = 0; i < 4; i++)
            {
                if (br.ReadFlag()) // ref_frame_delta_update_flag
                {
                    _refLfDelta[i] = br.ReadSigned(6);
                }
            }

            for (var i = 0; i < 4; i++)
            {
                if (br.ReadFlag()) // mb_mode_delta_update_flag
                {
                    _modeLfDelta[i] = br.ReadSigned(6);
                }
            }
        }

        // Two bits give 1, 2, 4 or 8 token partitions.
        var numParts = 1 << br.ReadLiteral(2);
        // Every partition but the last has a 3-byte little-endian size, so 8 partitions need 21
        // bytes of sizes.
        var partSizesLength = 3 * (numParts - 1);
        if (rest.Length < partSizesLength)
        {
            throw new BraretorImageDecodeException("Truncated WebP lossy data.");
        }

        var parts = new BraretorVp8BoolDecoder[numParts];
        var sizes = rest.Span;
        var offset = partSizesLength;
        for (var i = 0; i < numParts; i++)
        {
            // The last partition takes whatever bytes remain after the others.
            var size = i < numParts - 1
                ? sizes[3 * i] | (sizes[3 * i + 1] << 8) | (sizes[3 * i + 2] << 16)
                : rest.Length - offset;
            // Each size is clamped to the bytes left, so a stated size past the end gives a
            // shorter partition instead of a slice out of range. Example: 100 bytes, 2 partitions,
            // stated size 200: partition 0 gets min(200, 97) = 97 bytes and the last gets 0.
            size = Math.Min(size, rest.Length - offset);
            parts[i] = new(rest.Slice(offset, size));
            offset += size;
        }

        // Base quantizer index 0-127. The five optional signed 4-bit deltas that follow adjust it
        // per coefficient kind inside Quant.Create.
        var baseQ = br.ReadLiteral(7);
        var dqYDc = br.ReadFlag() ? br.ReadSigned(4) : 0;
        var dqY2Dc = br.ReadFlag() ? br.ReadSigned(4) : 0;
        var dqY2Ac = br.ReadFlag() ? br.ReadSigned(4) : 0;
        var dqUvDc = br.ReadFlag() ? br.ReadSigned(4) : 0;
        var dqUvAc = br.ReadFlag() ? br.ReadSigned(4) : 0;
        for (var i = 0; i < 4; i++)
        {
            // Example: base 40 with a relative segment value of -5 gives 35. An absolute value of
            // -5 stays -5, and Quant.Create clamps it to index 0.
            var q = _segmentationEnabled
                ? _segmentQuant[i] + (_absoluteDelta ? 0 : baseQ)
                : baseQ;

            _quant[i] = Quant.Create(q, dqYDc, dqY2Dc, dqY2Ac, dqUvDc, dqUvAc);
        }

        // Read only to keep the bit position; a single frame never reuses its probabilities.
        _ = br.ReadLiteral(1); // refresh_entropy_probs

        // 13.4: coefficient probability updates.
        ReadOnlySpan<byte> updateProbs = BraretorVp8Tables.CoeffUpdateProbas;
        // Every coefficient probability has its own update probability at the same index, and a
        // position that is not updated keeps its default.
        for (var i = 0; i < _probas.Length; i++)
        {
            if (br.GetBit(updateProbs[i]))
            {
                _probas[i] = (byte)br.ReadLiteral(8);
            }
        }

        _useSkipProba = br.ReadFlag();
        if (_useSkipProba)
        {
            _skipProba = br.ReadLiteral(8);
        }

        // Checked once after all header reads, so a first partition that is too short is reported
        // here rather than at each read.
        if (br.IsOverrun)
        {
            throw new BraretorImageDecodeException("Truncated WebP lossy header.");
        }

        return parts;
    }

    /// <summary>Parses and dequantizes the residual blocks of one macroblock; the Y residuals
    /// are left for the inverse transform. Returns whether the macroblock has nonzero
    /// coefficients.</summary>
    private bool ParseResiduals(BraretorVp8BoolDecoder br, Quant q, bool is4x4, short[] coeffs, Span<byte> nzTop, Span<byte> nzLeft)
    {
        // coeffs holds 25 blocks of 16: Y subblocks 0-15, U 16-19, V 20-23, and the Y2 block at
        // 24*16. In nzTop and nzLeft, entries 0-3 are the Y columns or rows, 4-5 U, 6-7 V and 8
        // Y2. Each entry records whether the neighbouring block had coefficients, and the sum of
        // the two gives a context of 0-2.
        var hasCoeffs = false;
        Span<short> residuals = coeffs.AsSpan();
        // Clearing matters because GetCoeffs writes only the nonzero coefficients it decodes.
        residuals.Clear();

        int first;
        int ctx;
        if (!is4x4)
        {
            // In 16x16 mode the luma dc values arrive as a separate block, which is transformed
            // and then spread to the dc slot of each Y subblock.
            var firstYDc = coeffs.AsSpan(24 * 16, 16);
            var firstYDcCtx = nzTop[8] + nzLeft[8];
            var nzDc = GetCoeffs(br, 1, firstYDcCtx, q.Y2Dc, q.Y2Ac, 0, firstYDc);
            nzTop[8] = nzLeft[8] = (byte)(nzDc > 0 ? 1 : 0);
            // When only the first Y2 coefficient can be nonzero, the transform reduces to (dc + 3)
            // >> 3 in every slot. Example: 80 gives 83 >> 3 = 10 for all 16 blocks; 0 gives 0.
            if (nzDc > 1)
            {
                InverseWalsh(firstYDc, coeffs);
            }
            else
            {
                var dc = (short)((firstYDc[0] + 3) >> 3);
                for (var j = 0; j < 16; j++)
                {
                    coeffs[j * 16] = dc;
                }
            }

            // The Y subblocks then start at position 1, since their dc already came from Y2, and
            // use the matching probability set.
            first = 1;
            ctx = (int)BraretorVp8ProbaType.Y1With2;
        }
        else
        {
            first = 0;
            ctx = (int)BraretorVp8ProbaType.Y1With0;
        }

        for (var y = 0; y < 4; y++)
        {
            for (var x = 0; x < 4; x++)
            {
                var dst = coeffs.AsSpan((y * 4 + x) * 16, 16);
                var nz = GetCoeffs(br, ctx, nzTop[x] + nzLeft[y], q.Y1Dc, q.Y1Ac, first, dst);
                // The nonzero flag for the neighbours ignores a dc supplied by Y2, which is why it
                // compares against first.
                nzTop[x] = nzLeft[y] = (byte)(nz > first ? 1 : 0);
                // In 16x16 mode a Y2-supplied dc alone still makes the macroblock count as having
                // coefficients for the loop filter.
                hasCoeffs |= nz > first || dst[0] != 0;
            }
        }

        for (var ch = 0; ch < 2; ch++)
        {
            for (var y = 0; y < 2; y++)
            {
                for (var x = 0; x < 2; x++)
                {
                    // Example: ch 1, y 1, x 0 gives block 16 + 4 + 2 = 22, the lower-left V block,
                    // with contexts top 6 and left 7.
                    var dst = coeffs.AsSpan((16 + ch * 4 + y * 2 + x) * 16, 16);
                    var top = 4 + ch * 2 + x;
                    var left = 4 + ch * 2 + y;
                    var nz = GetCoeffs(br, (int)BraretorVp8ProbaType.Chroma, nzTop[top] + nzLeft[left],
                        q.UvDc, q.UvAc, 0, dst);

                    nzTop[top] = nzLeft[left] = (byte)(nz > 0 ? 1 : 0);
                    hasCoeffs |= nz > 0;
                }
            }
        }

        return hasCoeffs;
    }

    /// <summary>One residual block, RFC 6386 §13.2: reads the coefficient tokens, dequantizes
    /// each one, and scatters it in zigzag order into <paramref name="output"/>. Returns the
    /// index after the last nonzero coefficient.</summary>
    private int GetCoeffs(BraretorVp8BoolDecoder br, int type, int ctx, int dcQ, int acQ, int n, Span<short> output)
    {
        // p indexes the flat probability array; its base depends on block type, band of the
        // position and context, and p+0 to p+10 are the token tree's branch probabilities.
        var probas = _probas;
        ReadOnlySpan<byte> bands = BraretorVp8Tables.Bands;
        ReadOnlySpan<byte> zigzag = BraretorVp8Tables.Zigzag;
        var p = BraretorVp8Tables.ProbaIndex(type, bands[n], ctx);

        for (; n < 16; n++)
        {
            // The end-of-block branch is checked only at the start and after a nonzero
            // coefficient; after a zero the loop below goes straight to the zero-or-not branch.
            if (!br.GetBit(probas[p]))
            {
                return n; // no more significant coefficients
            }

            // Each zero token advances one position and switches to context 0 in that position's
            // band.
            while (!br.GetBit(probas[p + 1]))
            {
                if (++n == 16)
                {
                    return 16;
                }

                p = BraretorVp8Tables.ProbaIndex(type, bands[n], 0); // 0: the previous coefficient was zero
            }

            int value;
            int nextCtx;
            if (!br.GetBit(probas[p + 2]))
            {
                value = 1;
                nextCtx = 1; // the coefficient is one
            }
            else
            {
                value = GetLargeValue(br, probas, p);
                nextCtx = 2; // the coefficient is larger than one
            }

            // Position 0 uses the dc factor and every later position the ac factor; the decoded
            // magnitude is multiplied before the sign is applied.
            var vq = value * (n > 0 ? acQ : dcQ);
            // The sign bit always has probability 128, and zigzag maps the scan position to the
            // raster index inside the 4x4 block.
            output[zigzag[n]] = (short)(br.GetBit(128) ? -vq : vq);

            // The next position's context is 1 after a coefficient of one and 2 after a larger
            // one. Example: nonzero tokens at positions 0 and 3 followed by end of block make the
            // method return 4.
            p = BraretorVp8Tables.ProbaIndex(type, bands[n + 1], nextCtx);
        }

        return 16;
    }

    /// <summary>
    /// The work buffer has a stride of 32 bytes. Y starts at 40 (row 1, column 8), U at 584 and V
    /// at 600 (both row 18). The row above each plane and the column to its left hold the edge
    /// samples loaded by LoadEdges.
    /// </summary>
    private void Reconstruct(int mbx, int mby, bool is4x4, int yMode, ReadOnlySpan<byte> modes, int uvMode, short[] coeffs, Span<byte> work)
    {
        LoadEdges(_frame, mbx, mby, work);
        if (is4x4)
        {
            // The macroblock's above-right samples serve as the above-right edge of the
            // right-column subblocks in rows 1 to 3.
            for (var y = 3; y < 12; y += 4)
            {
                // y takes the values 3, 7 and 11, the last rows of subblock rows 0-2. Columns
                // 16-19 of those rows sit just above-right of the right column of subblocks in
                // rows 1-3.
                work.Slice(24, 4).CopyTo(work.Slice(40 + y * 32 + 16, 4));
            }

            // Each subblock is predicted and then has its residual added before the next one. The
            // next subblock's prediction reads these reconstructed samples as its edges, so the
            // two steps cannot be split into separate passes.
            for (var b = 0; b < 16; b++)
            {
                // Example: b = 6 is subblock row 1, column 2, at 40 + 128 + 8 = 176.
                var offset = 40 + (b >> 2) * 4 * 32 + (b & 3) * 4;
                BraretorVp8Predict.Luma4(modes[b], work, offset);
                AddResidual(coeffs.AsSpan(b * 16, 16), work, offset);
            }
        }
        else
        {
            // The two flags tell the predictor whether a left and an above neighbour exist inside
            // the frame.
            BraretorVp8Predict.Luma16(yMode, work, 40, mbx > 0, mby > 0);
            for (var b = 0; b < 16; b++)
            {
                AddResidual(coeffs.AsSpan(b * 16, 16), work, 40 + (b >> 2) * 4 * 32 + (b & 3) * 4);
            }
        }

        BraretorVp8Predict.Chroma8(uvMode, work, 584, mbx > 0, mby > 0);
        BraretorVp8Predict.Chroma8(uvMode, work, 600, mbx > 0, mby > 0);
        for (var ch = 0; ch < 4; ch++)
        {
            // Chroma quadrant ch: 0 and 1 are the top pair, 2 and 3 the bottom pair; ch = 3 lands
            // at offset 128 + 4.
            var offset = (ch >> 1) * 4 * 32 + (ch & 1) * 4;
            AddResidual(coeffs.AsSpan((16 + ch) * 16, 16), work, 584 + offset);
            AddResidual(coeffs.AsSpan((20 + ch) * 16, 16), work, 600 + offset);
        }

        StoreMacroblock(_frame, mbx, mby, work);
    }

    /// <summary>Copies a reconstructed macroblock from the work buffer (paddings dropped) into
    /// the frame in place.</summary>
    internal static void StoreMacroblock(BraretorVp8Frame f, int mbx, int mby, ReadOnlySpan<byte> work)
    {
        // Rows are read at the work buffer's 32-byte stride and written at the plane strides,
        // leaving the edge columns and rows behind.
        for (var y = 0; y < 16; y++)
        {
            work.Slice(40 + y * 32, 16).CopyTo(f.Y.AsSpan((mby * 16 + y) * f.YStride + mbx * 16, 16));
        }

        for (var y = 0; y < 8; y++)
        {
            work.Slice(584 + y * 32, 8).CopyTo(f.U.AsSpan((mby * 8 + y) * f.UVStride + mbx * 8, 8));
            work.Slice(600 + y * 32, 8).CopyTo(f.V.AsSpan((mby * 8 + y) * f.UVStride + mbx * 8, 8));
        }
    }

    /// <summary>The edges every intra mode can read, from the reconstructed neighbours, into the
    /// padded work buffer: the rows above (with the corner and the above-right samples for Y)
    /// and the left columns of Y, U and V.</summary>
    internal static void LoadEdges(BraretorVp8Frame f, int mbx, int mby, Span<byte> work)
    {
        // Offsets 7-27 are the row just above Y in the work buffer: the corner at 7, the 16
        // samples above at 8-23 and 4 above-right samples at 24-27.
        var above = work.Slice(7, 21); // corner + 16 above + 4 above-right samples
        if (mby == 0)
        {
            // In the top macroblock row every sample above, corner included, is 127.
            above.Fill(127);
            // U's above row starts with its corner at 551 (584 - 33); V's starts at 567.
            work.Slice(551, 9).Fill(127); // the U row above, with its corner
            work.Slice(567, 9).Fill(127);
        }
        else
        {
            var y = (mby * 16 - 1) * f.YStride + mbx * 16;
            // At the left edge of the frame the corner takes the left-edge value 129 instead of a
            // sample.
            above[0] = mbx > 0 ? f.Y[y - 1] : (byte)129; // the Y corner (left of the row above)
            f.Y.AsSpan(y, 16).CopyTo(above[1..]);
            // The above-right samples come from the next macroblock's bottom row. In the last
            // column there is none, so the last sample above is repeated four times.
            if (mbx < f.MbWidth - 1)
            {
                f.Y.AsSpan(y + 16, 4).CopyTo(above[17..]);
            }
            else
            {
                above[17..].Fill(f.Y[y + 15]);
            }

            var uvY = (mby * 8 - 1) * f.UVStride + mbx * 8;
            work[551] = mbx > 0 ? f.U[uvY - 1] : (byte)129; // the U corner
            work[567] = mbx > 0 ? f.V[uvY - 1] : (byte)129;
            f.U.AsSpan(uvY, 8).CopyTo(work.Slice(552));
            f.V.AsSpan(uvY, 8).CopyTo(work.Slice(568));
        }

        // Without a left neighbour every left-column sample is 129.
        if (mbx == 0)
        {
            for (var y = 0; y < 16; y++)
            {
                work[40 + y * 32 - 1] = 129;
            }

            for (var y = 0; y < 8; y++)
            {
                work[584 + y * 32 - 1] = work[600 + y * 32 - 1] = 129;
            }
        }
        else
        {
            for (var y = 0; y < 16; ++y)
            {
                work[40 + y * 32 - 1] = f.Y[(mby * 16 + y) * f.YStride + mbx * 16 - 1];
            }

            for (var y = 0; y < 8; ++y)
            {
                var uvY = (mby * 8 + y) * f.UVStride + mbx * 8 - 1;
                work[584 + y * 32 - 1] = f.U[uvY];
                work[600 + y * 32 - 1] = f.V[uvY];
            }
        }
    }

    /// <summary>Adds one subblock's 16 dequantized coefficients to the prediction at
    /// <paramref name="offset"/>: dc-only blocks skip the inverse transform, the rest go
    /// through <see cref="InverseDct"/>.</summary>
    internal static void AddResidual(ReadOnlySpan<short> block, Span<byte> dst, int offset)
    {
        // Only position 0 nonzero allows the cheaper dc-only path; any nonzero ac coefficient
        // needs the full transform.
        var dcOnly = true;
        for (var n = 1; n < 16; n++)
        {
            if (block[n] != 0)
            {
                dcOnly = false;
                break;
            }
        }

        if (dcOnly)
        {
            if (block[0] == 0)
            {
                return; // all coefficients are zero
            }

            // Adds the same rounded value to all 16 samples, which matches the full transform for
            // a lone dc. Example: block[0] = -20 gives -16 >> 3 = -2.
            var value = (block[0] + 4) >> 3;
            for (var j = 0; j < 4; j++)
            {
                for (var i = 0; i < 4; i++)
                {
                    // Rows are 32 apart, so dst must be laid out like the work buffer.
                    ref var p = ref dst[offset + j * 32 + i];
                    p = Clip8(p + value);
                }
            }
        }
        else
        {
            InverseDct(block, dst, offset);
        }
    }

    /// <summary>The VP8 inverse DCT of one 4x4 block: columns first, then rows with the +4>>3
    /// rounding, result added to <paramref name="dst"/> (saturating).</summary>
    internal static void InverseDct(ReadOnlySpan<short> input, Span<byte> dst, int offset)
    {
        // The two constants are fixed-point factors over 65536 for cos(pi/8)*sqrt(2) - 1 and
        // sin(pi/8)*sqrt(2). The 65536 scale is why each product is shifted right by 16.
        Span<int> tmp = stackalloc int[16];
        const int cospi8Sqrt2Minus1 = 20091;
        const int sinpi8SqrtTwo = 35468;

        // The first pass works down each column (input stride 4) and keeps full int precision in
        // tmp.
        for (var i = 0; i < 4; ++i)
        {
            var a = input[0 + i];
            var b = input[4 + i];
            var c = input[8 + i];
            var d = input[12 + i];
            var a1 = a + c;
            var b1 = a - c;
            var c1 = (b * sinpi8SqrtTwo >> 16) - (d + (d * cospi8Sqrt2Minus1 >> 16));
            var d1 = b + (b * cospi8Sqrt2Minus1 >> 16) + (d * sinpi8SqrtTwo >> 16);
            tmp[i + 0] = a1 + d1;
            tmp[i + 12] = a1 - d1;
            tmp[i + 4] = b1 + c1;
            tmp[i + 8] = b1 - c1;
        }

        // The second pass works along each row of tmp. It adds 4 and shifts right by 3, then
        // clamps each sum with the prediction to 0-255 through Clip8, whose unsigned compare also
        // catches negative values.
        for (var i = 0; i < 4; ++i)
        {
            var a = tmp[i * 4 + 0];
            var b = tmp[i * 4 + 1];
            var c = tmp[i * 4 + 2];
            var d = tmp[i * 4 + 3];
            var a1 = a + c;
            var b1 = a - c;
            var c1 = (b * sinpi8SqrtTwo >> 16) - (d + (d * cospi8Sqrt2Minus1 >> 16));
            var d1 = b + (b * cospi8Sqrt2Minus1 >> 16) + (d * sinpi8SqrtTwo >> 16);
            var plane = offset + (i * 32);
            dst[plane + 0] = Clip8(dst[plane + 0] + ((a1 + d1 + 4) >> 3));
            dst[plane + 3] = Clip8(dst[plane + 3] + ((a1 - d1 + 4) >> 3));
            dst[plane + 1] = Clip8(dst[plane + 1] + ((b1 + c1 + 4) >> 3));
            dst[plane + 2] = Clip8(dst[plane + 2] + ((b1 - c1 + 4) >> 3));
        }
    }

    /// <summary>The VP8 inverse WHT of the 16 intra16 luma dc coefficients: the transform
    /// output is written to the dc slot (index 0) of each of the 16 luma blocks.</summary>
    internal static void InverseWalsh(ReadOnlySpan<short> input, Span<short> coeffs)
    {
        // The first pass combines the four values of each column; rounding is applied only once,
        // in the second pass.
        Span<int> tmp = stackalloc int[16];
        for (var i = 0; i < 4; i++)
        {
            var a0 = input[0 + i] + input[12 + i];
            var a1 = input[4 + i] + input[8 + i];
            var a2 = input[4 + i] - input[8 + i];
            var a3 = input[0 + i] - input[12 + i];
            tmp[0 + i] = a0 + a1;
            tmp[8 + i] = a0 - a1;
            tmp[4 + i] = a3 + a2;
            tmp[12 + i] = a3 - a2;
        }

        for (var i = 0; i < 4; i++)
        {
            var dc = tmp[0 + i * 4] + 3; // add rounder
            var a0 = dc + tmp[3 + i * 4];
            var a1 = tmp[1 + i * 4] + tmp[2 + i * 4];
            var a2 = tmp[1 + i * 4] - tmp[2 + i * 4];
            var a3 = dc - tmp[3 + i * 4];

            // descale by 8, write to the dc entries
            coeffs[i * 16 * 4] = (short)((a0 + a1) >> 3);
            // Output row i, entry j goes to the dc slot of Y block i*4 + j, which is block index
            // times 16 in coeffs.
            coeffs[(i * 4 + 1) * 16] = (short)((a2 + a3) >> 3);
            coeffs[(i * 4 + 2) * 16] = (short)((a0 - a1) >> 3);
            coeffs[(i * 4 + 3) * 16] = (short)((a3 - a2) >> 3);
        }
    }

    /// <summary>Clamps to the 0-255 sample range.</summary>
    internal static byte Clip8(int v) => (uint)v > 255 ? (v < 0 ? (byte)0 : (byte)255) : (byte)v;

    /// <summary>
    /// Computes every macroblock's level and inner-edge flag from the stored per-macroblock state,
    /// then runs the static filter over the frame.
    /// </summary>
    private void LoopFilter()
    {
        // A header level of zero skips all filtering, even where segment or delta values would
        // raise a macroblock's level.
        if (_filterLevel == 0)
        {
            return;
        }

        var levels = new byte[_mbSegment.Length];
        var inner = new bool[_mbSegment.Length];
        for (var i = 0; i < levels.Length; i++)
        {
            levels[i] = (byte)FilterLevel(_mbSegment[i], _mbIs4x4[i]);
            // Inner subblock edges are filtered when the macroblock was predicted per 4x4 subblock
            // or has any coefficients.
            inner[i] = _mbIs4x4[i] || _mbHasCoeffs[i];
        }

        LoopFilter(_frame, levels, inner, _simpleFilter, _sharpness, _ct);
    }

    /// <summary>Whole-frame loop filter (§15): per macroblock, the left edge, the inner vertical
    /// edges, the top edge and the inner horizontal edges, luma before chroma.</summary>
    internal static void LoopFilter(BraretorVp8Frame f, ReadOnlySpan<byte> levels, ReadOnlySpan<bool> inner, bool simple, int sharpness, CancellationToken ct)
    {
        // Filtering is done in place on the planes, in raster order, so each edge sees samples
        // already changed by the edges filtered before it.
        var Y = f.Y;
        var U = f.U;
        var V = f.V;
        var yS = f.YStride;
        var uvS = f.UVStride;

        for (var mby = 0; mby < f.MbHeight; mby++)
        {
            // Cancellation is checked once every 8 macroblock rows.
            if ((mby & 7) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }

            for (var mbx = 0; mbx < f.MbWidth; mbx++)
            {
                var mbIdx = mby * f.MbWidth + mbx;
                int level = levels[mbIdx];
                if (level == 0)
                {
                    continue;
                }

                // Interior limit: sharpness shifts the level right by 1, or by 2 above 4, then
                // caps it at 9 - sharpness, with a floor of 1. Example: level 32, sharpness 5
                // gives 32 >> 2 = 8, capped to 4.
                var ilevel = level;
                if (sharpness > 0)
                {
                    ilevel >>= sharpness > 4 ? 2 : 1;
                    ilevel = Math.Min(ilevel, 9 - sharpness);
                }

                if (ilevel < 1)
                {
                    ilevel = 1;
                }

                // High-edge-variance threshold: 2 from level 40, 1 from 15, else 0.
                var hev = level >= 40 ? 2 : level >= 15 ? 1 : 0; // high-edge variance
                var hasInner = inner[mbIdx];
                // The top-left sample of this macroblock in each plane.
                var yBase = mby * 16 * yS + mbx * 16;
                // Luma macroblocks are 16 samples wide and chroma macroblocks 8.
                var uvBase = mby * 8 * uvS + mbx * 8;

                if (simple)
                {
                    // The simple filter touches only luma. Macroblock edges use (level + 2) * 2 +
                    // ilevel and inner edges level * 2 + ilevel. Example: level 20, ilevel 10
                    // gives 54 and 50.
                    var l = (level + 2) * 2 + ilevel;
                    var il = (level * 2) + ilevel;
                    if (mbx > 0)
                    {
                        // The left edge is skipped in the first column and the top edge in the
                        // first row, since there is nothing on the other side.
                        BraretorVp8Filter.SimpleEdge(Y, yBase, 1, yS, l);
                    }

                    if (hasInner)
                    {
                        for (var x = 4; x < 16; x += 4)
                        {
                            BraretorVp8Filter.SimpleEdge(Y, yBase + x, 1, yS, il);
                        }
                    }

                    if (mby > 0)
                    {
                        BraretorVp8Filter.SimpleEdge(Y, yBase, yS, 1, l);
                    }

                    if (hasInner)
                    {
                        for (var y = 4; y < 16; y += 4)
                        {
                            BraretorVp8Filter.SimpleEdge(Y, yBase + y * yS, yS, 1, il);
                        }
                    }
                }
                else
                {
                    if (mbx > 0)
                    {
                        BraretorVp8Filter.MacroblockEdge(Y, yBase, 1, yS, 16, level + 2, ilevel, hev);
                        BraretorVp8Filter.MacroblockEdge(U, uvBase, 1, uvS, 8, level + 2, ilevel, hev);
                        BraretorVp8Filter.MacroblockEdge(V, uvBase, 1, uvS, 8, level + 2, ilevel, hev);
                    }

                    if (hasInner)
                    {
                        for (var x = 4; x < 16; x += 4)
                        {
                            // Luma inner edges sit at 4, 8 and 12; the 8-wide chroma blocks have a
                            // single inner edge at 4.
                            BraretorVp8Filter.SubblockEdge(Y, yBase + x, 1, yS, 16, level, ilevel, hev);
                        }

                        BraretorVp8Filter.SubblockEdge(U, uvBase + 4, 1, uvS, 8, level, ilevel, hev);
                        BraretorVp8Filter.SubblockEdge(V, uvBase + 4, 1, uvS, 8, level, ilevel, hev);
                    }

                    if (mby > 0)
                    {
                        // Horizontal edges are filtered with the two step arguments swapped
                        // compared with the vertical ones.
                        BraretorVp8Filter.MacroblockEdge(Y, yBase, yS, 1, 16, level + 2, ilevel, hev);
                        BraretorVp8Filter.MacroblockEdge(U, uvBase, uvS, 1, 8, level + 2, ilevel, hev);
                        BraretorVp8Filter.MacroblockEdge(V, uvBase, uvS, 1, 8, level + 2, ilevel, hev);
                    }

                    if (hasInner)
                    {
                        for (var y = 4; y < 16; y += 4)
                        {
                            BraretorVp8Filter.SubblockEdge(Y, yBase + y * yS, yS, 1, 16, level, ilevel, hev);
                        }

                        BraretorVp8Filter.SubblockEdge(U, uvBase + 4 * uvS, uvS, 1, 8, level, ilevel, hev);
                        BraretorVp8Filter.SubblockEdge(V, uvBase + 4 * uvS, uvS, 1, 8, level, ilevel, hev);
                    }
                }
            }
        }
    }

    /// <summary>The in-loop filter level of one macroblock (§9.6, §15.1).</summary>
    private int FilterLevel(int segment, bool is4x4)
    {
        // Example without segmentation: level 20 plus reference delta 2, plus mode delta 4 for a
        // 4x4-predicted macroblock, gives 26, clamped to 0-63.
        var level = _filterLevel;
        if (_segmentationEnabled)
        {
            // An absolute segment value replaces the header level; a relative one is added to it.
            // Example: 30 with -10 gives 20.
            level = _absoluteDelta ? _segmentFilter[segment] : level + _segmentFilter[segment];
            level = Math.Clamp(level, 0, 63);
        }

        if (_useLfDelta)
        {
            // Intra frames use the first reference-frame delta; 4x4-predicted macroblocks also
            // add the first mode delta.
            level += _refLfDelta[0];
            if (is4x4)
            {
                level += _modeLfDelta[0];
            }

            level = Math.Clamp(level, 0, 63);
        }

        return level;
    }

    /// <summary>The per-segment dequantizer factors.</summary>
    internal readonly record struct Quant(int Y1Dc, int Y1Ac, int Y2Dc, int Y2Ac, int UvDc, int UvAc)
    {
        /// <summary>
        /// Each table index is the base plus its delta, clamped to the table range. The Y2 dc
        /// factor is doubled, and the Y2 ac factor is scaled by 155/100 with a floor of 8 (an ac
        /// value of 100 gives 155). The chroma dc index is capped at 117, so q = 120 reads entry
        /// 117.
        /// </summary>
        public static Quant Create(int q, int yDc, int y2Dc, int y2Ac, int uvDc, int uvAc)
        {
            ReadOnlySpan<short> dc = BraretorVp8Tables.DcTable;
            ReadOnlySpan<short> ac = BraretorVp8Tables.AcTable;
            var yAc = ac[Math.Clamp(q, 0, 127)];
            var yAc2 = ac[Math.Clamp(q + y2Ac, 0, 127)] * 155 / 100;
            return new(
                dc[Math.Clamp(q + yDc, 0, 127)],
                yAc,
                dc[Math.Clamp(q + y2Dc, 0, 127)] * 2,
                yAc2 < 8 ? 8 : yAc2,
                dc[Math.Clamp(q + uvDc, 0, 117)],
                ac[Math.Clamp(q + uvAc, 0, 127)]);
        }
    }
}
