/*
 * The AV1 deblocking loop filter, applied in place to the reconstructed sample planes. `Apply`
 * walks each plane in 4×4 mode-info steps, filtering vertical edges in pass 0 and horizontal edges
 * in pass 1. `EdgeLoopFilter` decides whether a position is a transform edge, then picks the
 * filter length and strength and filters four sample lines. `FilterStrength` derives the level and
 * limits; `SampleFilter` chooses between the narrow and wide filters using the masks. Writes
 * happen in place, so later edges read samples already filtered by earlier ones.
 */
using System.Threading;

namespace Bit.Braretor;

/// <summary>
/// The AV1 deblocking loop filter (AV1 specification, section 7.14), applied in place to the
/// reconstructed planes: every vertical edge of a plane first, then every horizontal edge.
/// </summary>
internal static class BraretorAv1LoopFilter
{
    /// <summary>
    /// Cancellation is checked once per mode-info row.
    /// </summary>
    public static void Apply(BraretorAv1Frame f, CancellationToken cancellationToken)
    {
        var h = f.Hdr;
        for (int plane = 0; plane < f.NumPlanes; plane++)
        {
            // Chroma planes are filtered only when their own level is set.
            if (plane > 0 && h.LoopFilterLevel[1 + plane] == 0)
                continue;
            // Luma is never subsampled.
            int subX = plane > 0 ? f.SubX : 0, subY = plane > 0 ? f.SubY : 0;
            for (int pass = 0; pass < 2; pass++)
            {
                // With 4:2:0 chroma (subY = 1), every other mode-info row is visited, since one
                // chroma block spans two of them.
                for (int row = 0; row < f.MiRows; row += 1 << subY)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int col = 0; col < f.MiCols; col += 1 << subX)
                        EdgeLoopFilter(f, plane, pass, row, col, subX, subY);
                }
            }
        }
    }

    private static void EdgeLoopFilter(BraretorAv1Frame f, int plane, int pass, int row, int col, int subX, int subY)
    {
        var h = f.Hdr;
        // Pass 0 steps across x, so it filters vertical edges; pass 1 steps across y.
        int dx = pass == 0 ? 1 : 0, dy = pass == 1 ? 1 : 0;
        // One mode-info unit covers 4 luma samples.
        int x = col * 4, y = row * 4;
        // For a subsampled plane, the odd index picks the second unit of each pair for block
        // lookups.
        row |= subY;
        col |= subX;
        // Edges on the frame's left or top border, and positions past its end, are not filtered.
        if (x >= h.FrameWidth || y >= h.FrameHeight || (pass == 0 && x == 0) || (pass == 1 && y == 0))
            return;
        int xP = x >> subX, yP = y >> subY;
        // The block on the other side of the edge is one plane block back, which is `1 << sub`
        // mode-info units.
        int prevRow = row - (dy << subY), prevCol = col - (dx << subX);
        int mi = row * f.MiCols + col;
        int miSize = f.MiSizes[mi];
        int lfStride = f.LfStride[plane];
        int txSz = f.LoopfilterTxSizes[plane][(row >> subY) * lfStride + (col >> subX)];
        int prevTxSz = f.LoopfilterTxSizes[plane][(prevRow >> subY) * lfStride + (prevCol >> subX)];
        int planeSize = BraretorAv1Tables.SubsampledSize[(miSize * 2 + subX) * 2 + subY];
        // With an 8-wide transform, only x positions that are multiples of 8 are edges.
        bool isTxEdge = pass == 0 ? xP % BraretorAv1Tables.TxWidth[txSz] == 0 : yP % BraretorAv1Tables.TxHeight[txSz] == 0;
        // Every block of an intra frame is intra, so each transform edge is filtered.
        if (!isTxEdge || planeSize >= 22)
            return;
        // The filter length follows the smaller transform on the two sides, for example 16 and 8
        // give 8. It is then capped at 16 for luma and 8 for chroma.
        int baseSize = pass == 0
            ? System.Math.Min(BraretorAv1Tables.TxWidth[prevTxSz], BraretorAv1Tables.TxWidth[txSz])
            : System.Math.Min(BraretorAv1Tables.TxHeight[prevTxSz], BraretorAv1Tables.TxHeight[txSz]);
        int filterSize = plane == 0 ? System.Math.Min(16, baseSize) : System.Math.Min(8, baseSize);
        var (lvl, limit, blimit, thresh) = FilterStrength(f, row, col, plane, pass);
        // When the current block has level 0, the block across the edge supplies the strength.
        if (lvl == 0)
            (lvl, limit, blimit, thresh) = FilterStrength(f, prevRow, prevCol, plane, pass);
        if (lvl == 0)
            return;
        // Each edge segment is four samples long, running along the edge.
        for (int i = 0; i < 4; i++)
            SampleFilter(f, xP + dy * i, yP + dx * i, plane, limit, blimit, thresh, dx, dy, filterSize);
    }

    /// <summary>Section 7.14.4: the level of a block with its segment and delta adjustments, and the limits it gives.</summary>
    private static (int Lvl, int Limit, int Blimit, int Thresh) FilterStrength(BraretorAv1Frame f, int row, int col, int plane, int pass)
    {
        var h = f.Hdr;
        int mi = row * f.MiCols + col;
        int segment = f.SegmentIds[mi];
        // The index is 0 and 1 for luma passes and 2 and 3 for the two chroma planes. It selects
        // the level, the delta slot (four per mode-info unit) and the segment feature.
        int i = plane == 0 ? pass : plane + 1;
        // Without `DeltaLfMulti`, every plane and pass uses delta slot 0.
        int deltaLf = f.DeltaLFs is { } deltas ? deltas[mi * 4 + (h.DeltaLfMulti ? i : 0)] : 0;
        int lvlSeg = System.Math.Clamp(deltaLf + h.LoopFilterLevel[i], 0, 63);
        int feature = 1 + i; // SEG_LVL_ALT_LF_Y_V + i
        if (h.SegmentationEnabled && h.FeatureEnabled[segment, feature])
            lvlSeg = System.Math.Clamp(h.FeatureData[segment, feature] + lvlSeg, 0, 63);
        if (h.LoopFilterDeltaEnabled)
        {
            // Intra blocks take the INTRA_FRAME reference delta.
            lvlSeg = System.Math.Clamp(lvlSeg + (h.LoopFilterRefDeltas[0] << (lvlSeg >> 5)), 0, 63);
        }
        int sharpness = h.LoopFilterSharpness;
        int shift = sharpness > 4 ? 2 : sharpness > 0 ? 1 : 0;
        // At sharpness 3 and level 20, the shift is 1, giving 10, clamped to 6. That makes blimit
        // 2×22+6 = 50 and thresh 20>>4 = 1.
        int limit = sharpness > 0 ? System.Math.Clamp(lvlSeg >> shift, 1, 9 - sharpness) : System.Math.Max(1, lvlSeg >> shift);
        return (lvlSeg, limit, 2 * (lvlSeg + 2) + limit, lvlSeg >> 4);
    }

    /// <summary>Section 7.14.6: chooses the filter length from the masks and filters one line across the edge.</summary>
    private static void SampleFilter(BraretorAv1Frame f, int x, int y, int plane, int limit, int blimit, int thresh, int dx, int dy, int filterSize)
    {
        var pl = f.Planes[plane];
        ushort[] d = pl.Data;
        // `step` moves across the edge: 1 for vertical edges, the stride for horizontal ones.
        // `pos` is the first sample on the q side, and p samples lie behind it.
        int step = dy * pl.Stride + dx, pos = y * pl.Stride + x;
        int bd = f.BitDepth - 8;
        // Chroma edges of 8 or more use the 6-tap filter.
        if (plane > 0 && filterSize >= 8)
            filterSize = 6;
        int P(int k) => d[pos - (k + 1) * step];
        int Q(int k) => d[pos + k * step];
        int q0 = Q(0), q1 = Q(1), p0 = P(0), p1 = P(1);
        // The thresholds scale with bit depth; at 10 bits they are shifted left by 2.
        int limitBd = limit << bd, blimitBd = blimit << bd, threshBd = thresh << bd, flatBd = 1 << bd;
        // High edge variance selects the gentler narrow filter, which leaves the outer samples
        // alone.
        bool hevMask = System.Math.Abs(p1 - p0) > threshBd || System.Math.Abs(q1 - q0) > threshBd;
        bool mask = System.Math.Abs(p1 - p0) <= limitBd && System.Math.Abs(q1 - q0) <= limitBd && System.Math.Abs(p0 - q0) * 2 + System.Math.Abs(p1 - q1) / 2 <= blimitBd;
        bool flat = false, flat2 = false;
        // Longer filters also require more samples on each side to pass the mask and flatness
        // checks.
        if (filterSize >= 6)
        {
            int q2 = Q(2), p2 = P(2);
            mask = mask && System.Math.Abs(p2 - p1) <= limitBd && System.Math.Abs(q2 - q1) <= limitBd;
            flat = System.Math.Abs(p1 - p0) <= flatBd && System.Math.Abs(q1 - q0) <= flatBd && System.Math.Abs(p2 - p0) <= flatBd && System.Math.Abs(q2 - q0) <= flatBd;
            if (filterSize >= 8)
            {
                int q3 = Q(3), p3 = P(3);
                mask = mask && System.Math.Abs(p3 - p2) <= limitBd && System.Math.Abs(q3 - q2) <= limitBd;
                flat = flat && System.Math.Abs(p3 - p0) <= flatBd && System.Math.Abs(q3 - q0) <= flatBd;
            }
            if (filterSize == 16)
            {
                flat2 = true;
                for (int k = 4; k <= 6; k++)
                    flat2 = flat2 && System.Math.Abs(P(k) - p0) <= flatBd && System.Math.Abs(Q(k) - q0) <= flatBd;
            }
        }
        if (!mask)
            return;
        // When the samples are not flat, the narrow filter is used. Flat lengths 6 and 8, or 16
        // without flat2, use the wide filter with 2 or 3 taps per side. Only 16 with flat2 uses 6
        // per side.
        if (filterSize == 4 || !flat)
            NarrowFilter(d, pos, step, hevMask, f.BitDepth);
        else if (filterSize == 8 || filterSize == 6 || !flat2)
            WideFilter(d, pos, step, plane == 0 ? 3 : 2, 3, plane == 0 ? 0 : 1);
        else
            WideFilter(d, pos, step, 6, 4, 1);
    }

    private static void NarrowFilter(ushort[] d, int pos, int step, bool hevMask, int bitDepth)
    {
        // Samples are made signed around the midpoint: at 8 bits, 128 is subtracted and the range
        // is -128..127.
        int half = 0x80 << (bitDepth - 8);
        int lo = -(1 << (bitDepth - 1)), hi = (1 << (bitDepth - 1)) - 1;
        int Clamp4(int v) => v < lo ? lo : v > hi ? hi : v;
        int ps1 = d[pos - 2 * step] - half, ps0 = d[pos - step] - half, qs0 = d[pos] - half, qs1 = d[pos + step] - half;
        int filter = hevMask ? Clamp4(ps1 - qs1) : 0;
        filter = Clamp4(filter + 3 * (qs0 - ps0));
        // The +4 and +3 round the two sides' adjustments differently.
        int filter1 = Clamp4(filter + 4) >> 3;
        int filter2 = Clamp4(filter + 3) >> 3;
        d[pos] = (ushort)(Clamp4(qs0 - filter1) + half);
        d[pos - step] = (ushort)(Clamp4(ps0 + filter2) + half);
        // Without high variance, the outer samples also move, by half of `filter1`, rounded.
        if (!hevMask)
        {
            filter = (filter1 + 1) >> 1;
            d[pos + step] = (ushort)(Clamp4(qs1 - filter) + half);
            d[pos - 2 * step] = (ushort)(Clamp4(ps1 + filter) + half);
        }
    }

    /// <summary>Section 7.14.6.4: smooths n samples on each side with taps of 2 within n2 of the centre and 1 elsewhere.</summary>
    private static void WideFilter(ushort[] d, int pos, int step, int n, int log2Size, int n2)
    {
        // F[k] for k in -(n+1)..n: negative k on the p side.
        System.Span<int> f = stackalloc int[2 * n + 2];
        // `f` holds n+1 samples on the p side and n on the q side; index k+n+1 maps k to 0 or
        // above.
        for (int k = -(n + 1); k <= n; k++)
            f[k + n + 1] = d[pos + k * step];
        System.Span<int> output = stackalloc int[2 * n];
        // Each output reads a window clamped to the stored range, so the ends repeat the outermost
        // samples.
        for (int i = -n; i < n; i++)
        {
            int t = 0;
            for (int j = -n; j <= n; j++)
            {
                int p = System.Math.Clamp(i + j, -(n + 1), n);
                // The taps always sum to `1 << log2Size`. For n=3, n2=0: 6×1+2 = 8. For n=2, n2=1:
                // 1+2+2+2+1 = 8. For n=6, n2=1: 10+6 = 16.
                int tap = System.Math.Abs(j) <= n2 ? 2 : 1;
                t += f[p + n + 1] * tap;
            }
            // Adding half the divisor rounds to the nearest value before the shift.
            output[i + n] = (t + (1 << (log2Size - 1))) >> log2Size;
        }
        // Results are written only after every output is computed, so each one reads unfiltered
        // samples.
        for (int i = -n; i < n; i++)
            d[pos + i * step] = (ushort)output[i + n];
    }
}
