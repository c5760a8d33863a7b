namespace Bit.Braretor;

/// <summary>
/// Palette mode info (AV1 specification, section 5.11.46) and chroma-from-luma prediction
/// (section 7.11.5) of the tile decoder.
/// </summary>
internal sealed partial class BraretorAv1TileDecoder
{
    /// <summary>
    /// Reads the luma palette, then the chroma palette, in stream order. Sizes are 2 to 8, and a
    /// size of 0 means no palette.
    /// </summary>
    private void PaletteModeInfo()
    {
        // Block size context from the mode-info log2 sizes. Example: 8x8 gives 1 + 1 - 2 = 0, and
        // 64x64 gives 4 + 4 - 2 = 6.
        int bsizeCtx = BraretorAv1Tables.MiWidthLog2[_miSize] + BraretorAv1Tables.MiHeightLog2[_miSize] - 2;
        int bitDepth = _f.BitDepth;
        Span<int> cache = stackalloc int[16];
        if (_yMode == DcPred)
        {
            int ctx = 0;
            if (_availU && _f.PaletteSizesY[Mi(_miRow - 1, _miCol)] > 0) ctx++;
            if (_availL && _f.PaletteSizesY[Mi(_miRow, _miCol - 1)] > 0) ctx++;
            if (_sr.Read(_cdf, 1484 + (bsizeCtx * 3 + ctx) * 3, 2) == 1)
            {
                _paletteSizeY = _sr.Read(_cdf, 1553 + bsizeCtx * 8, 7) + 2;
                int idx = ReadCachedColors(_paletteY, _paletteSizeY, cache[..GetPaletteCache(0, cache)]);
                if (idx < _paletteSizeY)
                {
                    _paletteY[idx++] = _sr.ReadLiteral(bitDepth);
                }
                if (idx < _paletteSizeY)
                {
                    int paletteBits = bitDepth - 3 + _sr.ReadLiteral(2);
                    for (; idx < _paletteSizeY; idx++)
                    {
                        // Luma deltas are coded minus one, so neighbouring colours always differ.
                        _paletteY[idx] = Clip1(_paletteY[idx - 1] + _sr.ReadLiteral(paletteBits) + 1);
                        // The bit count shrinks to what can still fit above the last colour.
                        // Example: 8-bit after colour 250 gives CeilLog2(256 - 250 - 1) = 3.
                        paletteBits = System.Math.Min(paletteBits, CeilLog2((1 << bitDepth) - _paletteY[idx] - 1));
                    }
                }
                // Cached and literal colours arrive in separate runs. Sorting makes the stored
                // palette ascending, which the cache merge of later blocks relies on.
                System.Array.Sort(_paletteY, 0, _paletteSizeY);
            }
        }
        if (_hasChroma && _uvMode == DcPred)
        {
            if (_sr.Read(_cdf, 1547 + (_paletteSizeY > 0 ? 3 : 0), 2) == 1)
            {
                _paletteSizeUV = _sr.Read(_cdf, 1609 + bsizeCtx * 8, 7) + 2;
                int idx = ReadCachedColors(_paletteU, _paletteSizeUV, cache[..GetPaletteCache(1, cache)]);
                if (idx < _paletteSizeUV)
                {
                    _paletteU[idx++] = _sr.ReadLiteral(bitDepth);
                }
                if (idx < _paletteSizeUV)
                {
                    int paletteBits = bitDepth - 3 + _sr.ReadLiteral(2);
                    for (; idx < _paletteSizeUV; idx++)
                    {
                        // U deltas have no +1, so two neighbouring U colours can be equal.
                        _paletteU[idx] = Clip1(_paletteU[idx - 1] + _sr.ReadLiteral(paletteBits));
                        paletteBits = System.Math.Min(paletteBits, CeilLog2((1 << bitDepth) - _paletteU[idx]));
                    }
                }
                System.Array.Sort(_paletteU, 0, _paletteSizeUV);

                // V colours are either delta coded around the previous one (wrapping at the
                // sample range) or sent as plain literals.
                if (_sr.ReadLiteral(1) == 1)
                {
                    // Example of the wrap: 8-bit, previous V 250 and delta +10 give 260 - 256 = 4.
                    int maxVal = 1 << bitDepth;
                    int paletteBits = bitDepth - 4 + _sr.ReadLiteral(2);
                    _paletteV[0] = _sr.ReadLiteral(bitDepth);
                    for (int i = 1; i < _paletteSizeUV; i++)
                    {
                        int delta = _sr.ReadLiteral(paletteBits);
                        if (delta != 0 && _sr.ReadLiteral(1) == 1) delta = -delta;
                        int value = _paletteV[i - 1] + delta;
                        if (value < 0) value += maxVal;
                        if (value >= maxVal) value -= maxVal;
                        _paletteV[i] = Clip1(value);
                    }
                }
                else
                {
                    for (int i = 0; i < _paletteSizeUV; i++) _paletteV[i] = _sr.ReadLiteral(bitDepth);
                }
            }
        }
    }

    /// <summary>Takes the colours of the neighbours' palettes that a flag per cache entry selects; returns how many were taken.</summary>
    private int ReadCachedColors(int[] palette, int size, System.ReadOnlySpan<int> cache)
    {
        int idx = 0;
        // Once the palette is full, the remaining cache entries read no flag.
        for (int i = 0; i < cache.Length && idx < size; i++)
        {
            if (_sr.ReadLiteral(1) == 1) palette[idx++] = cache[i];
        }
        return idx;
    }

    /// <summary>
    /// Adds the scaled, zero-mean luma of the co-located area to the DC prediction of a chroma
    /// transform block. Luma past the predicted area repeats its last row and column.
    /// </summary>
    private void PredictChromaFromLuma(int plane, int startX, int startY, int txSz)
    {
        int w = BraretorAv1Tables.TxWidth[txSz], h = BraretorAv1Tables.TxHeight[txSz];
        int subX = _f.SubX, subY = _f.SubY;
        int alpha = plane == 1 ? _cflAlphaU : _cflAlphaV;
        var luma = _f.Planes[0];
        var chroma = _f.Planes[plane];
        int lumaStride = luma.Stride, stride = chroma.Stride;
        // Last chroma column and row covered by reconstructed luma. Example: 4:2:0 with _maxLumaW
        // 24 gives lastX 11.
        int lastX = (_maxLumaW >> subX) - 1, lastY = (_maxLumaH >> subY) - 1;
        // _residual is borrowed as scratch. This runs before the transform's own residual is
        // decoded, so nothing in it is lost.
        int[] l = _residual;
        long sum = 0;
        for (int i = 0; i < h; i++)
        {
            int lumaY = System.Math.Min(startY + i, lastY) << subY;
            for (int j = 0; j < w; j++)
            {
                int lumaX = System.Math.Min(startX + j, lastX) << subX;
                int t = 0;
                for (int dy = 0; dy <= subY; dy++)
                    for (int dx = 0; dx <= subX; dx++) t += luma.Data[(lumaY + dy) * lumaStride + lumaX + dx];
                // The sum is scaled to 8 times the luma mean: 4:2:0 sums 4 samples shifted by 1,
                // and 4:4:4 shifts one sample by 3.
                int v = t << (3 - subX - subY);
                l[i * w + j] = v;
                sum += v;
            }
        }
        // The rounded mean over w * h, which is a power of two. Example: 8x4 divides by 32 with
        // +16 rounding.
        int average = (int)((sum + ((1L << (BraretorAv1Tables.TxWidthLog2[txSz] + BraretorAv1Tables.TxHeightLog2[txSz])) >> 1)) >> (BraretorAv1Tables.TxWidthLog2[txSz] + BraretorAv1Tables.TxHeightLog2[txSz]));
        for (int i = 0; i < h; i++)
        {
            int row = (startY + i) * stride + startX;
            for (int j = 0; j < w; j++)
            {
                int scaled = Round2Signed(alpha * (l[i * w + j] - average), 6);
                chroma.Data[row + j] = (ushort)Clip1(chroma.Data[row + j] + scaled);
            }
        }
    }
}
