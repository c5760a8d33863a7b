/*
 * Applies a directional deringing filter, as AV1 CDEF defines it, to a decoded frame and returns
 * the filtered planes. Apply walks the frame in 8x8 luma blocks and looks up each block's preset
 * in a per-64x64 index. Block estimates the block's main edge direction from luma with Direction,
 * then filters luma and, when present, both chroma planes through Filter. Filter reads only from
 * the frame's own planes and writes into clones, so each block sees unfiltered neighbours. Blocks
 * whose taps stay inside the plane take a Vector128 path or a plain scalar path; blocks near the
 * edge take a bounds-checked path.
 */
namespace Bit.Braretor;

using System;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Threading;

internal static class BraretorAv1Cdef
{
    /// <summary>
    /// Returns null when no work is needed; otherwise the returned clones pass to the caller, and
    /// on any exception they are disposed here before rethrowing.
    /// </summary>
    public static BraretorAv1Plane[]? Apply(BraretorAv1Frame f, CancellationToken cancellationToken)
    {
        BraretorAv1FrameHeader h = f.Hdr;
        var work = false;
        // Scans all 1 << CdefBits presets; a single nonzero luma or chroma strength in any of them
        // is enough to continue.
        for (int i = 0; i < 1 << h.CdefBits; i++)
            if (h.CdefYPriStrength[i] != 0 || h.CdefYSecStrength[i] != 0 ||
                h.CdefUvPriStrength[i] != 0 || h.CdefUvSecStrength[i] != 0)
                work = true;
        if (!work || f.CdefIdx.AsSpan().IndexOfAnyExcept((sbyte)-1) < 0) return null;   // nothing CDEF
        var cdef = new BraretorAv1Plane[f.NumPlanes];
        try
        {
            // A Clone that throws partway leaves later slots null, which the catch block's
            // null-conditional Dispose tolerates.
            for (int p = 0; p < f.NumPlanes; p++) cdef[p] = f.Planes[p].Clone();   // reads from originals, writes here
            for (int r = 0; r < f.MiRows; r += 2)
            {
                // r advances by 2, so cancellation is polled once every eight block rows, that is,
                // every 16 mode-info rows.
                if ((r & 15) == 0) cancellationToken.ThrowIfCancellationRequested();
                for (int c = 0; c < f.MiCols; c += 2)
                {
                    // Each mode-info unit covers 4 samples, so r >> 4 and c >> 4 select the 64x64
                    // area; for example, r = 34 and c = 20 read entry 2 * CdefStride + 1.
                    int idx = f.CdefIdx[(r >> 4) * f.CdefStride + (c >> 4)];
                    if (idx == -1) continue;
                    Block(f, cdef, r, c, idx);
                }
            }
            return cdef;
        }
        catch
        {
            foreach (BraretorAv1Plane? cp in cdef) cp?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Filters the 8x8 luma block at mode-info position (r, c) with preset idx, then the co-located
    /// chroma blocks with the chroma strengths.
    /// </summary>
    private static void Block(BraretorAv1Frame f, BraretorAv1Plane[] cdef, int r, int c, int idx)
    {
        // nothing to filter when all four units of the block are skipped
        var h = f.Hdr;
        int i = r * f.MiCols + c;
        if (f.Skips[i] != 0 && f.Skips[i + f.MiCols] != 0 && f.Skips[i + 1] != 0 && f.Skips[i + f.MiCols + 1] != 0) return;

        int adj = f.BitDepth - 8;
        (int dir, int var) = Direction(f, r, c);
        // Strengths are given at 8-bit scale and shifted up by the extra bit depth; for example,
        // strength 3 at 10-bit becomes 12.
        int priStr = h.CdefYPriStrength[idx] << adj;
        int secStr = h.CdefYSecStrength[idx] << adj;
        // The direction is taken before the variance adjustment below, so only a zero preset
        // strength forces direction 0.
        int lineDir = priStr == 0 ? 0 : dir;
        int vShift = var >> 6 != 0 ? Math.Min(BitOperations.Log2((uint)(var >> 6)), 12) : 0;
        // Scales the luma primary strength by block variance; for example, priStr = 12 and var =
        // 1000 give var >> 6 = 15, vShift = 3, and (12 * 7 + 8) >> 4 = 5. Zero variance turns
        // primary filtering off.
        priStr = var != 0 ? priStr * (4 + vShift) + 8 >> 4 : 0;
        int damping = h.CdefDamping + adj;
        Filter(f, cdef, 0, r, c, priStr, secStr, damping, lineDir);
        if (f.NumPlanes == 1) return;

        priStr = h.CdefUvPriStrength[idx] << adj;
        secStr = h.CdefUvSecStrength[idx] << adj;
        // Chroma reuses the luma direction, remapped through a table row chosen by the subsampling
        // pair (SubX, SubY).
        lineDir = priStr == 0 ? 0 : BraretorAv1Tables.CdefUvDir[(f.SubX * 2 + f.SubY) * 8 + dir];
        damping = h.CdefDamping + adj - 1;
        Filter(f, cdef, 1, r, c, priStr, secStr, damping, lineDir);
        Filter(f, cdef, 2, r, c, priStr, secStr, damping, lineDir);
    }

    /// <summary>
    /// Computes direction and variance for the 8x8 luma block. Each sample, reduced to 8 bits and
    /// centred on zero, is added into one line sum for each of eight directions. Each direction has
    /// 15 slots at base dir * 15.
    /// </summary>
    private static (int Dir, int Variance) Direction(BraretorAv1Frame f, int r, int c)
    {
        Span<int> costs = stackalloc int[8];
        Span<int> part = stackalloc int[15 * 8];
        BraretorAv1Plane p = f.Planes[0];
        int x0 = c << 2, y0 = r << 2, adj = f.BitDepth - 8;
        for (int i = 0; i < 8; i++)
        {
            int b = (y0 + i) * p.Stride + x0;
            for (int j = 0; j < 8; j++)
            {
                int v = (p.Data[b + j] >> adj) - 128;
                part[i + j] += v;
                part[15 + i + j / 2] += v;
                part[30 + i] += v;
                part[48 + i - j / 2] += v;
                part[67 + i - j] += v;
                part[78 - i / 2 + j] += v;
                part[90 + j] += v;
                part[105 + i / 2 + j] += v;
            }
        }
        var dt = BraretorAv1Tables.DivTable;
        for (int i = 0; i < 8; i++)
        {
            costs[2] += part[30 + i] * part[30 + i];
            costs[6] += part[90 + i] * part[90 + i];
        }
        // Directions 2 and 6 have eight full-length lines of 8 samples, so every line gets the
        // same DivTable weight. The other directions weight each squared sum by the DivTable entry
        // for its line's sample count.
        costs[2] *= dt[8]; costs[6] *= dt[8];
        for (int i = 0; i < 7; i++)
        {
            costs[0] += (part[i] * part[i] + part[14 - i] * part[14 - i]) * dt[i + 1];
            costs[4] += (part[60 + i] * part[60 + i] + part[74 - i] * part[74 - i]) * dt[i + 1];
        }
        costs[0] += part[7] * part[7] * dt[8];
        costs[4] += part[67] * part[67] * dt[8];
        // For odd directions, the five middle lines hold 8 samples each; the three outer pairs
        // hold 2, 4 and 6 samples, matching dt[2 * i + 2].
        for (int dir = 1; dir < 8; dir += 2)
        {
            for (int i = 0; i < 5; i++) costs[dir] += part[dir * 15 + 3 + i] * part[dir * 15 + 3 + i];
            costs[dir] *= dt[8];
            for (int i = 0; i < 3; i++) costs[dir] += (part[dir * 15 + i] * part[dir * 15 + i] + part[dir * 15 + 10 - i] * part[dir * 15 + 10 - i]) * dt[2 * i + 2];
        }

        // best direction picks strictly-greater; ties keep the lowest index
        int bestCost = 0, bestDir = 0;
        for (int k = 0; k < 8; k++)
            if (costs[k] > bestCost) { bestCost = costs[k]; bestDir = k; }
        // Variance is the best cost minus the cost of the orthogonal direction, (dir + 4) & 7,
        // shifted right by 10. If every cost is 0, the result is direction 0 with variance 0.
        return (bestDir, bestCost - costs[bestDir + 4 & 7] >> 10);
    }

    /// <summary>
    /// Shrinks a neighbour difference so that large differences, likely real edges, count less. For
    /// example, diff = -10, threshold 6 and shift 2 give 6 - 2 = 4, returned as -4; diff = 40 gives
    /// 6 - 10 &lt; 0, clamped to 0.
    /// </summary>
    private static int Constrain(int diff, int threshold, int dampingShift)
    {
        if (threshold == 0) return 0;
        int a = diff < 0 ? -diff : diff;
        int t = threshold - (a >> dampingShift);
        t = t < 0 ? 0 : t > a ? a : t;                        // clamp(t, 0, |diff|)
        return diff >= 0 ? t : -t;
    }

    private static void Filter(BraretorAv1Frame f, BraretorAv1Plane[] cdef, int plane, int r, int c, int priStr, int secStr, int damping, int dir)
    {
        int adj = f.BitDepth - 8;
        int subX = plane > 0 ? f.SubX : 0, subY = plane > 0 ? f.SubY : 0;
        int x0 = c * 4 >> subX, y0 = r * 4 >> subY;
        int w = 8 >> subX, h = 8 >> subY;
        BraretorAv1Plane pp = f.Planes[plane], cp = cdef[plane];
        int stride = pp.Stride;
        int ph = f.MiRows * 4 >> subY, pw = f.MiCols * 4 >> subX;

        var dirs = BraretorAv1Tables.CdefDirections;
        var pris = BraretorAv1Tables.CdefPriTaps;
        // An odd primary strength at 8-bit scale selects the second pair of primary tap weights.
        int pri0 = (priStr >> adj & 1) * 2;
        // The damping shift is reduced by log2 of the strength and floored at 0, so stronger
        // settings cut off large differences sooner.
        int priDamping = priStr == 0 ? 0 : Math.Max(0, damping - BitOperations.Log2((uint)priStr));
        int secDamping = secStr == 0 ? 0 : Math.Max(0, damping - BitOperations.Log2((uint)secStr));

        Span<int> off = stackalloc int[2 * 3];   // [k*3]=pri along dir, [+1]=sec dir+2, [+2]=sec dir-2 (offsets into the buffer)
        for (int k = 0; k < 2; k++)
        {
            int slot1 = (dir * 2 + k) * 2, slot2 = ((dir + 2 & 7) * 2 + k) * 2, slot3 = ((dir - 2 & 7) * 2 + k) * 2;
            off[k * 3] = dirs[slot1] * stride + dirs[slot1 + 1];
            off[k * 3 + 1] = dirs[slot2] * stride + dirs[slot2 + 1];
            off[k * 3 + 2] = dirs[slot3] * stride + dirs[slot3 + 1];
        }
        int pri0Tap = pris[pri0], pri1Tap = pris[pri0 + 1];
        ushort[] src = pp.Data, dst = cp.Data;

        // The interior paths index without bounds checks, so they are used only when the block
        // plus a two-sample margin lies within the pw by ph area.
        if (x0 >= 2 && y0 >= 2 && x0 + w + 2 <= pw && y0 + h + 2 <= ph)      // interior: every tap lies inside the plane
        {
            if (Vector128.IsHardwareAccelerated)
            {
                FilterInteriorVector(src, dst, y0 * stride + x0, stride, w, h, off, priStr, priDamping, secStr, secDamping, pri0Tap, pri1Tap);
                return;
            }
            for (int i = 0; i < h; i++)
            {
                int pos = (y0 + i) * stride + x0;
                for (int j = 0; j < w; j++, pos++)
                {
                    int x = src[pos], sum = 0, max = x, min = x;
                    for (int k = 0; k < 2; k++)
                    {
                        // Primary taps lie along dir; secondary taps lie along dir ± 2 and weigh 2
                        // at the near distance (k = 0) and 1 at the far one.
                        int pTap = k == 0 ? pri0Tap : pri1Tap, sTap = k == 0 ? 2 : 1, o = off[k * 3];
                        int p0 = src[pos + o], p1 = src[pos - o];
                        sum += pTap * (Constrain(p0 - x, priStr, priDamping) + Constrain(p1 - x, priStr, priDamping));
                        max = Math.Max(max, Math.Max(p0, p1));
                        min = Math.Min(min, Math.Min(p0, p1));
                        o = off[k * 3 + 1]; p0 = src[pos + o]; p1 = src[pos - o];
                        int a0 = off[k * 3 + 2], s0 = src[pos + a0], s1 = src[pos - a0];
                        sum += sTap * (Constrain(p0 - x, secStr, secDamping) + Constrain(p1 - x, secStr, secDamping) + Constrain(s0 - x, secStr, secDamping) + Constrain(s1 - x, secStr, secDamping));
                        max = Math.Max(Math.Max(max, Math.Max(p0, p1)), Math.Max(s0, s1));
                        min = Math.Min(Math.Min(min, Math.Min(p0, p1)), Math.Min(s0, s1));
                    }
                    // Subtracting 1 for negative sums makes sum / 16 round half away from zero: 8
                    // gives 1, and -8 gives -1. The result is kept within the min and max of the
                    // centre sample and every tap that was read.
                    dst[pos] = (ushort)Math.Clamp(x + (8 + sum - (sum < 0 ? 1 : 0) >> 4), min, max);
                }
            }
            return;
        }

        for (int i = 0; i < h; i++)                                          // border: taps outside the plane are left out
        {
            for (int j = 0; j < w; j++)
            {
                int sum = 0, yy = y0 + i, xx = x0 + j;
                int x = src[yy * stride + xx], max = x, min = x;
                for (int k = 0; k < 2; k++)
                {
                    int pTap = k == 0 ? pri0Tap : pri1Tap, sTap = k == 0 ? 2 : 1;
                    for (int m = -1; m <= 1; m += 2)
                        for (int t = 0; t < 3; t++)
                        {
                            // Slot order matches the off table: t = 0 is the primary tap, t = 1
                            // uses dir + 2, and t = 2 uses dir - 2.
                            int slot = t switch { 0 => (dir * 2 + k) * 2, 1 => ((dir + 2 & 7) * 2 + k) * 2, _ => ((dir - 2 & 7) * 2 + k) * 2 };
                            int py = yy + m * dirs[slot], px = xx + m * dirs[slot + 1];
                            if (py < 0 || py >= ph || px < 0 || px >= pw) continue;
                            int v = src[py * stride + px];
                            sum += t == 0 ? pTap * Constrain(v - x, priStr, priDamping) : sTap * Constrain(v - x, secStr, secDamping);
                            if (v > max) max = v;
                            if (v < min) min = v;
                        }
                }
                dst[yy * stride + xx] = (ushort)Math.Clamp(x + (8 + sum - (sum < 0 ? 1 : 0) >> 4), min, max);
            }
        }
    }

    /// <summary>
    /// Vector form of the interior filter, working on 16-bit signed lanes. Each vector holds one
    /// 8-wide row, or two 4-wide rows when w is 4.
    /// </summary>
    private static void FilterInteriorVector(
        ushort[] data, ushort[] output, int start, int stride, int w, int h,
        Span<int> off, int priStr, int priShift, int secStr, int secShift, int pri0, int pri1)
    {
        ref ushort src = ref System.Runtime.InteropServices.MemoryMarshal.GetArrayDataReference(data);
        ref ushort dst = ref System.Runtime.InteropServices.MemoryMarshal.GetArrayDataReference(output);
        // Here the min/max clamp, and the primary-tap loads needed only for it, apply only when
        // both strengths are nonzero.
        bool clamp = priStr != 0 && secStr != 0;
        Vector128<short> vp = Vector128.Create((short)priStr), vs = Vector128.Create((short)secStr);
        Vector128<short> vpri0 = Vector128.Create((short)pri0), vpri1 = Vector128.Create((short)pri1);
        Vector128<short> vbias = Vector128.Create((short)8);
        // A 4-wide block packs rows i and i + 1 into one vector, so the loop moves two rows at a
        // time.
        int rowStep = w == 8 ? 1 : 2;
        for (int rowIndex = 0; rowIndex < h; rowIndex += rowStep)
        {
            int pos = start + rowIndex * stride;
            Vector128<short> x = Load(ref src, pos, w, stride);
            Vector128<short> sum = Vector128<short>.Zero;
            Vector128<short> max = x, min = x;
            for (int k = 0; k < 2; k++)
            {
                if (priStr != 0 || clamp)
                {
                    int priOff = off[k * 3];
                    Vector128<short> p0 = Load(ref src, pos + priOff, w, stride);
                    Vector128<short> p1 = Load(ref src, pos - priOff, w, stride);
                    Vector128<short> priSum = Constrain(p0 - x, vp, priShift) + Constrain(p1 - x, vp, priShift);
                    sum += priSum * (k == 0 ? vpri0 : vpri1);
                    if (clamp)
                    {
                        max = Vector128.Max(max, Vector128.Max(p0, p1));
                        min = Vector128.Min(min, Vector128.Min(p0, p1));
                    }
                }
                if (secStr != 0)
                {
                    int secOff0 = off[k * 3 + 1], secOff1 = off[k * 3 + 2];
                    Vector128<short> p0 = Load(ref src, pos + secOff0, w, stride);
                    Vector128<short> p1 = Load(ref src, pos - secOff0, w, stride);
                    Vector128<short> p2 = Load(ref src, pos + secOff1, w, stride);
                    Vector128<short> p3 = Load(ref src, pos - secOff1, w, stride);
                    Vector128<short> secSum = Constrain(p0 - x, vs, secShift) + Constrain(p1 - x, vs, secShift) + Constrain(p2 - x, vs, secShift) + Constrain(p3 - x, vs, secShift);
                    // Doubling the near secondary sum gives the weight 2 that the scalar path uses
                    // for k = 0.
                    sum += k == 0 ? secSum + secSum : secSum;
                    if (clamp)
                    {
                        max = Vector128.Max(max, Vector128.Max(Vector128.Max(p0, p1), Vector128.Max(p2, p3)));
                        min = Vector128.Min(min, Vector128.Min(Vector128.Min(p0, p1), Vector128.Min(p2, p3)));
                    }
                }
            }
            // LessThan yields -1 in each lane where sum is negative, giving the same rounding as
            // the scalar path's subtraction of 1.
            Vector128<short> outv = x + Vector128.ShiftRightArithmetic(vbias + sum + Vector128.LessThan(sum, Vector128<short>.Zero), 4);
            if (clamp) outv = Vector128.Min(Vector128.Max(outv, min), max);
            Store(ref dst, pos, w, stride, outv);
        }
    }

    /// <summary>
    /// With threshold 0, the Max with zero and the Min with magnitude both give 0, matching the
    /// scalar Constrain.
    /// </summary>
    private static Vector128<short> Constrain(Vector128<short> diff, Vector128<short> threshold, int dampingShift)
    {
        Vector128<short> mag = Vector128.Abs(diff);
        Vector128<short> t = Vector128.Min(Vector128.Max(threshold - Vector128.ShiftRightArithmetic(mag, dampingShift), Vector128<short>.Zero), mag);
        return Vector128.ConditionalSelect(Vector128.LessThan(diff, Vector128<short>.Zero), -t, t);
    }

    /// <summary>
    /// Uses unchecked loads; callers supply positions inside the bounds-checked interior area. For
    /// w = 4, the low half is the row at pos and the high half is the row below.
    /// </summary>
    private static Vector128<short> Load(ref ushort src, int pos, int w, int stride)
    {
        if (w == 8) return Vector128.AsInt16(Vector128.LoadUnsafe(ref src, (nuint)pos));
        return Vector128.AsInt16(Vector128.Create(Vector64.LoadUnsafe(ref src, (nuint)pos), Vector64.LoadUnsafe(ref src, (nuint)(pos + stride))));
    }

    /// <summary>
    /// Splits the vector the same way Load builds it: the low four lanes go to row pos and the high
    /// four to the row below.
    /// </summary>
    private static void Store(ref ushort dst, int pos, int w, int stride, Vector128<short> value)
    {
        Vector128<ushort> u = Vector128.AsUInt16(value);
        if (w == 8)
        {
            Vector128.StoreUnsafe(u, ref dst, (nuint)pos);
            return;
        }
        Vector64.StoreUnsafe(Vector128.GetLower(u), ref dst, (nuint)pos);
        Vector64.StoreUnsafe(Vector128.GetUpper(u), ref dst, (nuint)(pos + stride));
    }
}
