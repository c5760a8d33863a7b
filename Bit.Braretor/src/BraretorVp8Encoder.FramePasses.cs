namespace Bit.Braretor;

internal sealed partial class BraretorVp8Encoder
{
    /// <summary>
    /// Decides every macroblock in raster order: each is coded against the reconstruction of the
    /// ones before it, as the decoder will see them, and its reconstruction is kept for the next.
    /// </summary>
    private void DecideMacroblocks()
    {
        Span<byte> work = stackalloc byte[832];
        var nzTop = new byte[_mbWidth * 9];
        Span<byte> nzLeft = stackalloc byte[9];
        var modesTop = new byte[_mbWidth * 4];
        Span<byte> modesLeft = stackalloc byte[4];

        for (_mby = 0; _mby < _mbHeight; _mby++)
        {
            _ct.ThrowIfCancellationRequested();
            nzLeft.Clear();
            modesLeft.Clear();
            for (_mbx = 0; _mbx < _mbWidth; _mbx++)
            {
                var mb = _mby * _mbWidth + _mbx;
                EncodeMacroblock(mb, work, nzTop.AsSpan(_mbx * 9, 9), nzLeft, modesTop.AsSpan(_mbx * 4, 4), modesLeft);
                BraretorVp8Decoder.StoreMacroblock(_recon, _mbx, _mby, work);
            }
        }
    }

    /// <summary>
    /// One 16x16 luma mode: predicts, transforms the 16 blocks, moves their DC terms through the
    /// Walsh transform into the Y2 block, quantises, and reconstructs into the work area. Returns
    /// distortion plus weighted rate; the levels are left in <c>_levels</c>.
    /// </summary>
    private long TryI16(int mode, Span<byte> work, ReadOnlySpan<byte> nzTop, ReadOnlySpan<byte> nzLeft)
    {
        BraretorVp8Predict.Luma16(mode, work, 40, _mbx > 0, _mby > 0);

        Span<float> raw = stackalloc float[16];
        Span<float> dc = stackalloc float[16];
        Span<float> walsh = stackalloc float[16];
        for (var n = 0; n < 16; n++)
        {
            ForwardDct(_srcY, (n >> 2) * 64 + (n & 3) * 4, 16, work, BlockOffset(n), raw);
            dc[n] = raw[0];
            Quantize(raw, _levels.AsSpan(n * 16, 16), 1, _y1);
        }

        ForwardWalsh(dc, walsh);
        var dcLevels = _levels.AsSpan(16 * 16, 16);
        Quantize(walsh, dcLevels, 0, _y2);

        var cost = new CostSink();
        PutCoeffs(ref cost, _probas, (int)BraretorVp8ProbaType.Y2, nzTop[8] + nzLeft[8], 0, dcLevels);
        Span<byte> top = stackalloc byte[4];
        Span<byte> left = stackalloc byte[4];
        nzTop[..4].CopyTo(top);
        nzLeft[..4].CopyTo(left);
        for (var n = 0; n < 16; n++)
        {
            var levels = _levels.AsSpan(n * 16, 16);
            PutCoeffs(ref cost, _probas, (int)BraretorVp8ProbaType.Y1With2, top[n & 3] + left[n >> 2], 1, levels);
            top[n & 3] = left[n >> 2] = (byte)(LastNonZero(levels, 1) >= 1 ? 1 : 0);
        }

        // Reconstruction as the decoder does it: the Y2 block gives each block its DC.
        Array.Clear(_raster);
        Span<short> dcRaster = stackalloc short[16];
        Dequantize(dcLevels, dcRaster, _q.Y2Dc, _q.Y2Ac, 0);
        BraretorVp8Decoder.InverseWalsh(dcRaster, _raster);
        for (var n = 0; n < 16; n++)
        {
            var block = _raster.AsSpan(n * 16, 16);
            Dequantize(_levels.AsSpan(n * 16, 16), block, _q.Y1Dc, _q.Y1Ac, 1);
            BraretorVp8Decoder.AddResidual(block, work, BlockOffset(n));
        }

        var distortion = Sse(work, 40, _srcY, 0, 16, 16) * 256;
        return distortion + (_lambda * (cost.Total + YModeCost[mode]));
    }

    /// <summary>
    /// Whether the decoder will find coefficients in the chosen levels of the macroblock, which
    /// decides whether its inner edges are loop filtered: any chroma level, any luma level, or
    /// (16x16 only) a luma DC the Y2 block makes nonzero.
    /// </summary>
    private bool HasDecodedCoefficients(bool is4x4)
    {
        for (var i = 17 * 16; i < 25 * 16; i++)
        {
            if (_levels[i] != 0)
            {
                return true;
            }
        }

        var first = is4x4 ? 0 : 1;
        for (var n = 0; n < 16; n++)
        {
            if (LastNonZero(_levels.AsSpan(n * 16, 16), first) >= first)
            {
                return true;
            }
        }

        if (is4x4)
        {
            return false;
        }

        Span<short> dcRaster = stackalloc short[16];
        Span<short> blocks = stackalloc short[16 * 16];
        Dequantize(_levels.AsSpan(16 * 16, 16), dcRaster, _q.Y2Dc, _q.Y2Ac, 0);
        BraretorVp8Decoder.InverseWalsh(dcRaster, blocks);
        for (var n = 0; n < 16; n++)
        {
            if (blocks[n * 16] != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The loop filter level whose filtered reconstruction lies closest to the source, among a
    /// few levels; 0 turns the filter off.
    /// </summary>
    private int ChooseFilterLevel()
    {
        var levels = new byte[_mbWidth * _mbHeight];
        var best = 0;
        var bestError = FrameError(_recon);
        foreach (var level in (ReadOnlySpan<int>)[8, 16, 24, 32, 40, 48])
        {
            _ct.ThrowIfCancellationRequested();
            var trial = new BraretorVp8Frame(_width, _height);
            _recon.Y.CopyTo(trial.Y, 0);
            _recon.U.CopyTo(trial.U, 0);
            _recon.V.CopyTo(trial.V, 0);
            Array.Fill(levels, (byte)level);
            BraretorVp8Decoder.LoopFilter(trial, levels, _inner, simple: false, sharpness: 0, _ct);
            var error = FrameError(trial);
            if (error < bestError)
            {
                bestError = error;
                best = level;
            }
        }

        return best;
    }

    /// <summary>
    /// Replays the stored levels of every coded macroblock in decoding order, with the nonzero
    /// contexts the decoder keeps, into a sink that counts, costs or writes the tokens.
    /// </summary>
    private void WalkTokens<TSink>(ref TSink sink) where TSink : struct, ITokenSink
    {
        var nzTop = new byte[_mbWidth * 9];
        Span<byte> nzLeft = stackalloc byte[9];
        Span<short> levels = stackalloc short[16];

        for (var mby = 0; mby < _mbHeight; mby++)
        {
            nzLeft.Clear();
            for (var mbx = 0; mbx < _mbWidth; mbx++)
            {
                var mb = mby * _mbWidth + mbx;
                var top = nzTop.AsSpan(mbx * 9, 9);
                var is4x4 = _is4x4[mb];
                if (_skip[mb])
                {
                    top[..8].Clear();
                    nzLeft[..8].Clear();
                    if (!is4x4)
                    {
                        top[8] = nzLeft[8] = 0;
                    }

                    continue;
                }

                var pos = _storeOffset[mb];
                var first = 0;
                var type = (int)BraretorVp8ProbaType.Y1With0;
                if (!is4x4)
                {
                    pos = Load(pos, levels);
                    PutCoeffs(ref sink, _probas, (int)BraretorVp8ProbaType.Y2, top[8] + nzLeft[8], 0, levels);
                    top[8] = nzLeft[8] = (byte)(LastNonZero(levels, 0) >= 0 ? 1 : 0);
                    first = 1;
                    type = (int)BraretorVp8ProbaType.Y1With2;
                }

                for (var n = 0; n < 16; n++)
                {
                    pos = Load(pos, levels);
                    PutCoeffs(ref sink, _probas, type, top[n & 3] + nzLeft[n >> 2], first, levels);
                    top[n & 3] = nzLeft[n >> 2] = (byte)(LastNonZero(levels, first) >= first ? 1 : 0);
                }

                for (var n = 0; n < 8; n++)
                {
                    pos = Load(pos, levels);
                    var ch = n >> 2;
                    var t = 4 + (ch * 2) + (n & 1);
                    var l = 4 + (ch * 2) + ((n >> 1) & 1);
                    PutCoeffs(ref sink, _probas, (int)BraretorVp8ProbaType.Chroma, top[t] + nzLeft[l], 0, levels);
                    top[t] = nzLeft[l] = (byte)(LastNonZero(levels, 0) >= 0 ? 1 : 0);
                }
            }
        }
    }

    /// <summary>
    /// The VP8 key frame (RFC 6386 9, 19): the frame tag, start code and size, then the first
    /// partition (header, probability updates, modes) and one token partition.
    /// </summary>
    private byte[] WriteFrame(int filterLevel)
    {
        var numMb = _mbWidth * _mbHeight;
        var header = new BraretorVp8BoolEncoder(1024 + numMb * 4);
        header.PutFlag(false);                      // color_space
        header.PutFlag(false);                      // clamping_type
        header.PutFlag(false);                      // segmentation_enabled
        header.PutFlag(false);                      // filter_type: normal
        header.PutLiteral(filterLevel, 6);
        header.PutLiteral(0, 3);                    // sharpness
        header.PutFlag(false);                      // loop_filter_adj_enable
        header.PutLiteral(0, 2);                    // one token partition
        header.PutLiteral(_qIndex, 7);
        for (var i = 0; i < 5; i++)
        {
            header.PutFlag(false);                  // no quantiser deltas
        }

        header.PutFlag(false);                      // refresh_entropy_probs

        var updateProbas = BraretorVp8Tables.CoeffUpdateProbas;
        for (var i = 0; i < _probas.Length; i++)
        {
            header.PutBit(updateProbas[i], _probaUpdated[i]);
            if (_probaUpdated[i])
            {
                header.PutLiteral(_probas[i], 8);
            }
        }

        var coded = 0;
        foreach (var skip in _skip)
        {
            coded += skip ? 0 : 1;
        }

        // The probability that a macroblock is not skipped, held inside 1..255.
        var skipProba = Math.Clamp((255 * coded + numMb / 2) / numMb, 1, 255);
        header.PutFlag(true);                       // mb_no_coeff_skip
        header.PutLiteral(skipProba, 8);

        var probas = BraretorVp8Tables.KeyFrameBModeProbas;
        for (var mb = 0; mb < numMb; mb++)
        {
            var mbx = mb % _mbWidth;
            var mby = mb / _mbWidth;
            header.PutBit(skipProba, _skip[mb]);
            if (_is4x4[mb])
            {
                header.PutBit(145, false);
                for (var b = 0; b < 16; b++)
                {
                    var above = b < 4 ? (mby > 0 ? _bModes[(mb - _mbWidth) * 16 + 12 + b] : 0) : _bModes[mb * 16 + b - 4];
                    var left = (b & 3) == 0 ? (mbx > 0 ? _bModes[(mb - 1) * 16 + b + 3] : 0) : _bModes[mb * 16 + b - 1];
                    foreach (var (position, bit) in BModePaths[_bModes[mb * 16 + b]])
                    {
                        header.PutBit(probas[(above * 10 + left) * 9 + (position >> 1)], bit);
                    }
                }
            }
            else
            {
                header.PutBit(145, true);
                var mode = _yMode[mb];
                // 0 DC, 1 TM, 2 V, 3 H along the tree {DC, V} / {H, TM}.
                header.PutBit(156, mode is 1 or 3);
                if (mode is 0 or 2)
                {
                    header.PutBit(163, mode == 2);
                }
                else
                {
                    header.PutBit(128, mode == 1);
                }
            }

            var uv = _uvMode[mb];
            header.PutBit(142, uv != 0);
            if (uv != 0)
            {
                header.PutBit(114, uv != 2);
                if (uv != 2)
                {
                    header.PutBit(183, uv == 1);
                }
            }
        }

        var first = header.Finish();
        var writer = new TokenWriter(new BraretorVp8BoolEncoder(1024 + _storeLength));
        WalkTokens(ref writer);
        var tokens = writer.Encoder.Finish();

        if (first.Length >= 1 << 19)
        {
            throw new BraretorImageEncodeException("The image is too large for one VP8 frame.");
        }

        var output = new byte[10 + first.Length + tokens.Length];
        // Key frame, version 0, shown, and the size of the first partition.
        var tag = (first.Length << 5) | (1 << 4);
        output[0] = (byte)tag;
        output[1] = (byte)(tag >> 8);
        output[2] = (byte)(tag >> 16);
        output[3] = 0x9d;
        output[4] = 0x01;
        output[5] = 0x2a;
        output[6] = (byte)_width;
        output[7] = (byte)(_width >> 8);
        output[8] = (byte)_height;
        output[9] = (byte)(_height >> 8);
        first.CopyTo(output, 10);
        tokens.CopyTo(output, 10 + first.Length);
        return output;
    }
}
