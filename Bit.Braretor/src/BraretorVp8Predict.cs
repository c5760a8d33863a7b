/*
 * Fills square blocks in a shared byte buffer with intra-prediction pixels. The buffer uses a row
 * stride of 32, and the predictions come from the row just above and the column just left of
 * offset o. Luma16 and Chroma8 both route into Block, which picks DC, TrueMotion, vertical or
 * horizontal fill by mode number. Luma4 serves 4x4 luma blocks: it builds the prediction in a
 * 16-byte scratch, then copies it in. Callers must have written the neighbouring pixels, including
 * the top-left corner, before calling.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

internal static class BraretorVp8Predict
{
    public static void Luma16(int mode, Span<byte> b, int o, bool hasLeft, bool hasTop) =>
        Block(mode, b, o, 16, hasLeft, hasTop);

    public static void Chroma8(int mode, Span<byte> b, int o, bool hasLeft, bool hasTop) =>
        Block(mode, b, o, 8, hasLeft, hasTop);

    static void Block(int mode, Span<byte> b, int o, int size, bool hasLeft, bool hasTop)
    {
        switch (mode)
        {
            case 0: // DC
                // sh is log2 of size, so the shifts divide by the neighbour count with rounding.
                // With size 16 and both edges, 32 pixels are summed, 16 is added and the total is
                // shifted by 5.
                int sh = size == 16 ? 4 : 3, dc;
                if (hasTop && hasLeft)
                {
                    int sum = 0;
                    for (int i = 0; i < size; i++) sum += b[o - 32 + i] + b[o + i * 32 - 1];
                    dc = (sum + size) >> (sh + 1);
                }
                else if (hasTop || hasLeft)
                {
                    int sum = 0;
                    for (int i = 0; i < size; i++) sum += hasTop ? b[o - 32 + i] : b[o + i * 32 - 1];
                    dc = (sum + (size >> 1)) >> sh;
                }
                else dc = 128;
                for (int y = 0; y < size; y++) b.Slice(o + y * 32, size).Fill((byte)dc);
                break;
            case 1: TrueMotion(b, o, size); break;
            case 2: // VE
                for (int y = 0; y < size; y++) b.Slice(o - 32, size).CopyTo(b.Slice(o + y * 32, size));
                break;
            // Every mode number other than 0, 1 and 2 lands here.
            default: // HE
                for (int y = 0; y < size; y++) b.Slice(o + y * 32, size).Fill(b[o + y * 32 - 1]);
                break;
        }
    }

    static void TrueMotion(Span<byte> b, int o, int size)
    {
        // Each pixel is top[x] + left[y] - topLeft, clipped to a byte by Clip8. For example, top
        // 100, left 90 and corner 80 give 110.
        int tl = b[o - 32 - 1];
        for (int y = 0; y < size; y++)
        {
            int d = b[o + y * 32 - 1] - tl, yo = o + y * 32;
            for (int x = 0; x < size; x++)
                b[yo + x] = BraretorVp8Decoder.Clip8(b[o - 32 + x] + d);
        }
    }

    /// <summary>
    /// Avg3 is a rounded 1-2-1 weighted mean, so 10, 20 and 40 give (10+40+40+2)&gt;&gt;2 = 23;
    /// Avg2 is the rounded mean of two.
    /// </summary>
    static byte Avg3(int x, int y, int z) => (byte)((x + 2 * y + z + 2) >> 2);
    static byte Avg2(int x, int y) => (byte)((x + y + 1) >> 1);

    public static void Luma4(int mode, Span<byte> b, int o)
    {
        // t4 to t7 read the four pixels above and to the right of the 4-wide block, so these must
        // be present in the buffer.
        int tl = b[o - 32 - 1], t0 = b[o - 32], t1 = b[o - 32 + 1], t2 = b[o - 32 + 2], t3 = b[o - 32 + 3], t4 = b[o - 32 + 4], t5 = b[o - 32 + 5], t6 = b[o - 32 + 6], t7 = b[o - 32 + 7];
        int l0 = b[o - 1], l1 = b[o + 32 - 1], l2 = b[o + 64 - 1], l3 = b[o + 96 - 1];
        Span<byte> p = stackalloc byte[16];
        switch (mode)
        {
            // Mode 0 averages the four top and four left pixels without checking whether they are
            // available.
            case 0: p.Fill((byte)((t0 + t1 + t2 + t3 + l0 + l1 + l2 + l3 + 4) >> 3)); break;
            case 1: TrueMotion(b, o, 4); return;
            case 2:
                byte AB = Avg3(tl, t0, t1), BC = Avg3(t0, t1, t2), CD = Avg3(t1, t2, t3), DE = Avg3(t2, t3, t4);
                for (int r = 0; r < 4; r++) { p[r * 4] = AB; p[r * 4 + 1] = BC; p[r * 4 + 2] = CD; p[r * 4 + 3] = DE; }
                break;
            case 3:
                // The last row repeats l3 because there is no pixel below it.
                p.Slice(0, 4).Fill(Avg3(tl, l0, l1)); p.Slice(4, 4).Fill(Avg3(l0, l1, l2)); p.Slice(8, 4).Fill(Avg3(l1, l2, l3)); p.Slice(12).Fill(Avg3(l2, l3, l3));
                break;
            case 4:
                // p is indexed r*4+c. Cells with equal r+c share one value, so each anti-diagonal
                // is filled from the top row.
                p[0] = Avg3(t0, t1, t2); p[1] = p[4] = Avg3(t1, t2, t3); p[2] = p[5] = p[8] = Avg3(t2, t3, t4); p[3] = p[6] = p[9] = p[12] = Avg3(t3, t4, t5);
                p[7] = p[10] = p[13] = Avg3(t4, t5, t6); p[11] = p[14] = Avg3(t5, t6, t7); p[15] = Avg3(t6, t7, t7);
                break;
            case 5:
                p[12] = Avg3(l3, l2, l1); p[13] = p[8] = Avg3(l2, l1, l0); p[14] = p[9] = p[4] = Avg3(l1, l0, tl); p[15] = p[10] = p[5] = p[0] = Avg3(l0, tl, t0);
                p[11] = p[6] = p[1] = Avg3(tl, t0, t1); p[7] = p[2] = Avg3(t0, t1, t2); p[3] = Avg3(t1, t2, t3);
                break;
            case 6:
                p[12] = Avg3(l2, l1, l0); p[8] = Avg3(l1, l0, tl); p[13] = p[4] = Avg3(l0, tl, t0); p[9] = p[0] = Avg2(tl, t0);
                p[14] = p[5] = Avg3(tl, t0, t1); p[10] = p[1] = Avg2(t0, t1); p[15] = p[6] = Avg3(t0, t1, t2); p[11] = p[2] = Avg2(t1, t2);
                p[7] = Avg3(t1, t2, t3); p[3] = Avg2(t2, t3);
                break;
            case 7:
                p[0] = Avg2(t0, t1); p[4] = Avg3(t0, t1, t2); p[8] = p[1] = Avg2(t1, t2); p[5] = p[12] = Avg3(t1, t2, t3); p[9] = p[2] = Avg2(t2, t3);
                p[13] = p[6] = Avg3(t2, t3, t4); p[10] = p[3] = Avg2(t3, t4); p[14] = p[7] = Avg3(t3, t4, t5); p[11] = Avg3(t4, t5, t6); p[15] = Avg3(t5, t6, t7);
                break;
            case 8:
                p[12] = Avg2(l3, l2); p[13] = Avg3(l3, l2, l1); p[8] = p[14] = Avg2(l2, l1); p[9] = p[15] = Avg3(l2, l1, l0); p[10] = p[4] = Avg2(l1, l0); p[11] = p[5] = Avg3(l1, l0, tl);
                p[6] = p[0] = Avg2(l0, tl); p[7] = p[1] = Avg3(l0, tl, t0); p[2] = Avg3(tl, t0, t1); p[3] = Avg3(t0, t1, t2);
                break;
            default:
                p[0] = Avg2(l0, l1); p[1] = Avg3(l0, l1, l2); p[2] = p[4] = Avg2(l1, l2); p[3] = p[5] = Avg3(l1, l2, l3); p[6] = p[8] = Avg2(l2, l3); p[7] = p[9] = Avg3(l2, l3, l3);
                // The lower-right cells past the left column's end all take l3.
                p[10] = p[11] = p[12] = p[13] = p[14] = p[15] = (byte)l3;
                break;
        }
        // Each 4-byte scratch row is written 32 bytes after the previous one to match the buffer
        // stride.
        for (int r = 0; r < 4; r++) p.Slice(r * 4, 4).CopyTo(b.Slice(o + r * 32));
    }
}
