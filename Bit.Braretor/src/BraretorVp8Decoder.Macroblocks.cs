namespace Bit.Braretor;

internal sealed partial class BraretorVp8Decoder
{
    /// <summary>The probabilities of the key frame 16x16 luma mode tree (RFC 6386 11.2).</summary>
    private static ReadOnlySpan<byte> YModeProbas => [145, 156, 163, 128];

    /// <summary>The probabilities of the key frame chroma mode tree.</summary>
    private static ReadOnlySpan<byte> UVModeProbas => [142, 114, 183];

    /// <summary>Walks the macroblocks in raster order (RFC 6386 19.3): the modes come from the
    /// first partition, the residuals from the token partition of the row, and each macroblock is
    /// predicted and reconstructed in place.</summary>
    private void DecodeMacroblocks(BraretorVp8BoolDecoder br, BraretorVp8BoolDecoder[] partitions)
    {
        var coeffs = new short[25 * 16];
        Span<byte> work = stackalloc byte[832];
        // Nine nonzero flags per macroblock column (4 luma, 2 U, 2 V, 1 Y2) and nine for the left
        // neighbour; the 4x4 modes of the row above and of the left neighbour.
        var nzTop = new byte[_mbWidth * 9];
        Span<byte> nzLeft = stackalloc byte[9];
        var modesTop = new byte[_mbWidth * 4];
        Span<byte> modesLeft = stackalloc byte[4];
        Span<byte> modes = stackalloc byte[16];

        for (var mby = 0; mby < _mbHeight; mby++)
        {
            _ct.ThrowIfCancellationRequested();
            var tokens = partitions[mby & (partitions.Length - 1)];
            nzLeft.Clear();
            modesLeft.Clear();

            for (var mbx = 0; mbx < _mbWidth; mbx++)
            {
                var mb = mby * _mbWidth + mbx;
                var segment = 0;
                if (_segmentationEnabled && _updateMap)
                {
                    segment = !br.GetBit(_segmentProbas[0])
                        ? (br.GetBit(_segmentProbas[1]) ? 1 : 0)
                        : (br.GetBit(_segmentProbas[2]) ? 3 : 2);
                }

                var skip = _useSkipProba && br.GetBit(_skipProba);
                var is4x4 = !br.GetBit(YModeProbas[0]);
                var yMode = 0;
                var top = modesTop.AsSpan(mbx * 4, 4);
                if (is4x4)
                {
                    for (var b = 0; b < 16; b++)
                    {
                        var above = b < 4 ? top[b] : modes[b - 4];
                        var left = (b & 3) == 0 ? modesLeft[b >> 2] : modes[b - 1];
                        var probas = BraretorVp8Tables.KeyFrameBModeProbas.Slice((above * 10 + left) * 9, 9);
                        var i = 0;
                        while ((i = BModeTree[i + (br.GetBit(probas[i >> 1]) ? 1 : 0)]) > 0)
                        {
                        }

                        modes[b] = (byte)-i;
                    }

                    modes[12..].CopyTo(top);
                    for (var y = 0; y < 4; y++)
                    {
                        modesLeft[y] = modes[y * 4 + 3];
                    }
                }
                else
                {
                    // Mode numbers: 0 DC, 1 TM, 2 V, 3 H, the same as the 4x4 modes they stand
                    // for in the neighbours' contexts.
                    yMode = !br.GetBit(YModeProbas[1])
                        ? (br.GetBit(YModeProbas[2]) ? 2 : 0)
                        : (br.GetBit(YModeProbas[3]) ? 1 : 3);
                    top.Fill((byte)yMode);
                    modesLeft.Fill((byte)yMode);
                }

                var uvMode = !br.GetBit(UVModeProbas[0]) ? 0
                    : !br.GetBit(UVModeProbas[1]) ? 2
                    : br.GetBit(UVModeProbas[2]) ? 1 : 3;

                var nzT = nzTop.AsSpan(mbx * 9, 9);
                bool hasCoeffs;
                if (!skip)
                {
                    hasCoeffs = ParseResiduals(tokens, _quant[segment], is4x4, coeffs, nzT, nzLeft);
                }
                else
                {
                    // A skipped macroblock clears the contexts, except the Y2 one of a 4x4
                    // macroblock, which has no Y2 block.
                    nzT[..8].Clear();
                    nzLeft[..8].Clear();
                    if (!is4x4)
                    {
                        nzT[8] = nzLeft[8] = 0;
                    }

                    Array.Clear(coeffs);
                    hasCoeffs = false;
                }

                _mbSegment[mb] = (byte)segment;
                _mbIs4x4[mb] = is4x4;
                _mbHasCoeffs[mb] = hasCoeffs;
                Reconstruct(mbx, mby, is4x4, yMode, modes, uvMode, coeffs, work);
            }
        }

        if (br.IsOverrun)
        {
            throw new BraretorImageDecodeException("Truncated WebP lossy data.");
        }
    }
}
