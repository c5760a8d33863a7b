/*
 * Rebuilds an 8x8 block of 8-bit samples from natural-order coefficients with a two-pass
 * fixed-point inverse DCT. The column pass writes into an int workspace that keeps Pass1Bits extra
 * bits of precision. The row pass removes all scaling, adds 128 and clamps each value into output
 * at offset + row * stride. Each pass skips its butterfly for a column or row whose non-DC terms
 * are all zero.
 */
using System.Runtime.CompilerServices;

namespace Bit.Braretor;

internal static partial class BraretorIdct
{
    // Per-thread pass-1 workspace, reused across blocks to avoid per-block allocation
    // while remaining safe for concurrent use from multiple MCU decode workers.
    [ThreadStatic]
    private static int[]? t_workspace;

    // Scaled integer IDCT in the style of jidctint.c. The level shift to unsigned 8-bit
    // is folded into the second pass.
    // output is row-major with stride bytes per row. input is given in natural order.
    public static void Transform(ReadOnlySpan<int> input, byte[] output, int offset, int stride)
    {
        // Pass 1 writes all 64 workspace entries on every call, so values left over from an
        // earlier block never reach the output.
        var workspace = t_workspace ??= new int[DCTSize * DCTSize];

        // Pass 1 runs over columns: ctr selects the column, and input[8k + ctr] is row k of that
        // column.
        for (int ctr = 0; ctr < DCTSize; ctr++)
        {
            // Even part.

            if (input[8 + ctr] == 0 && input[16 + ctr] == 0 && input[24 + ctr] == 0 &&
                input[32 + ctr] == 0 && input[40 + ctr] == 0 && input[48 + ctr] == 0 &&
                input[56 + ctr] == 0)
            {
                // With no AC terms the column is flat: every row gets the DC value scaled by
                // 2^Pass1Bits, so a DC of 10 becomes 40 in all eight rows.
                int dcValue = input[ctr] << Pass1Bits;
                for (int i = 0; i < DCTSize; i++)
                    workspace[i * DCTSize + ctr] = dcValue;

                continue;
            }

            int tmp2, tmp3;
            tmp2 = input[16 + ctr];
            tmp3 = input[48 + ctr];

            // The rotation of coefficients 2 and 6 shares one multiply, (tmp2 + tmp3) times
            // FIX_0_541196100.
            int tmp1 = (tmp2 + tmp3) * FIX_0_541196100;
            int tmp0 = tmp1 + (tmp3 * -FIX_1_847759065);
            tmp1 += tmp2 * FIX_0_765366865;

            tmp2 = input[ctr];
            tmp3 = input[32 + ctr];

            // Shifting by ConstBits puts coefficients 0 and 4 on the same 2^13 fixed-point scale
            // as the products with FIX constants.
            int sum = (tmp2 + tmp3) << ConstBits;
            int difference = (tmp2 - tmp3) << ConstBits;

            int tmp10 = sum + tmp1;
            int tmp13 = sum - tmp1;
            int tmp11 = difference + tmp0;
            int tmp12 = difference - tmp0;

            // Odd part.

            tmp2 = input[56 + ctr];
            tmp1 = input[40 + ctr];
            tmp0 = input[24 + ctr];
            tmp3 = input[8 + ctr];

            int z1 = tmp2 + tmp3;
            int z2 = tmp1 + tmp0;
            int z3 = tmp2 + tmp0;
            int z4 = tmp1 + tmp3;
            // z5 is a shared product that is added into both z3 and z4.
            int z5 = (z3 + z4) * FIX_1_175875602;

            tmp2 *= FIX_0_298631336;
            tmp1 *= FIX_2_053119869;
            tmp0 *= FIX_3_072711026;
            tmp3 *= FIX_1_501321110;
            z1 *= -FIX_0_899976223;
            z2 *= -FIX_2_562915447;
            z3 *= -FIX_1_961570560;
            z4 *= -FIX_0_390180644;

            z3 += z5;
            z4 += z5;

            tmp2 += z1 + z3;
            tmp1 += z2 + z4;
            tmp0 += z2 + z3;
            tmp3 += z1 + z4;

            // Final output stage of the column pass.

            workspace[ctr] = (tmp10 + tmp3 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[56 + ctr] = (tmp10 - tmp3 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[8 + ctr] = (tmp11 + tmp0 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[48 + ctr] = (tmp11 - tmp0 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[16 + ctr] = (tmp12 + tmp1 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[40 + ctr] = (tmp12 - tmp1 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[24 + ctr] = (tmp13 + tmp2 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
            workspace[32 + ctr] = (tmp13 - tmp2 + ConstRoundPass1) >> (ConstBits - Pass1Bits);
        }

        // Pass 2: rows.

        for (int ctr = 0; ctr < DCTSize; ctr++)
        {
            // Even part.

            int rowOffset = ctr * DCTSize;
            // The caller must leave room in output for offset + 7 * stride + 7.
            int outOffset = offset + ctr * stride;

            int tmp2, tmp3;

            if (workspace[rowOffset + 1] == 0 && workspace[rowOffset + 2] == 0 &&
                workspace[rowOffset + 3] == 0 && workspace[rowOffset + 4] == 0 &&
                workspace[rowOffset + 5] == 0 && workspace[rowOffset + 6] == 0 &&
                workspace[rowOffset + 7] == 0)
            {
                // Shifting by Pass1Bits + 3 = 5, after adding 16 for rounding, removes the pass-1
                // scaling and the overall factor of 8. For example, DC 80 becomes 320 after pass
                // 1, then (320 + 16) >> 5 = 10, and 10 + 128 = 138.
                byte dc = Clamp(((workspace[rowOffset] + (1 << (Pass1Bits + 2))) >> (Pass1Bits + 3)) + CenterJump);
                for (int i = 0; i < DCTSize; i++)
                    output[outOffset + i] = dc;

                continue;
            }

            tmp2 = workspace[rowOffset + 2];
            tmp3 = workspace[rowOffset + 6];

            int tmp1 = (tmp2 + tmp3) * FIX_0_541196100;
            int tmp0 = tmp1 + (tmp3 * -FIX_1_847759065);
            tmp1 += tmp2 * FIX_0_765366865;

            tmp2 = workspace[rowOffset];
            tmp3 = workspace[rowOffset + 4];

            int sum = (tmp2 + tmp3) << ConstBits;
            int difference = (tmp2 - tmp3) << ConstBits;

            int tmp10 = sum + tmp1;
            int tmp13 = sum - tmp1;
            int tmp11 = difference + tmp0;
            int tmp12 = difference - tmp0;

            // Odd part.

            tmp2 = workspace[rowOffset + 7];
            tmp1 = workspace[rowOffset + 5];
            tmp0 = workspace[rowOffset + 3];
            tmp3 = workspace[rowOffset + 1];

            int z1 = tmp2 + tmp3;
            int z2 = tmp1 + tmp0;
            int z3 = tmp2 + tmp0;
            int z4 = tmp1 + tmp3;
            int z5 = (z3 + z4) * FIX_1_175875602;

            tmp2 *= FIX_0_298631336;
            tmp1 *= FIX_2_053119869;
            tmp0 *= FIX_3_072711026;
            tmp3 *= FIX_1_501321110;
            z1 *= -FIX_0_899976223;
            z2 *= -FIX_2_562915447;
            z3 *= -FIX_1_961570560;
            z4 *= -FIX_0_390180644;

            z3 += z5;
            z4 += z5;

            tmp2 += z1 + z3;
            tmp1 += z2 + z4;
            tmp0 += z2 + z3;
            tmp3 += z1 + z4;

            // Final output stage of the row pass, with the level shift folded in.

            output[outOffset] = Clamp(((tmp10 + tmp3 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 7] = Clamp(((tmp10 - tmp3 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 1] = Clamp(((tmp11 + tmp0 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 6] = Clamp(((tmp11 - tmp0 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 2] = Clamp(((tmp12 + tmp1 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 5] = Clamp(((tmp12 - tmp1 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 3] = Clamp(((tmp13 + tmp2 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
            output[outOffset + 4] = Clamp(((tmp13 - tmp2 + ConstRoundPass2) >> (ConstBits + Pass1Bits + 3)) + CenterJump);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Clamp(int v)
    {
        // Clamp saturates values that quantization error pushes outside the byte range.
        if (v < 0) return 0;
        if (v > 255) return 255;
        return (byte)v;
    }
}
